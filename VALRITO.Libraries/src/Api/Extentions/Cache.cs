namespace VALRITO.Libraries.Api.Extentions
{
    using System;
    using System.Runtime.Caching;

    /// <summary>
    /// How readily an entry may be dropped from the cache before it expires.
    /// </summary>
    public enum CachePriority
    {
        /// <summary>
        /// The entry may be dropped when memory runs short.
        /// </summary>
        Default,

        /// <summary>
        /// The entry stays until it expires.
        /// </summary>
        NotRemovable
    }

    /// <summary>
    /// Keeps values in the process's memory cache for a number of minutes, shared by every
    /// instance.
    /// </summary>
    public class Cache
    {
        #region Public Methods

        /// <summary>
        /// The value stored under key, or null when none is stored or it has expired.
        /// </summary>
        /// <param name="key">The key the value was added under</param>
        public object Get(string key)
        {
            return MemoryCache.Default.Get(key);
        }

        /// <summary>
        /// Stores value under key until the given number of minutes have passed, replacing any
        /// value stored under that key.
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to keep</param>
        /// <param name="priority">Whether the value may be dropped before it expires</param>
        /// <param name="minutes">Minutes until the value expires</param>
        public void Add(string key, object value, CachePriority priority, int minutes)
        {
            var policy = new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(minutes),
                Priority = priority == CachePriority.NotRemovable ? CacheItemPriority.NotRemovable : CacheItemPriority.Default
            };

            MemoryCache.Default.Set(key, value, policy);
        }

        #endregion
    }
}
