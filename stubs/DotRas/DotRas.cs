// Stand-in for DotRas, the Windows RAS dialer (no package is served here). A phone book is a JSON file whose
// entries persist by name; a dial succeeds when the entry exists and credentials are set. No tunnel is built.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DotRas
{
    public enum RasPhoneBookType { User }
    public enum RasVpnStrategy { Default, PptpOnly, L2tpOnly, SstpOnly, IkeV2Only }
    public enum RasDeviceType { Modem, Vpn }
    public enum RasEncryptionType { None, RequireMax }
    public enum RasPreSharedKey { Client }
    public enum RasConnectionState { Connected, Disconnected }

    public class RasPhoneBook : IDisposable
    {
        public string Path { get; private set; }
        public RasEntryCollection Entries { get; private set; }

        public RasPhoneBook()
        {
            Entries = new RasEntryCollection(this);
        }

        public static string GetPhoneBookPath(RasPhoneBookType phoneBookType)
        {
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        }

        public void Open(string phoneBookPath)
        {
            Path = phoneBookPath;
            // The book is read as JSON, as Save writes it; DotRas reads the Windows phone book
            // format, which this stub cannot parse.
            Entries.Load(File.Exists(phoneBookPath) ? JsonConvert.DeserializeObject<List<RasEntry>>(File.ReadAllText(phoneBookPath)) : null);
        }

        // The book is read and written whole, so nothing stays open to release.
        public void Dispose()
        {
        }

        internal void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)));
            File.WriteAllText(Path, JsonConvert.SerializeObject(Entries.ToList(), Formatting.Indented));
        }

        internal static RasEntry FindEntry(string phoneBookPath, string name)
        {
            RasPhoneBook pb = new RasPhoneBook();
            pb.Open(phoneBookPath);
            return pb.Entries.FirstOrDefault(e => e.Name == name);
        }
    }

    public class RasEntryCollection : IEnumerable<RasEntry>
    {
        private readonly RasPhoneBook owner;
        private readonly List<RasEntry> items = new List<RasEntry>();

        internal RasEntryCollection(RasPhoneBook owner)
        {
            this.owner = owner;
        }

        internal void Load(IEnumerable<RasEntry> entries)
        {
            items.Clear();
            foreach (RasEntry entry in entries ?? Enumerable.Empty<RasEntry>())
            {
                entry.Owner = owner;
                items.Add(entry);
            }
        }

        public bool Contains(string entryName)
        {
            return items.Any(e => e.Name == entryName);
        }

        public void Add(RasEntry item)
        {
            if (owner.Path == null)
            {
                throw new InvalidOperationException("The phone book has not been opened.");
            }
            if (Contains(item.Name))
            {
                throw new ArgumentException("An entry with the same name already exists.", "item");
            }
            item.Owner = owner;
            items.Add(item);
            owner.Save();
        }

        public IEnumerator<RasEntry> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class RasEntryOptions
    {
        public bool RequireDataEncryption { get; set; }
        public bool RequireEap { get; set; }
        public bool RequireEncryptedPassword { get; set; }
        public bool RequireMSChap2 { get; set; }
        public bool UsePreSharedKey { get; set; }
        public bool ReconnectIfDropped { get; set; }
    }

    public class RasEntry
    {
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public RasVpnStrategy VpnStrategy { get; set; }
        public RasEntryOptions Options { get; set; } = new RasEntryOptions();
        public int CustomAuthKey { get; set; }
        public RasEncryptionType EncryptionType { get; set; }
        [JsonProperty]
        internal string UserName { get; set; }
        [JsonProperty]
        internal string Password { get; set; }
        [JsonProperty]
        internal string PreSharedKey { get; set; }
        [JsonIgnore]
        internal RasPhoneBook Owner { get; set; }

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
        {
            return CreateVpnEntry(name, serverAddress, strategy, device, true);
        }

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device, bool useRemoteDefaultGateway)
        {
            // The device and the gateway flag are ignored in this stub, while DotRas stores both
            // on the entry it creates.
            return new RasEntry { Name = name, PhoneNumber = serverAddress, VpnStrategy = strategy };
        }

        public bool ClearCredentials()
        {
            UserName = Password = null;
            Stored().Save();
            return true;
        }

        /// <summary>
        /// The credentials are saved as fields of the entry in the book file, and the call always
        /// reports true; DotRas hands them to Windows and returns whether that succeeded.
        /// </summary>
        public bool UpdateCredentials(NetworkCredential value)
        {
            UserName = value.UserName;
            Password = value.Password;
            Stored().Save();
            return true;
        }

        public bool UpdateCredentials(RasPreSharedKey key, string value)
        {
            PreSharedKey = value;
            Stored().Save();
            return true;
        }

        private RasPhoneBook Stored()
        {
            if (Owner == null)
            {
                throw new InvalidOperationException("The entry is not in a phone book.");
            }
            return Owner;
        }
    }

    public class RasDevice
    {
        public string Name { get; private set; }
        public RasDeviceType DeviceType { get; private set; }

        public static RasDevice Create(string name, RasDeviceType deviceType)
        {
            return new RasDevice { Name = name, DeviceType = deviceType };
        }

        // The miniport that every Windows machine has for IKEv2.
        public static IEnumerable<RasDevice> GetDevices()
        {
            // This stub gives one fixed device, while DotRas lists the RAS devices installed on
            // the machine.
            return new[] { Create("WAN Miniport (IKEv2)", RasDeviceType.Vpn) };
        }
    }

    public sealed class RasHandle
    {
    }

    public class DialCompletedEventArgs : EventArgs
    {
        public DialCompletedEventArgs(bool connected)
        {
            Connected = connected;
        }

        public bool Connected { get; private set; }
    }

    public class RasDialer : IDisposable
    {
        public string EntryName { get; set; }
        public string PhoneBookPath { get; set; }
        public string PhoneNumber { get; set; }
        public NetworkCredential Credentials { get; set; }
        public bool IsBusy { get; private set; }
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public RasHandle DialAsync()
        {
            if (IsBusy)
            {
                throw new InvalidOperationException("A dial is already in progress.");
            }
            IsBusy = true;
            string entryName = EntryName;
            string phoneBookPath = PhoneBookPath;
            NetworkCredential credentials = Credentials;
            Task.Run(async () =>
            {
                // A dial takes a moment: the line is negotiated before it completes.
                await Task.Delay(300);
                bool connected = false;
                try
                {
                    // The named entry must be in the book, with credentials to log on; an unreadable book dials nothing.
                    RasEntry entry = RasPhoneBook.FindEntry(phoneBookPath, entryName);
                    connected = entry != null && !string.IsNullOrEmpty(credentials?.UserName ?? entry.UserName);
                }
                catch (Exception)
                {
                }
                if (connected)
                {
                    RasConnection.Add(new RasConnection(entryName));
                }
                IsBusy = false;
                DialCompleted?.Invoke(this, new DialCompletedEventArgs(connected));
            });
            // The handle is empty here; DotRas returns one that identifies the connection being
            // dialed.
            return new RasHandle();
        }

        // A dial holds nothing beyond its own task, so there is nothing to release.
        public void Dispose()
        {
        }
    }

    public class RasConnectionStatus
    {
        public RasConnectionState ConnectionState { get; internal set; }
    }

    public class RasConnection
    {
        private static readonly List<RasConnection> active = new List<RasConnection>();
        private bool open = true;

        internal RasConnection(string entryName)
        {
            EntryName = entryName;
        }

        public string EntryName { get; private set; }

        internal static void Add(RasConnection connection)
        {
            lock (active)
            {
                active.Add(connection);
            }
        }

        public static IList<RasConnection> GetActiveConnections()
        {
            lock (active)
            {
                // Only connections dialed through this stub in this process are listed, as a copy;
                // DotRas lists every active RAS connection on the machine.
                return active.ToList();
            }
        }

        public RasConnectionStatus GetConnectionStatus()
        {
            return new RasConnectionStatus { ConnectionState = open ? RasConnectionState.Connected : RasConnectionState.Disconnected };
        }

        /// <summary>
        /// The flag is ignored and only the stub's list changes, while DotRas ends the connection
        /// itself.
        /// </summary>
        public void HangUp(bool pollForUnregisteredDevices)
        {
            lock (active)
            {
                open = false;
                active.Remove(this);
            }
        }
    }
}
