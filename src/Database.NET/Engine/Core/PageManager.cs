/*
 * Hands out fixed-size pages of the stream and keeps a cache, keyed by file offset, of weak
 * references, so a page object still held elsewhere is reused rather than read again. AllocatePage
 * first asks the free-page queue for a released position and loads that page; when the queue
 * yields -1, or a brand-new page is requested, it appends a zeroed page at the end of the stream.
 * GetPage serves from the cache or reloads, ReleasePage returns a position to the queue, and
 * CleanCache prunes collected entries. Initialize must supply the queue before any allocation
 * without newPage and before any release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Database.NET.Engine.Core.PageIos;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Helpers;

namespace Database.NET.Engine.Core
{
    class PageManager : IPageManager, ICleanableCache
    {
        /// <summary>
        /// Weak references let the garbage collector reclaim pages nobody holds; a collected entry
        /// is treated as a miss.
        /// </summary>
        private Dictionary<long, WeakReference<Page>> _pageCache = new Dictionary<long, WeakReference<Page>>();
        internal IQueue _availablePagesQueue;
        private IIDatabase _database;
        private IPageIo _pageIo;

        public PageManager(IIDatabase database, IPageIo pageIo)
        {

            _database = database;
            _pageIo = pageIo;
        }

        public void Initialize(IQueue availablePagesQueue)
        {
            _availablePagesQueue = availablePagesQueue;
        }

        public int PagesInMemory => _pageCache.Count;

        public T AllocatePage<T>(Stream stream, IITransaction transaction, Action<T> initialize, bool newPage = false) where T : Page, new()
        {
            // Each public method takes the stream lock first and the cache monitor second, always
            // in that order.
            lock (stream)
            {
                Monitor.Enter(_pageCache);
                try
                {
                    T page;
                    // With newPage set the queue is never consulted, so callers can allocate
                    // before a queue exists.
                    long pagePosition = newPage ? -1 : _availablePagesQueue.Dequeue(stream, transaction);
                    if (pagePosition == -1)
                    {
                        page = new T();

                        ((IIPage)page).Setup(_database.PageSize, _pageIo);
                        ((IIPage)page).Position = stream.Length;

                        stream.Position = page.Position;
                        ((IIPage)page).Commit(stream);
                        stream.Flush();

                        _pageCache.Add(page.Position, new WeakReference<Page>(page));
                    }
                    else
                    {
                        // LoadPage assigns its cache entry by indexer, so a stale entry left at a
                        // reused position is overwritten rather than causing a duplicate-key
                        // error.
                        page = LoadPage<T>(stream, pagePosition, null);
                    }

                    // The callback runs while both locks are still held, for appended and reused
                    // pages alike, so the page is set up before any other thread can fetch it.
                    if (initialize != null)
                    {
                        initialize(page);
                    }

                    return page;
                }
                finally
                {
                    Monitor.Exit(_pageCache);
                }
            }
        }

        public Page AllocatePage(Stream stream, IITransaction transaction, bool newPage = false)
        {
            return AllocatePage<Page>(stream, transaction, null, newPage: newPage);
        }

        

        /// <summary>
        /// Reads the bytes into a fresh instance of T and caches it. Callers already hold the
        /// stream lock; taking it again here is re-entrant.
        /// </summary>
        private T LoadPage<T>(Stream stream, long position, Action<T> initialize) where T : Page, new()
        {
            lock (stream)
            {
                T page = new T();
                ((IIPage)page).Setup(_database.PageSize, _pageIo);

                stream.Position = position;
                ((IIPage)page).Position = position;

                ((IIPage)page).Retrieve(stream);

                _pageCache[position] = new WeakReference<Page>(page);

                if (initialize != null)
                {
                    initialize(page);
                }

                return page;
            }
        }

        public T GetPage<T>(Stream stream, long position, Action<T> initialize) where T : Page, new()
        {
            lock (stream)
            {
                Monitor.Enter(_pageCache);
                try
                {
                    T page;
                    if (_pageCache.TryGetValue(position, out var reference))
                    {
                        // The entry is discarded if the target was collected, was flagged as
                        // rolled back, or was cached as a different page type than the one now
                        // requested.
                        if (!reference.TryGetTarget(out var p) || p.RolledBack || p is not T)
                        {
                            _pageCache.Remove(position);

                            page = LoadPage(stream, position, initialize);
                        }
                        else
                        {
                            // On a cache hit the initialize callback is not run; it runs only when
                            // the page is loaded from the stream.
                            page = (T)p;
                        }
                    }
                    else
                    {
                        page = LoadPage(stream, position, initialize);
                    }

                    return page;
                }
                finally
                {
                    Monitor.Exit(_pageCache);
                }
            }
        }

        public Page GetPage(Stream stream, long position)
        {
            return GetPage<Page>(stream, position, null);
        }

        public void ReleasePage(Stream stream, IITransaction transaction, IIPage page)
        {
            lock (stream)
            {
                Monitor.Enter(_pageCache);
                try
                {
                    // The transaction must not be null. The position goes back to the queue for
                    // reuse, and the next GetPage or AllocatePage at that position loads a fresh
                    // object.
                    transaction.UnregisterPage(page);
                    _pageCache.Remove(page.Position);
                    _availablePagesQueue.Enqueue(stream, transaction, page.Position);
                }
                finally
                {
                    Monitor.Exit(_pageCache);
                }
            }
        }

        /// <summary>
        /// The cleaning process of page manager is done in the following manner
        /// Each cleanup call removes the cache entries whose pages have been collected.
        /// </summary>
        void ICleanableCache.CleanCache()
        {
            // TryEnter makes cleanup skip this round instead of waiting while another thread holds
            // the cache.
            if (Monitor.TryEnter(_pageCache))
            {
                try
                {
                    // The entries are copied to an array first because removing from a Dictionary
                    // while enumerating it throws.
                    KeyValuePair<long, WeakReference<Page>>[] pages = _pageCache.ToArray();

                    for (int i = 0; i < pages.Length; i++)
                    {
                        // Check to see if the page has been earmarked as dead page
                        if (!pages[i].Value.TryGetTarget(out var _))
                        {
                            _pageCache.Remove(pages[i].Key);
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(_pageCache);
                }
            }
        }
    }
}
