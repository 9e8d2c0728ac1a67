/*
 * Implemented by caches that can be emptied on demand through CleanCache.
 */
namespace Database.NET.Helpers
{
    internal interface ICleanableCache
    {
        void CleanCache();
    }

}
