/*
 * Wraps a Dictionary whose own instance serves as the monitor. Single operations lock it only for
 * their own call, while Lock returns a Locker that holds it from construction until Dispose, so a
 * check-then-add sequence runs atomically. Monitor is reentrant, so a thread that holds a Locker
 * can still call Remove, ForEach or Clear.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RenviNor.OSGi.Collection
{
    /// <summary>
    /// A dictionary guarded by one reentrant lock: Lock() holds it until the locker is disposed,
    /// and the other members take it for their own call.
    /// </summary>
    public class ThreadSafeDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();

        /// <summary>
        /// Use the Locker in a using block: the lock is held until Dispose, and Dispose must run on
        /// the thread that acquired it, as Monitor.Exit requires.
        /// </summary>
        public Locker Lock()
        {
            return new Locker(_dictionary);
        }

        public bool Remove(TKey key)
        {
            lock (_dictionary)
            {
                return _dictionary.Remove(key);
            }
        }

        public void ForEach(Action<KeyValuePair<TKey, TValue>> action)
        {
            lock (_dictionary)
            {
                // Iterates a copy, so the action may call Remove or Clear on the same thread
                // without breaking the enumeration.
                foreach (var pair in new List<KeyValuePair<TKey, TValue>>(_dictionary))
                {
                    action(pair);
                }
            }
        }

        public void Clear()
        {
            lock (_dictionary)
            {
                _dictionary.Clear();
            }
        }

        public class Locker : IDisposable
        {
            private readonly Dictionary<TKey, TValue> _dictionary;

            internal Locker(Dictionary<TKey, TValue> dictionary)
            {
                _dictionary = dictionary;
                Monitor.Enter(_dictionary);
            }

            public TValue this[TKey key]
            {
                // Throws KeyNotFoundException for a missing key, and Add below throws on a
                // duplicate key, so check ContainsKey or TryGetValue first.
                get { return _dictionary[key]; }
                set { _dictionary[key] = value; }
            }

            public bool ContainsKey(TKey key)
            {
                return _dictionary.ContainsKey(key);
            }

            public bool TryGetValue(TKey key, out TValue value)
            {
                return _dictionary.TryGetValue(key, out value);
            }

            public void Add(TKey key, TValue value)
            {
                _dictionary.Add(key, value);
            }

            public void Dispose()
            {
                Monitor.Exit(_dictionary);
            }
        }
    }
}
