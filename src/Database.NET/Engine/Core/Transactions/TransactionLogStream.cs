/*
 * Serializes log entries into the chain of log pages and reads them back, treating the chain as a
 * ring: past the last page a read or write continues on the first page after its 8-byte header.
 * _pagePosition and _pageWritePosition form a cursor that SetPosition places and that reading and
 * writing advance; TransactionLog sets it from the active block entry before each call. Writes
 * commit each page as they leave it and the final page at the end, while reads never commit.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Engine.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Database.NET.Engine.Core.Transactions
{

    /*
     * Transaction logs use the following format.
     
     * #################################################################################
     * # HEADER
     * #
     * # LogCount.................................int (4 bytes)
     * #
     * #LOG#1FORMAT#
     * # 
     * # PagePosition.............................long (8 bytes)
     * # ChangePosition...........................long(8 bytes)
     * # Length...................................int (4 bytes)
     * # Data.....................................byte[]
     * #LOG#2ENDS#...
     */

    internal class TransactionLogStream : ITransactionLogStream
    {
        /// <summary>
        /// Page under the cursor.
        /// </summary>
        private long _pagePosition;
        /// <summary>
        /// Byte offset within that page, used for reading as well as writing.
        /// </summary>
        private long _pageWritePosition;
        /// <summary>
        /// First page of the chain, where the cursor wraps to.
        /// </summary>
        private long _transactionLogsStartPosition;
        private IPageManager _pageManager;
        private IIDatabase _database;
        private IIPage _currentPage;
        /// <summary>
        /// Bytes per entry header: page position, change position and data length.
        /// </summary>
        public const int TRANSACTION_LOG_ENTRY_HEADER_SIZE = 8 + 8 + 4;

        public TransactionLogStream(IIDatabase database, IPageManager pageManager)
        {
            _database = database;
            _pageManager = pageManager;
        }

        public void Initilize(long initialPagePosition)
        {
            _transactionLogsStartPosition = initialPagePosition;
        }

        /// <summary>
        /// Copies length bytes from the cursor, crossing pages as needed.
        /// </summary>
        private byte[] ReadBytes(Stream stream, int length)
        {
            byte[] data;
            var availableBuffer = GetAvailablePageSpace();

            // Strictly greater, so a read that exactly fills the rest of a page goes through the
            // loop and leaves the cursor on the next page.
            if (availableBuffer > length)
            {
                data = new byte[length];
                Buffer.BlockCopy(_currentPage.Data, Convert.ToInt32(_pageWritePosition), data, 0, length);
                _pageWritePosition += length;
                return data;
            }

            data = new byte[length];
            var read = 0;

            // E.g. PageSize 4096, offset 4080, reading a 20-byte header: 16 bytes are copied, the
            // cursor moves to the next page at offset 8, then the last 4 bytes are copied, ending
            // at offset 12.
            while (availableBuffer <= length - read)
            {
                Buffer.BlockCopy(_currentPage.Data, Convert.ToInt32(_pageWritePosition), data, read, availableBuffer);
                read += availableBuffer;
                MoveToNextPage(stream, false);
                availableBuffer = GetAvailablePageSpace();
            }

            Buffer.BlockCopy(_currentPage.Data, Convert.ToInt32(_pageWritePosition), data, read, length - read);
            _pageWritePosition += length - read;

            return data;
        }

        public IList<TransactionLogEntry> ReadTransactionLogEntries(Stream stream, out long pagePosition, out long pageOffset)
        {
            _currentPage = _pageManager.GetPage(stream, _pagePosition);
            var logs = new List<TransactionLogEntry>();

            // The first 4 bytes at the cursor hold the entry count.
            int logCount = BitConverter.ToInt32(ReadBytes(stream, 4), 0);

            for (int i = 0; i < logCount; i++)
            {
                var header = ReadBytes(stream, TRANSACTION_LOG_ENTRY_HEADER_SIZE);

                var pPosition = BitConverter.ToInt64(header, 0);
                var cPosition = BitConverter.ToInt64(header, 8);
                var length = BitConverter.ToInt32(header, 16);
                var buffer = ReadBytes(stream, length);


                logs.Add(
                    new TransactionLogEntry(
                        pPosition,
                        cPosition,
                        buffer));
            }

            // Reports the cursor after the last entry, where the next write would begin.
            pagePosition = _pagePosition;
            pageOffset = _pageWritePosition;
            return logs;
        }

        public void SetPosition(long pagePosition, long pageWritePosition)
        {
            _pagePosition = pagePosition;
            _pageWritePosition = pageWritePosition;
        }

        /// <summary>
        /// Bytes left in the current page after the cursor.
        /// </summary>
        private int GetAvailablePageSpace()
        {
            return Convert.ToInt32((_database.PageSize - _pageWritePosition));
        }

        private bool MoveToNextPage(Stream stream, bool writing)
        {
            // The next-page link is read from the page's first 8 bytes before any commit.
            var nextPagePosition = BitConverter.ToInt64(_currentPage.Data, TransactionLog.NEXT_PAGE_POSITION);

            // Only writes commit the page being left; reads do not write pages back.
            if (writing)
            {
                _currentPage.Commit(stream);
            }

            if (nextPagePosition != 0)
            {
                _pageWritePosition = TransactionLog.PAGE_HEADER_SIZE;
                _pagePosition = nextPagePosition;
                _currentPage = _pageManager.GetPage(stream, _pagePosition);
                return false;
            }

            // End of chain: wraps to the first page and returns true so callers know the ring
            // wrapped.
            _pagePosition = _transactionLogsStartPosition;
            _currentPage = _pageManager.GetPage(stream, _pagePosition);
            _pageWritePosition = TransactionLog.PAGE_HEADER_SIZE;
            
            return true;
        }


        public (bool grew, long page, long offset) WriteTransactionLogEntries(Stream stream, IList<TransactionLogEntry> transactionLogEntries)
        {
            bool grew = false;
            // Loads the page at the cursor set by SetPosition.
            _currentPage = _pageManager.GetPage(stream, _pagePosition);

            if (WriteBytes(stream, BitConverter.GetBytes(transactionLogEntries.Count)))
            {
                grew = true;
            }

            var header = new byte[TRANSACTION_LOG_ENTRY_HEADER_SIZE];

            for (int i = 0; i < transactionLogEntries.Count; i++)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(transactionLogEntries[i].PagePosition), 0, header, 0, sizeof(long));
                Buffer.BlockCopy(BitConverter.GetBytes(transactionLogEntries[i].ChangePosition), 0, header, sizeof(long), sizeof(long));
                Buffer.BlockCopy(BitConverter.GetBytes(transactionLogEntries[i].Data.Length), 0, header, sizeof(long) + sizeof(long), sizeof(int));

                if (WriteBytes(stream, header))
                {
                    grew = true;
                }

                if (WriteBytes(stream, transactionLogEntries[i].Data))
                {
                    grew = true;
                }
                
            }

            // Commits the last, partly filled page, which WriteBytes has not left.
            _currentPage.Commit(stream);
            // The returned page and offset, just past the last entry, become the next block entry.
            return (grew, _currentPage.Position, _pageWritePosition);
        }

        /// <summary>
        /// Writes data at the cursor, spilling onto following pages; returns true if any page move
        /// wrapped to the first page.
        /// </summary>
        private bool WriteBytes(Stream stream, byte[] data)
        {
            var grew = false;
            int inserted = 0;

            do
            {
                var availableBuffer = GetAvailablePageSpace();

                // Strictly greater, so the cursor never rests at the very end of a page: a write
                // that fills it exactly moves on.
                if (availableBuffer > data.Length - inserted)
                {
                    _currentPage.WriteLogData(_pageWritePosition, data, inserted, data.Length - inserted);
                    _pageWritePosition += data.Length - inserted;
                    inserted += data.Length - inserted;
                }
                else
                {
                    // In this branch the space left is never more than the bytes remaining, so
                    // length is the space left. E.g. offset 4090 in a 4096-byte page, writing 8
                    // bytes: 6 go here, the page is committed, and the last 2 go to the next page
                    // at offset 8, ending at 10.
                    var length = availableBuffer <= (data.Length - inserted) ? availableBuffer : data.Length;

                    _currentPage.WriteLogData(_pageWritePosition, data, inserted, length);
                    _pageWritePosition += length;
                    inserted += length;

                    if (MoveToNextPage(stream, true))
                    {
                        grew = true;
                    }
                }


            } while (inserted < data.Length);

            return grew;
        }

    }
}
