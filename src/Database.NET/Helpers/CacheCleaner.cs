using System.Collections.Generic;
using System.Timers;

namespace Database.NET.Helpers
{
    /// <summary>
    /// Will clean objects from the cache automatically
    /// </summary>
    internal static class CacheCleaner
    {
        private static System.Timers.Timer _timer;
        private static List<ICleanableCache> _cleanableCaches;

        static CacheCleaner()
        {
            _timer = new System.Timers.Timer(1000 * 60);
            _cleanableCaches = new List<ICleanableCache>();

            _timer.Elapsed += (s, e) =>
            {
                lock (_cleanableCaches)
                {
                    foreach (ICleanableCache cc in _cleanableCaches)
                    {
                        cc.CleanCache();
                    }
                }
            };

            _timer.Start();
        }

        /// <summary>
        /// Registers the cleanableCache to be cleaned every minute
        /// </summary>
        /// <param name="cleanableCache"></param>
        public static void RegisterCleanableCached(ICleanableCache cleanableCache)
        {
            lock (_cleanableCaches)
            {
                _cleanableCaches.Add(cleanableCache);
            }
        }

        /// <summary>
        /// Unregisters the cleanableCache from the cleaning list
        /// </summary>
        /// <param name="cleanableCache"></param>
        public static void UnregisterCleanableCache(ICleanableCache cleanableCache)
        {
            lock (_cleanableCaches)
            {
                _cleanableCaches.Remove(cleanableCache);
            }
        }

    }
}
