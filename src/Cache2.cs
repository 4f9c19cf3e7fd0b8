/*
 * Keeps a two-level map from an outer key to a dictionary of inner keys and entries, guarded by
 * one lock. Add creates the inner dictionary on first use and overwrites an existing inner entry.
 * The Find overloads read under the same lock, and Clear drops one outer key or everything.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalneVex
{
    public class Cache2<TOuterKey, TInnerKey, TEntryType>
    {
        /// <summary>
        /// Single lock object shared by Add, Find and both Clear overloads, so none of them sees an
        /// inner dictionary while another is changing it.
        /// </summary>
        private object sync;
        private Dictionary<TOuterKey, Dictionary<TInnerKey, TEntryType>> cache;

        public Cache2()
        {
            this.sync = new object();
            this.cache = new Dictionary<TOuterKey, Dictionary<TInnerKey, TEntryType>>();
        }

        /// <summary>
        /// Last write wins: Add(a, 1, x) followed by Add(a, 1, y) leaves y stored under a and 1.
        /// </summary>
        public void Add(TOuterKey outerKey, TInnerKey innerKey, TEntryType entry)
        {
            lock (sync)
            {
                if (!cache.ContainsKey(outerKey))
                {
                    cache.Add(outerKey, new Dictionary<TInnerKey, TEntryType>());
                }

                if (!cache[outerKey].ContainsKey(innerKey))
                {
                    cache[outerKey].Add(innerKey, entry);
                }
                else
                {
                    cache[outerKey][innerKey] = entry;
                }
            }
        }

        /// <summary>
        /// Returns a new dictionary built from the inner entries, so callers can enumerate or
        /// change it outside the lock without touching the cache. An unknown outer key gives null,
        /// not an empty dictionary.
        /// </summary>
        public Dictionary<TInnerKey, TEntryType> Find(TOuterKey outerKey)
        {
            Dictionary<TInnerKey, TEntryType> entries = null;

            lock (sync)
            {
                if (cache.ContainsKey(outerKey))
                {
                    entries = cache[outerKey].ToDictionary(entry => entry.Key, entry => entry.Value);
                }
            }

            return entries;
        }

        /// <summary>
        /// Returns default(TEntryType), such as null or 0, when either key is missing, so a stored
        /// default value looks the same as no entry.
        /// </summary>
        public TEntryType Find(TOuterKey outerKey, TInnerKey innerKey)
        {
            var entry = default(TEntryType);

            lock (sync)
            {
                if (cache.ContainsKey(outerKey))
                {
                    if (cache[outerKey].ContainsKey(innerKey))
                    {
                        entry = cache[outerKey][innerKey];
                    }
                }
            }

            return entry;
        }

        public int Count
        {
            get
            {
                return cache.Count;
            }
        }

        public void Clear(TOuterKey outerKey)
        {
            lock (sync)
            {
                if (cache.ContainsKey(outerKey))
                {
                    cache[outerKey].Clear();
                    cache.Remove(outerKey);
                }
            }
        }

        public void Clear()
        {
            lock (sync)
            {
                foreach (var outerEntry in cache)
                {
                    outerEntry.Value.Clear();
                }
                cache.Clear();
            }
        }
    }}
