/*
 * Keeps a persistent FIFO of 8-byte page positions, spread over a chain of PageQueuePage pages,
 * with a 16-byte stream header that holds the reading (head) and writing (tail) page positions.
 * Enqueue appends to the writing page, and when that page is full it allocates a new page and
 * links to it. Dequeue consumes the reading page; once that page is used up it moves to the next
 * page and hands the spent page back to the page manager. Header updates go through
 * transaction.AddChange, and page contents change through transactional writes. Initialize must
 * run with the stream positioned at the header before either operation.
 */
using System;
using System.IO;
using System.Text;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Structures;

namespace Database.NET.Engine.Core
{
    class PageQueue : IQueue, ILockableResource
    {
        /// <summary>
        /// Byte offsets of the two long fields inside the header: reading page position at 0,
        /// writing page position at 8.
        /// </summary>
        internal const int READING_PAGE_POSITION = 0;
        internal const int WRITING_PAGE_POSITION = 8;

        /// <summary>
        /// A page queue is store in the following way
        ///
        /// |---page--|  |---page--|  |---page--|
        /// |pos|next |  |pos|next |  |pos|next |
        /// |pos|next |  |null     |  |   |next |
        /// |   |null |
        /// 
        /// </summary>


        private IPageManager _pageManager;
        /// <summary>
        /// A value of 0 means no queue page exists yet; Dequeue then reports empty and Enqueue
        /// creates the first page.
        /// </summary>
        private long _readingPagePosition = 0;
        private long _writingPagePosition = 0;
        /// <summary>
        /// Captured in Initialize so that a rollback can seek back and reread the header.
        /// </summary>
        private long _queueHeaderPosition;

        private PageQueuePage _readingPage = null;
        private PageQueuePage _writingPage = null;
        
        public void Initialize(Stream stream, IPageManager pageManager)
        {
            _pageManager = pageManager;
            _queueHeaderPosition = stream.Position;

            // At the end of the stream the header does not exist yet, so the two zeroed positions
            // are written; otherwise they are read back.
            if (stream.Position == stream.Length)
            {
                stream.Write(_readingPagePosition);
                stream.Write(_writingPagePosition);
            }
            else
            {
                _readingPagePosition = stream.ReadLong();
                _writingPagePosition = stream.ReadLong();

                // GetPage moves the stream, so the position just after the header is saved and
                // restored for the caller.
                long tmpPos = stream.Position;
                // Only the writing position is tested because Enqueue sets both positions together
                // when it creates the first page.
                if (_writingPagePosition != 0)
                {
                    // Read the referenced pages
                    _readingPage = _pageManager.GetPage(
                        stream,
                        _readingPagePosition,
                        (PageQueuePage p) =>
                         {
                             p.Initialize();
                         }
                    );

                    _writingPage = _pageManager.GetPage(
                        stream,
                        _writingPagePosition,
                        (PageQueuePage p) =>
                        {
                            p.Initialize();
                        }
                    );
                }

                stream.Position = tmpPos;
            }
        }

        void ILockableResource.ReleaseLock()
        {
        }

        /// <summary>
        /// Seeks back to the header and reruns Initialize, so the positions and page objects are
        /// reloaded from what the stream holds.
        /// </summary>
        void ILockableResource.RoleBack(Stream stream)
        {
            stream.Position = _queueHeaderPosition;
            Initialize(stream, _pageManager);
        }

        public void Enqueue(Stream stream, IITransaction transaction, long pagePosition)
        {
            transaction.LockResource(this);
            // On the first Enqueue a single page serves as both head and tail, and both header
            // fields are recorded in the transaction.
            if (_writingPagePosition == 0)
            {
                // this is the first time the queue is started
                _writingPage = _pageManager.AllocatePage(
                    stream, 
                    transaction,
                    (PageQueuePage p) =>
                    {
                        p.Create(transaction);
                    }
                );

                _readingPage = _writingPage;

                // Store the position to the header
                _readingPagePosition = _readingPage.Position;
                _writingPagePosition = _writingPage.Position;

                transaction.AddChange(_queueHeaderPosition, BitConverter.GetBytes(_readingPagePosition));
                transaction.AddChange(_queueHeaderPosition + WRITING_PAGE_POSITION, BitConverter.GetBytes(_writingPagePosition));
            }

            // Fullness is checked before writing, so the entry always lands in a page with room.
            // The old tail is linked to the new page, and the header is then pointed at it.
            if (_writingPage.IsFull)
            {
                PageQueuePage newPage = _pageManager.AllocatePage(
                    stream,
                    transaction,
                    (PageQueuePage p) =>
                    {
                        p.Create(transaction);
                    }
                );

                _writingPage.SetNextPagePosition(transaction, newPage.Position);

                _writingPage = newPage;

                _writingPagePosition = newPage.Position;

                transaction.AddChange(_queueHeaderPosition + WRITING_PAGE_POSITION, BitConverter.GetBytes(_writingPagePosition));
            }

            // The return value is not used here; the IsFull check on the next call handles a page
            // that has just filled.
            _writingPage.Enqueue(transaction, pagePosition);
        }

