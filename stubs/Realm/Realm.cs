// Stand-in for the Realm .NET package (Realms namespace): Realm, the database instance src/ opens, queries and writes through,
// and Transaction, whose Commit writes the store to disk (disposed without Commit it writes nothing).
using System;
using System.IO;
using System.Linq;

namespace Realms
{
    public class Realm
    {
        private readonly RealmStore _store;

        private Realm(RealmStore store)
        {
            _store = store;
        }

        public static Realm GetInstance(RealmConfiguration config)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "default.realm");
            return new Realm(RealmStore.Open(path, config));
        }

        public IQueryable<T> All<T>() where T : RealmObject
        {
            return _store.Live<T>().AsQueryable();
        }

        public Transaction BeginWrite()
        {
            return new Transaction(_store);
        }

        public void Write(Action action)
        {
            action();
            _store.Save();
        }

        /// <summary>
        /// No write transaction is needed here, and a repeated primary key throws
        /// InvalidOperationException; Realm requires an open write transaction and throws
        /// RealmDuplicatePrimaryKeyValueException.
        /// </summary>
        public T Add<T>(T obj) where T : RealmObject
        {
            lock (_store.Lock)
            {
                var type = obj.GetType();
                var key = RealmStore.StoredProperties(type).FirstOrDefault(p => p.IsDefined(typeof(PrimaryKeyAttribute), true));
                if (key != null && _store.Objects.Any(o => o.GetType() == type && Equals(key.GetValue(o), key.GetValue(obj))))
                {
                    throw new InvalidOperationException("An object of type " + type.Name + " with primary key '" + key.GetValue(obj) + "' is already stored.");
                }
                _store.Objects.Add(obj);
                return obj;
            }
        }

        public void Remove(RealmObject obj)
        {
            lock (_store.Lock)
            {
                _store.Objects.Remove(obj);
            }
        }
    }

    public class Transaction : IDisposable
    {
        private readonly RealmStore _store;

        internal Transaction(RealmStore store)
        {
            _store = store;
        }

        public void Commit()
        {
            _store.Save();
        }

        /// <summary>
        /// Empty here, so changes made in the transaction stay in memory without Commit, whereas
        /// Realm rolls back an uncommitted transaction on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
