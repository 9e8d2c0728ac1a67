/*
 * Keeps a circular write-ahead log in a chain of pages and replays it into the database. WriteLogs
 * grows the chain if needed, hands the entries to the log stream at the active block entry's
 * position, marks that entry Ready and stores it. CommitChanges or CommitLogChanges then applies
 * the held entries and moves the active block entry to where the write ended. At start-up
 * Initialize either creates the first log page and its header field, or walks the existing chain
 * to measure its size and replays an entry left Ready. Entries are held in _transactionLogEntries
 * between write and commit, so a commit must follow a WriteLogs on the same stream.
 */
using Database.NET.Engine.Core.Transactions;
using Database.NET.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Database.NET.Engine.Core.Transactions
{

    /*Log data format
     * NEXT TRANSACTION LOG PAGE - 8 BYTES(LONG)
     * LOG COUNT - 4 BYTES(INT)
     * {PAGE POSITION - 8 BYTES(LONG), CHANGED POSITION - 8 BYTES(LONG ), LENGTH - 4 BYTES(INT), DATA}
     * */
    internal class TransactionLog : ITransactionLog
    {
        /// <summary>
        /// The first 8 bytes of each log page hold the next page's position; 0 marks the end of the
        /// chain.
        /// </summary>
        public const int NEXT_PAGE_POSITION = 0;
        /// <summary>
        /// Bytes reserved at the start of each log page, so each page offers PageSize - 8 bytes for
        /// log data.
        /// </summary>
        public const int PAGE_HEADER_SIZE = 8;
        /// <summary>
        /// Entries with this page position are written straight to the stream at their
        /// ChangePosition instead of into a page.
        /// </summary>
        private const long TABLE_INFO_POSITION = -2;
        private ITransactionLogStream _transactionLogStream;
        private ITransactionBlockEntries _transactionBlockEntries;
        private IPageManager _pageManager;
        private long _firstPagePosition;
        /// <summary>
        /// Stream position of the 8-byte field holding _firstPagePosition.
        /// </summary>
        private long _tableHeaderPosition;
        private TimeSpan _loopGrowthThreshold;
        /// <summary>
        /// Time of the previous wrap-around; null until the first one.
        /// </summary>
        private DateTime? _lastLoop;
        private int _percentGrowth;
        private int _loopGrowthCount;
        /// <summary>
        /// Set by CheckGrowthThreshold to force extra pages on the next WriteLogs.
        /// </summary>
        private bool _growNextWrite;
        private int _currentLoopCount;
        private IIDatabase _database;
        private TransactionBlockEntry _currentTransactionBlockEntry;
        /// <summary>
        /// Entries from the last WriteLogs or replay, kept until a commit applies them and sets
        /// this to null.
        /// </summary>
        private IList<TransactionLogEntry> _transactionLogEntries;
        /// <summary>
        /// Where the last write ended; a commit makes it the active entry.
        /// </summary>
        private TransactionBlockEntry _nextTransactionBlockEntry;
        /// <summary>
        /// Last page in the chain; new pages are linked after it.
        /// </summary>
        private long _lastPagePosition;


        public TransactionLog(IIDatabase database, ITransactionLogStream transactionLogStream)
        {
            _database = database;
            _transactionLogStream = transactionLogStream;
        }

        public long LogSize { get; private set; }
        public bool CommitSuccessful { get; set; }

        /// <summary>
        /// Must be called with the stream at the log header field: at the end of the stream a new
        /// log is created, otherwise the header is read.
        /// </summary>
        public void Initialize(Stream stream, IPageManager pageManager, ITransactionBlockEntries transactionBlockEntries, int percentGrowth, TimeSpan loopGrowthThreshold, int loopGrowthCount)
        {

            _transactionBlockEntries = transactionBlockEntries;
            _pageManager = pageManager;
            _percentGrowth = percentGrowth;
            _loopGrowthThreshold = loopGrowthThreshold;
            _tableHeaderPosition = stream.Position;
            _loopGrowthCount = loopGrowthCount;

            if (stream.Length == stream.Position)
            {
                // Reserves the header field before allocating, so the new page goes after it; the
                // real position is written back below.
                stream.Write(_firstPagePosition);
                var page = pageManager.AllocatePage(stream, null, true);
                _transactionLogStream.Initilize(page.Position);
                // A new log starts with one page of capacity.
                LogSize = _database.PageSize - PAGE_HEADER_SIZE;
                _firstPagePosition = page.Position;
                stream.Position = _tableHeaderPosition;
                stream.Write(_firstPagePosition);
                _lastPagePosition = _firstPagePosition;

                _currentTransactionBlockEntry = new TransactionBlockEntry
                {
                    Active = true,
                    PagePosition = page.Position,
                    PageOffset = PAGE_HEADER_SIZE
                };

                // Stores the starting entry so the next start-up finds it.
                transactionBlockEntries.IncrementActiveEntry(stream, _currentTransactionBlockEntry);
                stream.Position = stream.Length;
                
                return;
            }

            LogSize = 0;
            _firstPagePosition = stream.ReadLong();
            var temp = stream.Position;

            _lastPagePosition = _firstPagePosition;

            var nextPage = -1L;

            // Walks the chain from the first page; e.g. three linked 4096-byte pages give LogSize
            // = 3 × 4088 = 12264.
            while (nextPage != NEXT_PAGE_POSITION)
            {
                LogSize += _database.PageSize - PAGE_HEADER_SIZE;
                IIPage lastPage = pageManager.GetPage(stream, _lastPagePosition);
                nextPage = BitConverter.ToInt64(lastPage.Data, NEXT_PAGE_POSITION);

                if (nextPage != NEXT_PAGE_POSITION)
                {
                    _lastPagePosition = nextPage;
                }
            }

            // Restores the position just past the header field, which page reads may have moved.
            stream.Position = temp;
            _transactionLogStream.Initilize(_firstPagePosition);
            temp = stream.Position;

            _currentTransactionBlockEntry = _transactionBlockEntries.GetCurrentEntry();

            // With no stored entry, starts one at the current stream position and the page header
            // offset.
            if (_currentTransactionBlockEntry == null)
            {
                _currentTransactionBlockEntry = new TransactionBlockEntry
                {
                    Active = true,
                    PagePosition = temp,
                    PageOffset = PAGE_HEADER_SIZE
                };
            }

            // Ready means logs were written but no commit moved the entry past them, so they are
            // applied now.
            if (_currentTransactionBlockEntry.Ready)
            {
                CommitStoredLogs(stream);
            }

            stream.Position = temp + _database.PageSize;
        }

        /// <summary>
        /// Reads the logs at the current entry, moves the entry to just past them, then applies
        /// them with CommitChanges, which stores the entry.
        /// </summary>
        private void CommitStoredLogs(Stream stream)
        {
            _transactionLogStream.SetPosition(_currentTransactionBlockEntry.PagePosition, _currentTransactionBlockEntry.PageOffset);

            _transactionLogEntries = _transactionLogStream.ReadTransactionLogEntries(stream, out long pagePosition, out long pageOffset);
            _currentTransactionBlockEntry.PagePosition = pagePosition;
            _currentTransactionBlockEntry.PageOffset = pageOffset;
            CommitChanges(stream);
        }

        /// <summary>
        /// Links a new page after the last one by writing its position into the last page's
        /// next-page field, and adds its capacity to LogSize.
        /// </summary>
        private long AllocatePage(Stream stream)
        {
            var page = _pageManager.AllocatePage(stream, null, true);
            IIPage lastPage = _pageManager.GetPage(stream, _lastPagePosition);   
            lastPage.WriteLogData(NEXT_PAGE_POSITION, BitConverter.GetBytes(page.Position));
            lastPage.Commit(stream);
            
            LogSize += _database.PageSize - PAGE_HEADER_SIZE;
            _lastPagePosition = page.Position;

            return page.Position;
        }

        public void WriteLogs(Stream stream, IList<TransactionLogEntry> transactionLogEntries)
        {
            CommitSuccessful = false;
            _transactionLogEntries = transactionLogEntries;
            // Needed space is 4 bytes for the count plus each entry's data and 20-byte header.
            // E.g. PageSize 4096 with one page (LogSize 4088), two 2500-byte entries and 10%
            // growth: 4 + 5000 + 40 = 5044, shortfall 956, plus 504 growth is 1460, so one page is
            // allocated.
            var spaceRequired = sizeof(int);

            for (int i = 0; i < transactionLogEntries.Count; i++)
            {
                spaceRequired += transactionLogEntries[i].Data.Length + TransactionLogStream.TRANSACTION_LOG_ENTRY_HEADER_SIZE;
            }

            var growthRequired = spaceRequired - LogSize;

            // Locking the shared stream serializes log writes and commits from threads that use
            // it.
            lock (stream)
            {
                if (growthRequired > 0 || _growNextWrite)
                {
                    // When _growNextWrite is set the percentage is added even if the log had room;
                    // pages are allocated only while the total stays positive.
                    growthRequired = growthRequired + Convert.ToInt64(spaceRequired * (_percentGrowth / 100m));

                    while (growthRequired > 0)
                    {
                        AllocatePage(stream);
                        growthRequired -= _database.PageSize - PAGE_HEADER_SIZE;
                    }

                    _growNextWrite = false;
                }

                // Writing starts where the active block entry points.
                _transactionLogStream.SetPosition(_currentTransactionBlockEntry.PagePosition, _currentTransactionBlockEntry.PageOffset);

                var (grew, page, offset) = _transactionLogStream.WriteTransactionLogEntries(stream, transactionLogEntries);

                // Ready is set before UpdateActiveEntry stores the entry, so a start-up without a
                // following commit finds it Ready and replays these logs.
                _currentTransactionBlockEntry.Ready = true;

                // Records where this write ended; commit makes it the active entry.
                _nextTransactionBlockEntry = new TransactionBlockEntry()
                {
                    PagePosition = page,
                    PageOffset = offset
                };

                _transactionBlockEntries.UpdateActiveEntry(stream, _currentTransactionBlockEntry);

                // grew is true when writing wrapped back to the first log page.
                if (grew)
                {
                    CheckGrowthThreshold();
                }

                // Pushes the logs and the Ready entry out of buffers before any commit is applied.
                stream.Flush();
            }
        }

        /// <summary>
        /// Counts wrap-arounds that come within _loopGrowthThreshold of the previous one; slower
        /// ones lower the count. Once the count exceeds _loopGrowthCount, the next write grows the
        /// log and the count resets; e.g. with _loopGrowthCount 2 the third quick wrap makes the
        /// count 3 and sets _growNextWrite.
        /// </summary>
        private void CheckGrowthThreshold()
        {
            if (_lastLoop.HasValue)
            {
                if (DateTime.Now.Subtract(_lastLoop.Value) < _loopGrowthThreshold)
                {
                    _currentLoopCount++;
                    if (_loopGrowthCount < _currentLoopCount)
                    {
                        _growNextWrite = true;
                        _currentLoopCount = 0;
                    }
                }
                else
                {
                    _currentLoopCount--;
                }
            }

            _lastLoop = DateTime.Now;
        }



        /// <summary>
        /// Applies only the table-info entries and moves the block entry on; page entries are not
        /// written here.
        /// </summary>
        public void CommitLogChanges(Stream stream)
        {
            CommitSuccessful = false;

            lock (stream)
            {
                foreach (var logEntry in _transactionLogEntries)
                {
                    if (logEntry.PagePosition == TABLE_INFO_POSITION)
                    {
                        stream.Position = logEntry.ChangePosition;
                        stream.Write(logEntry.Data);
                    }
                }

                IncrementTransactionEntryBlock(stream);

                _transactionLogEntries = null;
            }

            CommitSuccessful = true;
        }

        /// <summary>
        /// Applies every held entry: page entries are grouped by page so each page is read once,
        /// gets all its changes and is committed once, while table-info entries go straight to the
        /// stream.
        /// </summary>
        public void CommitChanges(Stream stream)
        {
            CommitSuccessful = false;

            lock (stream)
            {
                var pages = new Dictionary<long, IIPage>();

                foreach (var logEntry in _transactionLogEntries)
                {
                    if (logEntry.PagePosition != TABLE_INFO_POSITION)
                    {
                        IIPage page;
                        // Several entries for one page change the same in-memory page instead of
                        // reading it again.
                        if (!pages.TryGetValue(logEntry.PagePosition, out page))
                        {
                            page = _pageManager.GetPage(stream, logEntry.PagePosition);
                            pages.Add(logEntry.PagePosition, page);
                        }

                        page.WriteLogData(logEntry.ChangePosition, logEntry.Data);
                    }
                    else
                    {
                        stream.Position = logEntry.ChangePosition;
                        stream.Write(logEntry.Data);
                    }
                }

                foreach (var page in pages.Values)
                {
                    page.Commit(stream);
                }
            
                // The block entry moves only after all pages are committed; if a step before this
                // throws, the stored active entry still points at these logs.
                IncrementTransactionEntryBlock(stream);

                _transactionLogEntries = null;
            }

            // Stays false if any step above throws.
            CommitSuccessful = true;
        }

        /// <summary>
        /// Makes the end of the last write the active entry; after a replay with no write,
        /// _nextTransactionBlockEntry is null and the current entry, already moved past the
        /// replayed logs, is stored.
        /// </summary>
        private void IncrementTransactionEntryBlock(Stream stream)
        {
            if (_nextTransactionBlockEntry != null)
            {
                _currentTransactionBlockEntry = _nextTransactionBlockEntry;
            }
            _transactionBlockEntries.IncrementActiveEntry(stream, _currentTransactionBlockEntry);
        }
    }
}
