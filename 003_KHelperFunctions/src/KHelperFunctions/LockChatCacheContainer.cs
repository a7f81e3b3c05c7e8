/*
 * Memoizes a factory's results per key in a dictionary. GetUsingKey returns a stored non-null
 * value; otherwise it calls the factory, stores a non-null result and returns it. Null results are
 * never stored, so the factory runs again on each later lookup of that key.
 */
using System;
using System.Collections.Generic;

namespace KHelperFunctions
{
    public sealed class LockChatCacheContainer<TKey, TValue>  
    {      
        private readonly Dictionary<TKey, TValue> m_diCache;
        private readonly Func<TKey, TValue> m_objCachedValueFactory;

        public LockChatCacheContainer(Func<TKey, TValue> cachedValueFactory)
        {
            m_objCachedValueFactory = cachedValueFactory ?? throw new ArgumentNullException(nameof(cachedValueFactory));
            m_diCache = new Dictionary<TKey, TValue>();
        }

        /// <summary>
        /// The comparer decides key equality. For example, StringComparer.OrdinalIgnoreCase makes
        /// "A" and "a" share one entry.
        /// </summary>
        public LockChatCacheContainer(IEqualityComparer<TKey> comparer, Func<TKey, TValue> cachedValueFactory)
        {
            m_objCachedValueFactory = cachedValueFactory ?? throw new ArgumentNullException(nameof(cachedValueFactory));
            m_diCache = new Dictionary<TKey, TValue>(comparer);
        }

        public TValue GetUsingKey(TKey key)
        {
            TValue value;
            // A null key makes TryGetValue throw ArgumentNullException.
            if (m_diCache.TryGetValue(key, out value))
            {
                if (null != value)
                {
                    return value;
                }
            }

            value = m_objCachedValueFactory(key);
            if (null != value)
            {
                m_diCache[key] = value;
                m_diCache.TryGetValue(key, out value);
                return value;
            }
            return default;
        }        
    }
}
