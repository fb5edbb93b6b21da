// Stand-in for the Realm .NET package (Realms namespace): the shared in-memory store of one database file, loaded from and saved to disk as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Realms
{
    internal class RealmStore
    {
        private static readonly Dictionary<string, RealmStore> Stores = new Dictionary<string, RealmStore>();

        private readonly string _path;

        internal readonly object Lock = new object();
        internal readonly List<RealmObject> Objects = new List<RealmObject>();
        internal ulong SchemaVersion;

        private RealmStore(string path)
        {
            _path = path;
        }

        internal static RealmStore Open(string path, RealmConfiguration config)
        {
            lock (Stores)
            {
                RealmStore store;
                if (!Stores.TryGetValue(path, out store))
                {
                    store = new RealmStore(path);
                    if (File.Exists(path))
                    {
                        store.Load();
                    }
                    else
                    {
                        store.SchemaVersion = config.SchemaVersion;
                        store.Save();
                    }
                    Stores[path] = store;
                }

                // A file whose stored version is above the configured one opens here without
                // error, whereas Realm refuses to open it.
                if (store.SchemaVersion < config.SchemaVersion)
                {
                    config.MigrationCallback?.Invoke(new Migration(), store.SchemaVersion);
                    store.SchemaVersion = config.SchemaVersion;
                    store.Save();
                }

                return store;
            }
        }

        // Live view of the stored objects of one type: each enumeration sees the store as it is then.
        internal IEnumerable<T> Live<T>() where T : RealmObject
        {
            List<T> snapshot;
            lock (Lock)
            {
                snapshot = Objects.OfType<T>().ToList();
            }
            foreach (var obj in snapshot)
            {
                yield return obj;
            }
        }

        internal static IEnumerable<PropertyInfo> StoredProperties(Type type)
        {
            // Every public read-write property is stored, so one marked [Ignored], which Realm
            // skips, is kept here too.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetGetMethod() != null && p.GetSetMethod() != null);
        }

        internal void Save()
        {
            lock (Lock)
            {
                var data = new
                {
                    SchemaVersion,
                    Objects = Objects.Select(o => new
                    {
                        Type = o.GetType().FullName + ", " + o.GetType().Assembly.GetName().Name,
                        Values = StoredProperties(o.GetType()).ToDictionary(p => p.Name, p => p.GetValue(o))
                    })
                };
                // The file is indented JSON, not Realm's own format, so Realm itself cannot open
                // it.
                File.WriteAllText(_path, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
        }

        private void Load()
        {
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            var root = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(_path), settings);
            SchemaVersion = (ulong)root["SchemaVersion"];
            foreach (JObject item in root["Objects"])
            {
                var type = Type.GetType((string)item["Type"]);
                var obj = (RealmObject)Activator.CreateInstance(type);
                var values = (JObject)item["Values"];
                foreach (var prop in StoredProperties(type))
                {
                    // Properties added to the class after the object was stored keep their default.
                    var token = values[prop.Name];
                    if (token != null)
                    {
                        prop.SetValue(obj, token.ToObject(prop.PropertyType));
                    }
                }
                Objects.Add(obj);
            }
        }
    }
}