        public long Dequeue(Stream stream, IITransaction transaction)
        {
            // -1 signals an empty queue, which PageManager.AllocatePage treats as a cue to append
            // a new page.
            if (_readingPagePosition == 0)
            {
                return -1;
            }

            transaction.LockResource(this);
            // A true result means the entry just read occupied the page's last slot, so the page
            // is used up; pagePosition is valid in this case too.
            if (_readingPage.Dequeue(transaction, out long pagePosition))
            {
                if (_readingPage.NextPagePosition != 0)
                {
                    // The next page is loaded before the spent one is released, so the chain is
                    // never left without a head.
                    PageQueuePage page = _pageManager.GetPage(
                        stream,
                        _readingPage.NextPagePosition,
                        (PageQueuePage p) =>
                        {
                            p.Initialize();
                        }
                    );

                    // Reset the reuseable page
                    // WeakReference are being used here in order to allow for the .Net garbage to be removed
                    _pageManager.ReleasePage(stream, transaction, _readingPage);

                    _readingPage = page;
                    _readingPagePosition = page.Position;
                    transaction.AddChange(_queueHeaderPosition + READING_PAGE_POSITION, BitConverter.GetBytes(_readingPagePosition));
                }
                else
                {
                    // With no next page the queue is empty and this page is also the tail, so
                    // Create resets it in place to be reused as both head and tail.
                    _readingPage.Create(transaction);
                }
            }

            return pagePosition;
        }


        /// <summary>
        /// Page layout: a 12-byte header (next-page long at 0, read-position short at 8,
        /// write-position short at 10), followed by 8-byte entries starting at offset 12.
        /// </summary>
        internal class PageQueuePage : Page
        {
            #region Header
            /// --------------------------------------------------------------------------
            /// Header section
            /// --------------------------------------------------------------------------
            ///  [8] - Next page position          | 
            /// [10] - Read position               |
            /// [12] - Write position              |
            /// ----------------------------------- 
            private const int NEXT_PAGE_POSITION = 0;
            private const int READ_POSITION = 8;
            private const int WRITE_POSITION = 10;
            private const int HEADER_SIZE = 12;
            #endregion
            const int ENTRY_SIZE = 8;

            public long NextPagePosition { get; private set; }
            private int _maxEntryPostion = 0;
            public short _writePosition = 0;
            public short _readPosition = 0;
            
            /// <summary>
            /// Full once the write pointer reaches the end of the last whole entry slot.
            /// </summary>
            public bool IsFull => _writePosition == _maxEntryPostion;

            public void Create(IITransaction transaction)
            {
                // Leftover bytes too few for a whole entry are left unused. For a 4096-byte page:
                // (4096 − 12) / 8 = 510 slots, so the limit is 510 × 8 + 12 = 4092.
                _maxEntryPostion = ((((IIPage)this).Size - HEADER_SIZE) / ENTRY_SIZE) * ENTRY_SIZE + HEADER_SIZE;
                byte[] headerData = new byte[HEADER_SIZE];
                
                // Writing 12 zero bytes clears the next-page link; both pointers are then set to
                // the first entry slot.
                this.Write(NEXT_PAGE_POSITION, headerData, transaction);

                _readPosition = HEADER_SIZE;
                _writePosition = HEADER_SIZE;

                this.Write(READ_POSITION, _readPosition, transaction);
                this.Write(WRITE_POSITION, _writePosition, transaction);
            }

            /// <summary>
            /// Must run on any page loaded from the stream before it is used, because
            /// _maxEntryPostion stays 0 until Create or Initialize sets it.
            /// </summary>
            public void Initialize()
            {
                _maxEntryPostion = ((((IIPage)this).Size - HEADER_SIZE) / ENTRY_SIZE) * ENTRY_SIZE + HEADER_SIZE;
                NextPagePosition = this.ReadLong(NEXT_PAGE_POSITION);

                _readPosition = this.ReadShort(READ_POSITION);
                _writePosition = this.ReadShort(WRITE_POSITION);
            }

            public void SetNextPagePosition(IITransaction transaction, long pagePosition)
            {
                this.NextPagePosition = pagePosition;

                this.Write(NEXT_PAGE_POSITION, pagePosition, transaction);
            }

            public bool Dequeue(IITransaction transaction, out long pagePosition)
            {
                // The read pointer trails the write pointer; when they are equal there is nothing
                // left to read, and the method returns -1 and false.
                if (_readPosition < _writePosition)
                {
                    pagePosition = this.ReadLong(_readPosition);

                    _readPosition += ENTRY_SIZE;
                    this.Write(READ_POSITION, _readPosition, transaction);
                    if (_readPosition == _maxEntryPostion)
                    {
                        return true;
                    }
                }
                else
                {
                    pagePosition = -1;
                }

                return false;
            }

            /// <summary>
            /// Does not check capacity itself; the caller must test IsFull first, as
            /// PageQueue.Enqueue does.
            /// </summary>
            public bool Enqueue(IITransaction transaction, long pagePosition)
            {
                this.Write(_writePosition, pagePosition, transaction);
                _writePosition += ENTRY_SIZE;
                this.Write(WRITE_POSITION, _writePosition, transaction);

                if (_writePosition == _maxEntryPostion)
                {
                    return true;
                }

                return false;
            }
        }
    }
}
