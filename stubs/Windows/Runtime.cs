// Stand-in for the Windows Runtime namespaces the program calls besides HTTP (Windows SDK contracts, not served
// here): JSON through Newtonsoft, local storage as files, random buffers, the URI launcher and the package identity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using IOPath = System.IO.Path;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Windows.Storage.Streams;

namespace Windows.Data.Json
{
    public class JsonValue
    {
        private readonly JToken token;

        internal JsonValue(JToken token)
        {
            this.token = token;
        }

        public string GetString()
        {
            if (token.Type != JTokenType.String)
            {
                throw new InvalidOperationException("The JSON value is not a string.");
            }
            return (string)token;
        }

        public override string ToString()
        {
            return token.ToString(Newtonsoft.Json.Formatting.None);
        }
    }

    public class JsonObject : IEnumerable<KeyValuePair<string, JsonValue>>
    {
        private readonly JObject obj;

        private JsonObject(JObject obj)
        {
            this.obj = obj;
        }

        public static JsonObject Parse(string input)
        {
            return new JsonObject(JObject.Parse(input));
        }

        public IEnumerator<KeyValuePair<string, JsonValue>> GetEnumerator()
        {
            return obj.Properties().Select(p => new KeyValuePair<string, JsonValue>(p.Name, new JsonValue(p.Value))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        private class ByteBuffer : IBuffer
        {
            internal byte[] Bytes;
        }

        public static IBuffer GenerateRandom(uint length)
        {
            var buffer = new ByteBuffer { Bytes = new byte[length] };
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer.Bytes);
            }
            return buffer;
        }

        public static string EncodeToHexString(IBuffer buffer)
        {
            // Only buffers made by GenerateRandom here can be encoded: any other IBuffer fails the
            // cast with InvalidCastException, while the Windows method accepts any buffer.
            return string.Concat(((ByteBuffer)buffer).Bytes.Select(b => b.ToString("x2")));
        }
    }
}

namespace Windows.Storage
{
    public enum CreationCollisionOption { FailIfExists, OpenIfExists }

    public class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        /// <summary>
        /// Runs synchronously, creates the folder if it is missing, and throws IOException from the
        /// call itself when FailIfExists meets an existing file; the Windows method reports its
        /// failures through the returned operation instead.
        /// </summary>
        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            string path = IOPath.Combine(Path, desiredName);
            Directory.CreateDirectory(Path);
            new FileStream(path, options == CreationCollisionOption.OpenIfExists ? FileMode.OpenOrCreate : FileMode.CreateNew).Dispose();
            return Task.FromResult(new StorageFile(path));
        }

        public Task<StorageFile> GetFileAsync(string name)
        {
            string path = IOPath.Combine(Path, name);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The file does not exist.", path);
            }
            return Task.FromResult(new StorageFile(path));
        }
    }

    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        // A folder named after the program under the user's local application data.
        public StorageFolder LocalFolder { get; } = new StorageFolder(IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), typeof(ApplicationData).Assembly.GetName().Name));
    }

    public static class FileIO
    {
        public static Task<string> ReadTextAsync(StorageFile file)
        {
            return Task.FromResult(File.ReadAllText(file.Path));
        }

        public static Task WriteTextAsync(StorageFile file, string contents)
        {
            File.WriteAllText(file.Path, contents);
            return Task.CompletedTask;
        }
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                return Task.FromResult(true);
            }
            catch (Exception)
            {
                return Task.FromResult(false);
            }
        }
    }
}

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public class PackageId
    {
        public string Name { get; internal set; }
        public PackageVersion Version { get; internal set; }
    }

    public class Package
    {
        // The identity of the program itself, the assembly these stand-ins are built into.
        private static readonly AssemblyName program = typeof(Package).Assembly.GetName();

        /// <summary>
        /// Always gives an identity here, whose name and version come from the program's assembly;
        /// Windows reads them from the package manifest and throws from Package.Current when the
        /// program has no package identity.
        /// </summary>
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId
        {
            Name = program.Name,
            Version = new PackageVersion { Major = (ushort)program.Version.Major, Minor = (ushort)program.Version.Minor, Build = (ushort)program.Version.Build, Revision = (ushort)program.Version.Revision }
        };
    }
}
