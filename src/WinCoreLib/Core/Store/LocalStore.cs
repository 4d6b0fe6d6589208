/*
 * Keeps a single process-wide key/value map and saves it as JSON in "app_local_data.dat" in the
 * app's local folder. The static constructor builds the one instance. That constructor blocks on
 * reading the file and deserializing it, falling back to an empty map on any failure. SetObject
 * and GetObject touch only memory. Changes reach disk only when AsyncFile serializes the whole map
 * and overwrites the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using Windows.Storage;

namespace WinCoreLib.Core.Store
{
    public class LocalStore
    {
        private static readonly LocalStore instance;
        /// <summary>
        /// Holds every value between saves, and only AsyncFile writes it out.
        /// </summary>
        private Dictionary<string, object> map = new Dictionary<string, object>();
        static LocalStore()
        {
            instance = new LocalStore();
        }

        private LocalStore()
        {
            // Not awaited, so the read below can start before the file exists; a missing file then
            // makes the read throw, and the map stays empty.
            CreateLocalDataFile();
            string jsonStr = "";
            try
            {
                // The read runs on the thread pool and Wait blocks until it ends. Failures arrive
                // wrapped in an AggregateException and are swallowed.
                var task = ReadLocalData();
                task.Wait();
                jsonStr = task.Result;
            }
            catch (Exception)
            {
            }
            var temp = new Dictionary<string, object>();
            // An empty, unreadable or broken file keeps the empty map set at declaration.
            if(jsonStr =="") return;
            try
            {
                // temp only supplies the target type, and a parse failure keeps the empty map.
                map = (Dictionary<string, object>) getObjectByJson(jsonStr, temp);
            }
            catch (Exception)
            {
            }
        }

        public static LocalStore Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// A null key or value is ignored without notice, and an existing key is overwritten.
        /// </summary>
        public void SetObject(string key, object value)
        {
            if (key == null || value == null)
            {
                return;
            }
            map[key] = value;
        }

        /// <summary>
        /// SetObject rejects null values, so a null result always means the key is absent or null.
        /// </summary>
        public object GetObject(string key)
        {
            if (key == null)
            {
                return null;
            }
            if (!map.ContainsKey(key))
            {
                return null;
            }
            else
            {
                return map[key];
            }
        }
        /// <summary>
        /// FailIfExists leaves an existing file untouched; the resulting exception is swallowed.
        /// </summary>
        static async void CreateLocalDataFile()
        {
            try
            {
                await ApplicationData.Current.LocalFolder.CreateFileAsync("app_local_data.dat", CreationCollisionOption.FailIfExists);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Callers cannot await this or see failures; a missing file is made again, and every
        /// other exception is caught, so a failed save leaves the file unchanged without notice.
        /// </summary>
        public async void AsyncFile()
        {
            try
            {
                // Serializes the entire map, so the file is replaced rather than merged.
                string jsonStr = getJsonByObject(this.map);
                var file = await ApplicationData.Current.LocalFolder.CreateFileAsync("app_local_data.dat", CreationCollisionOption.OpenIfExists);
                await FileIO.WriteTextAsync(file, jsonStr);
            }
            catch (Exception e)
            {
                e.ToString();
            }


        }
        /// <summary>
        /// Throws inside the task if the file is missing.
        /// </summary>
        static Task<string> ReadLocalData()
        {
            return Task.Run(async () =>
            {
                var file = await ApplicationData.Current.LocalFolder.GetFileAsync("app_local_data.dat");

                string jsonStr = await FileIO.ReadTextAsync(file);


                return jsonStr;
            });
        }
        private static string getJsonByObject(object obj)
        {
            // The serializer is built from the runtime type, so a Dictionary<string, object> is
            // written with that contract.
            DataContractJsonSerializer jsonSer = new DataContractJsonSerializer(obj.GetType());
            var mem = new MemoryStream();
            jsonSer.WriteObject(mem, obj);
            byte[] json = new byte[mem.Length];
            mem.Position = 0;
            mem.Read(json, 0, (int)mem.Length);
            // DataContractJsonSerializer writes UTF-8 to a stream by default, so decoding the
            // bytes as UTF-8 recovers the JSON text.
            return Encoding.UTF8.GetString(json);
        }

        private static object getObjectByJson(string jsonString, object obj)
        {
            // The obj argument only provides the type, and callers cast the returned object.
            DataContractJsonSerializer jsonSer = new DataContractJsonSerializer(obj.GetType());
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
            return jsonSer.ReadObject(ms);
        }




    }
}
