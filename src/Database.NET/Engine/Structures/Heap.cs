using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;

namespace Database.NET.Engine.Structures
{
    /// <summary>
    /// A structure represented by one or more chained pages that can contain an unsorted collection of records.
    /// This file is a logical part of <see cref="Database"/> and should not be instantiated individually.
    /// </summary>
    /// <typeparam name="TEntry">The type of record contained within the <see cref="Heap{TEntry}"/> structure.</typeparam>
    internal class Heap<TEntry> : LockableResource
        where TEntry : IFixedStorageObject, new()
    {
        /// <summary>
        /// The constant size of the heap page header in bytes.
        /// </summary>
        public const int HEAP_PAGE_HEADER_SIZE = 18;

        /// <summary>
        /// The position (in bytes) that the unsigned short entry count integer starts at.
        /// </summary>
        public const int HEAP_ENTRY_COUNT_POSITION = 0;

        /// <summary>
        /// The position (in bytes) that the long integer of the previous entry page position starts at.
        /// </summary>
        public const int HEAP_PREVIOUS_ENTRY_PAGE_POSITION = 2;

        /// <summary>
        /// The position (in bytes) that the long integer of the next entry page position starts at.
        /// </summary>
        public const int HEAP_NEXT_ENTRY_PAGE_POSITION = 10;

        // used to manage memory and disk paging operations
        private IPageManager _pageManager;

        /// <summary>
        /// -1 means the layout sizes have not been computed yet. They depend only on TEntry and the
        /// page size, so Initialize computes them once per instance.
        /// </summary>
        private int _entryStorageSize =-1;

        private int _maxEntriesPerPage;
        private int _indexArraySize;

        // contains high level information about the structure stored in the .details file along with the data portion of the .db file
        private HeapDetails _heapDetails;

        // the database instance that this structure instance has been created for
        private IIDatabase _database;

        private Action<TEntry> _entryInit; // optional method supplied during to populate data required on records, typically used for record compression templates

        // contains a list of open pages with with free record slots for faster inserts (avoids scanning through the entire list of pages)
        private HashSet<long> _openPages = new HashSet<long>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Heap{TEntry}"/> structure.
        /// </summary>
        /// <param name="database">The database instance that this structure instance has been created for.</param>
        /// <param name="entryInit">Optional method supplied during to populate data required on records, typically used for record compression templates.</param>
        public Heap(IIDatabase database, Action<TEntry> entryInit = null)
        {
            _database = database;
            _entryInit = entryInit;
        }

        /// <summary>
        /// Gets an integer containing the record count of the <see cref="Heap{TEntry}"/> structure.
        /// </summary>
        public int Count => _heapDetails.Count;

        /// <summary>
        /// Initializes the specified <see cref="Stream"/>, <see cref="IPageManager"/>, and heap structure details.  
        /// This method should only be called by <see cref="Database"/> and never called by clients of the API.
        /// </summary>
        /// <param name="stream">The stream containing the heap structure.</param>
        /// <param name="pageManager">The page manager that controls the caching and allocation of pages within the containing <see cref="Database"/> instance.</param>
        /// <param name="heapDetails">The high level details of the heap structure stored within the details file paired with the containing <see cref="Database"/> instance.</param>
        public void Initialize(Stream stream,IPageManager pageManager,HeapDetails heapDetails)
        {
            // Later calls to Initialize reuse the sizes from the first call and only rebind the
            // page manager and details.
            if(_entryStorageSize == -1)
            {
                _entryStorageSize = new TEntry().StorageSize;
                // Worked example with a 4096 byte page and 32 byte entries: (4096 - 18) / 32 = 127
                // slots if the bitmap took no space, so the bitmap needs 127 / 8 = 15 bytes plus 1
                // for the remainder, giving 16 bytes. Room left for entries is 4096 - 18 - 16 =
                // 4062 bytes, so 126 slots fit. The bitmap then has 128 bits and the last two are
                // never used.
                int maxEntries = (_database.PageSize - HEAP_PAGE_HEADER_SIZE) / _entryStorageSize;
                _indexArraySize = maxEntries / 8;
                if ((maxEntries % 8) > 0)
                {
                    _indexArraySize++;
                }
                // The bitmap is sized from the larger first estimate, so it always has at least as
                // many bits as there are usable slots.
                _maxEntriesPerPage = (_database.PageSize - HEAP_PAGE_HEADER_SIZE - _indexArraySize) / _entryStorageSize;
            }

            _pageManager = pageManager;
            _heapDetails = heapDetails;
            _heapDetails.Retrieve(stream); // sets InitialPagePosition, LastPagePosition and Count based on the details stored in the details stream
        }

        public void Create(Stream stream,IPageManager pageManager,Transaction transaction,HeapDetails heapDetails)
        {
            Initialize(stream,pageManager,heapDetails);
            AllocateInitialEntryPage(stream,transaction);
        }

        private void AllocateInitialEntryPage(Stream stream,Transaction transaction)
        {
            var entryPage = this.AllocateNewEntryPage(stream,transaction,null);
            _heapDetails.InitialPagePosition = entryPage.Position;
            _heapDetails.LastPagePosition = entryPage.Position;
            // Stored again because the initial page position is set only after allocation has
            // already stored the details.
            _heapDetails.Store(stream,transaction);
        }

        private EntryPage AllocateNewEntryPage(Stream stream,Transaction transaction,EntryPage parent)
        {
            // The initializer lambda runs on the newly allocated page. It writes a zero count, the
            // back link, no next page, and an all-clear bitmap, so every slot starts free.
            return _pageManager.AllocatePage(stream,transaction,(EntryPage e) => {
                e.Write(HEAP_ENTRY_COUNT_POSITION,(short)0,transaction);
                // The first page has no previous page, and -1 ends backward walks.
                e.Write(HEAP_PREVIOUS_ENTRY_PAGE_POSITION,parent == null ? -1 : parent.Position,transaction);
                e.Write(HEAP_NEXT_ENTRY_PAGE_POSITION,-1L,transaction);
                var indexArray = new byte[_indexArraySize];
                e.Write(_database.PageSize - indexArray.Length,indexArray,transaction);
                // The new page becomes the tail that Add falls back on and that WhileFromBottom
                // starts from.
                _heapDetails.LastPagePosition = e.Position;
                _heapDetails.Store(stream,transaction);
                if(parent != null)
                {
                    // The parent's link is written both to its page and to its cached property,
                    // because walks read the cached value.
                    parent.Write(HEAP_NEXT_ENTRY_PAGE_POSITION,e.Position,transaction);
                    parent.NextEntryPagePosition = e.Position;
                }
                // Initialize reads back the header that was just written, and with a zero count it
                // registers the page as open.
                e.Initialize(this);
            },false);
        }

        private void AddOpenPage(Page page)
        {
            if(!_openPages.Contains(page.Position))
            {
                _openPages.Add(page.Position);
            }
        }

        private void RemoveOpenPage(Page page)
        {
            _openPages.Remove(page.Position);
        }

        /// <summary>
        /// Inserts a new entry into the <see cref="Heap{TEntry}"/> structure.
        /// </summary>
        /// <param name="stream">The open stream that will contain the newly inserted record.</param>
        /// <param name="transaction">The current transaction that is conducting the insert operation.</param>
        /// <param name="entry">The record to insert into the heap structure.</param>
        /// <returns>The page entry pointer that points to the disk position of the newly added record.</returns>
        public PageEntryPointer Add(Stream stream,Transaction transaction,TEntry entry)
        {
            this.WriteLock(transaction);
            EntryPage page;
            // A known page with free slots is preferred. HashSet order is unspecified, so any open
            // page may be picked.
            if(_openPages.Count > 0)
            {
                page = _pageManager.GetPage(stream,_openPages.First(),(EntryPage e) => e.Initialize(this));
            }
            else
            {
                page = _pageManager.GetPage(stream,_heapDetails.LastPagePosition,(EntryPage e) => e.Initialize(this));
                // When no open page is known, the tail is used, and if it is full a new page is
                // chained after it.
                if(page.Count == _maxEntriesPerPage)
                {
                    page = AllocateNewEntryPage(stream,transaction,page);
                }
            }
            var slotPosition = page.AddEntry(transaction,entry);
            _heapDetails.Count++;
            _heapDetails.Store(stream,transaction);
            return new PageEntryPointer() {
                PagePosition = page.Position,
                EntryPosition = slotPosition
            };
        }

        public void Delete(Stream stream,Transaction transaction,long pagePosition,short entryPosition)
        {
            this.WriteLock(transaction);
            var page = _pageManager.GetPage(stream,pagePosition,(EntryPage e) => e.Initialize(this));
            bool removed = page.DeleteEntry(stream,transaction,entryPosition);
            if(removed)
            {
                // Delete page only if there are no more records on it and the page is not the last page with existing records on it
                if(page.Count == 0)
                {
                    // An empty page is released unless it is the initial page with nothing after
                    // it, so the heap always keeps at least one page.
                    if(_heapDetails.InitialPagePosition != page.Position || page.NextEntryPagePosition != -1)
                    {
                        if(page.PreviousEntryPagePosition != -1)
                        {
                            var prevPage = _pageManager.GetPage(stream,page.PreviousEntryPagePosition,(EntryPage e) => e.Initialize(this));
                            prevPage.NextEntryPagePosition = page.NextEntryPagePosition;
                            prevPage.Write(Heap<TEntry>.HEAP_NEXT_ENTRY_PAGE_POSITION,prevPage.NextEntryPagePosition,transaction);
                            if(_heapDetails.LastPagePosition == page.Position)
                            {
                                // If the released page was the tail, the tail moves back to its
                                // predecessor.
                                _heapDetails.LastPagePosition = prevPage.Position;
                            }
                        }
                        if(page.NextEntryPagePosition != -1)
                        {
                            var nextPage = _pageManager.GetPage(stream,page.NextEntryPagePosition,(EntryPage e) => e.Initialize(this));
                            nextPage.PreviousEntryPagePosition = page.PreviousEntryPagePosition;
                            nextPage.Write(Heap<TEntry>.HEAP_PREVIOUS_ENTRY_PAGE_POSITION,page.PreviousEntryPagePosition,transaction);
                            if(_heapDetails.InitialPagePosition == page.Position)
                            {
                                // If the released page was the head, the head moves forward to its
                                // successor.
                                _heapDetails.InitialPagePosition = nextPage.Position;
                            }
                        }
                        _pageManager.ReleasePage(stream,transaction,page);
                        // The page is dropped from the open set so Add never picks a released
                        // page.
                        this.RemoveOpenPage(page);
                    }
                }
                // Count only changes when a set slot was actually cleared.
                _heapDetails.Count--;
                _heapDetails.Store(stream,transaction);
            }
        }

        public void Update(Stream stream,Transaction transaction,long pagePosition,short entryPosition,TEntry entry)
        {
            this.ReadLock(() => {
                // The record is overwritten in place. The bitmap and counts are unchanged, so
                // entryPosition must already be an occupied slot.
                _pageManager.GetPage(stream,pagePosition,(EntryPage e) => e.Initialize(this)).Update(transaction,entryPosition,entry);
            });
        }

        public IEnumerable<EntryInfo<TEntry>> Where(Stream stream,Func<TEntry,bool> predicate)
        {
            // Results are gathered into a list while the read lock is held, so the caller's
            // enumeration does not depend on the lock.
            return this.ReadLock<List<EntryInfo<TEntry>>>(() => {
                var entries = new List<EntryInfo<TEntry>>();
                var position = _heapDetails.InitialPagePosition;
                while(position != -1)
                {
                    var page = _pageManager.GetPage(stream,position,(EntryPage e) => e.Initialize(this));
                    page.Where(entries,predicate);
                    position = page.NextEntryPagePosition;
                }
                return entries;
            });
        }

        public IEnumerable<EntryInfo<TEntry>> WhileFromTop(Stream stream,Func<TEntry,bool> predicate)
        {
            return this.ReadLock<List<EntryInfo<TEntry>>>(() => {
                var entries = new List<EntryInfo<TEntry>>();
                var position = _heapDetails.InitialPagePosition;
                while(position != -1)
                {
                    var page = _pageManager.GetPage(stream,position,(EntryPage e) => e.Initialize(this));
                    if(!page.GetEntriesWhileFromTop(entries,predicate))
                    {
                        break;
                    }
                    position = page.NextEntryPagePosition;
                }
                return entries;
            });
        }

        public IEnumerable<EntryInfo<TEntry>> GetEntries(Stream stream)
        {
            return this.ReadLock<List<EntryInfo<TEntry>>>(() => {
                var entries = new List<EntryInfo<TEntry>>();
                var position = _heapDetails.InitialPagePosition;
                while(position != -1)
                {
                    var page = _pageManager.GetPage(stream,position,(EntryPage e) => e.Initialize(this));
                    page.GetEntries(entries);
                    position = page.NextEntryPagePosition;
                }
                return entries;
            });
        }

        public IEnumerable<EntryInfo<TEntry>> WhileFromBottom(Stream stream,Func<TEntry,bool> predicate)
        {
            return this.ReadLock<List<EntryInfo<TEntry>>>(() => {
                var entries = new List<EntryInfo<TEntry>>();
                // The walk runs from the tail backward along the previous links, so the last page
                // and its highest slots come first.
                var position = _heapDetails.LastPagePosition;
                while(position != -1)
                {
                    var page = _pageManager.GetPage(stream,position,(EntryPage e) => e.Initialize(this));
                    if(!page.GetEntriesWhileFromBottom(entries,predicate))
                    {
                        break;
                    }
                    position = page.PreviousEntryPagePosition;
                }
                return entries;
            });
        }

        public TEntry GetEntry(Stream stream,long pagePosition,short entryPosition)
        {
            return this.ReadLock<TEntry>(() => {
                var entry = new TEntry();
                var page = _pageManager.GetPage(stream,pagePosition,(EntryPage e) => e.Initialize(this));
                entry.Retrieve(page,entryPosition);
                return entry;
            });
        }

        /// <summary>
        /// Page layout: an 18 byte header (entry count short at 0, previous page long at 2, next
        /// page long at 10), then fixed-size entry slots from byte 18, then a slot bitmap of
        /// _indexArraySize bytes filling the end of the page.
        /// </summary>
        internal class EntryPage : Page
        {
            private byte[] _entryIndexArray;
            private Heap<TEntry> _heap;

            public short Count { get; private set; }
            
            /// <summary>
            /// -1 marks the ends of the chain, and every walk over the chain stops on it.
            /// </summary>
            public long PreviousEntryPagePosition { get; set; }
            public long NextEntryPagePosition { get; set; }

            public void Initialize(Heap<TEntry> heap)
            {
                _heap = heap;
                Count = this.ReadShort(HEAP_ENTRY_COUNT_POSITION);
                PreviousEntryPagePosition = this.ReadLong(HEAP_PREVIOUS_ENTRY_PAGE_POSITION);
                NextEntryPagePosition = this.ReadLong(HEAP_NEXT_ENTRY_PAGE_POSITION);
                _entryIndexArray = new byte[_heap._indexArraySize];
                for(int i = 0;i < _heap._indexArraySize;i++)
                {
                    // Bitmap byte i sits at Size - (_indexArraySize - i). With a 4096 byte page
                    // and a 16 byte bitmap, byte 0 is at 4080 and byte 15 is at 4095.
                    _entryIndexArray[i] = this.ReadByte(((IIPage)this).Size - (_heap._indexArraySize - i));
                }
                // Each time a page is loaded it is put into or taken out of the heap's open set.
                // That set therefore only knows about pages that have been loaded so far.
                this.UpdateOpenPageStatus();
            }

            private void UpdateOpenPageStatus()
            {
                if(_heap._maxEntriesPerPage > Count)
                {
                    _heap.AddOpenPage(this);
                }
                else
                {
                    _heap.RemoveOpenPage(this);
                }
            }

            /// <summary>
            /// Precondition: the page has a free slot. Bit j of bitmap byte i stands for slot i * 8
            /// + j, and the lowest clear bit is taken. Callers only add while Count is below
            /// _maxEntriesPerPage, so the chosen slot always falls within the usable slots and the
            /// spare bits at the end of the bitmap stay clear.
            /// </summary>
            public short AddEntry(Transaction transaction,TEntry entry)
            {
                int entrySlotPosition = -1;
                int i = 0;
                int j = 0;
                byte updateByte = 0;
                for(i = 0;i < _heap._indexArraySize;i++)
                {
                    for(j = 0;j < 8;j++)
                    {
                        if(((_entryIndexArray[i] >> j) & 1) == 0)
                        {
                            updateByte = _entryIndexArray[i];
                            // Example with 32 byte entries: byte 1, bit 2 is slot 10, at offset 18
                            // + 10 * 32 = 338.
                            entrySlotPosition = Heap<TEntry>.HEAP_PAGE_HEADER_SIZE + (((i * 8) + j) * _heap._entryStorageSize);
                            break;
                        }
                    }
                    if(entrySlotPosition != -1)
                    {
                        break;
                    }
                }

                entry.Store(this,entrySlotPosition,transaction);
                updateByte |= Convert.ToByte(1 << j); // flip bit within index array to enabled
                _entryIndexArray[i] = updateByte;
                // The bitmap byte is written to the same tail offset that Initialize reads it
                // from, so the cached array and the page stay in step.
                this.Write(((IIPage)this).Size - (_heap._indexArraySize - i),updateByte,transaction);

                Count++;
                this.Write(Heap<TEntry>.HEAP_ENTRY_COUNT_POSITION,Count,transaction);

                this.UpdateOpenPageStatus();

                // The slot's byte offset within the page is the entry's address. Convert.ToInt16
                // throws OverflowException if the offset is above 32767.
                return Convert.ToInt16(entrySlotPosition);
            }

            public bool DeleteEntry(Stream stream,Transaction transaction,short entryPosition)
            {
                // entryPosition must be an offset that AddEntry returned. For example, 338 maps
                // back to slot (338 - 18) / 32 = 10, which is byte 1, bit 2.
                int slotIndex = (entryPosition - Heap<TEntry>.HEAP_PAGE_HEADER_SIZE) / _heap._entryStorageSize; // calculate slot index (from entry position)
                int indexArrayPosition = slotIndex / 8; // calculate which byte of the index array contains the slot index bit (divide by 8 since a byte contains 8 bits)
                var updateByte = _entryIndexArray[indexArrayPosition];
                int index = slotIndex % 8; // find the bit within the index array
                // remove bit from updateByte
                if(((updateByte >> index) & 1) == 1)
                {
                    updateByte ^= Convert.ToByte(1 << index); // xor operation against 1 bit will flip that bit
                    _entryIndexArray[indexArrayPosition] = updateByte;
                    this.Write(((IIPage)this).Size - (_heap._indexArraySize - indexArrayPosition),updateByte,transaction);
                    Count--; // subtract from entry count
                    this.Write(Heap<TEntry>.HEAP_ENTRY_COUNT_POSITION,Count,transaction);
                    this.UpdateOpenPageStatus();
                    return true;
                }
                // A slot that is already clear leaves the page unchanged and returns false, so the
                // heap's Count is not decremented twice for one record.
                return false;
            }

            public void Update(Transaction transaction,short entryPosition,TEntry entry)
            {
                entry.Store(this,entryPosition,transaction);
            }

            public void Where(IList<EntryInfo<TEntry>> entries,Func<TEntry,bool> predicate)
            {
                int matchCount = 0;
                int slotIndex = 0;
                // The scan stops once Count occupied slots have been seen, so free slots after the
                // last record are skipped. This relies on Count matching the number of set bits.
                while(matchCount < Count)
                {
                    if(((_entryIndexArray[slotIndex / 8] >> (slotIndex % 8)) & 1) != 0)
                    {
                        var entry = new TEntry();
                        // The init callback runs before Retrieve so the data it supplies is in
                        // place when the record is read.
                        _heap._entryInit?.Invoke(entry);
                        var position = Heap<TEntry>.HEAP_PAGE_HEADER_SIZE + (slotIndex * _heap._entryStorageSize);
                        entry.Retrieve(this,position);
                        if(predicate(entry))
                        {
                            entries.Add(new EntryInfo<TEntry>(Position,Convert.ToInt16(position),entry));
                        }
                        matchCount++;
                    }
                    slotIndex++;
                }
            }

            public void GetEntries(IList<EntryInfo<TEntry>> entries)
            {
                int matchCount = 0;
                int slotIndex = 0;
                while(matchCount < Count)
                {
                    if(((_entryIndexArray[slotIndex / 8] >> (slotIndex % 8)) & 1) != 0)
                    {
                        var entry = new TEntry();
                        _heap._entryInit?.Invoke(entry);
                        var position = Heap<TEntry>.HEAP_PAGE_HEADER_SIZE + (slotIndex * _heap._entryStorageSize);
                        entry.Retrieve(this,position);
                        entries.Add(new EntryInfo<TEntry>(Position,Convert.ToInt16(position),entry));
                        matchCount++;
                    }
                    slotIndex++;
                }
            }

            public bool GetEntriesWhileFromTop(IList<EntryInfo<TEntry>> entries,Func<TEntry,bool> predicate)
            {
                int matchCount = 0;
                int slotIndex = 0;
                while(matchCount < Count)
                {
                    if(((_entryIndexArray[slotIndex / 8] >> (slotIndex % 8)) & 1) != 0)
                    {
                        var entry = new TEntry();
                        _heap._entryInit?.Invoke(entry);
                        var position = Heap<TEntry>.HEAP_PAGE_HEADER_SIZE + (slotIndex * _heap._entryStorageSize);
                        entry.Retrieve(this,position);
                        if(predicate(entry))
                        {
                            entries.Add(new EntryInfo<TEntry>(Position,Convert.ToInt16(position),entry));
                        }
                        else
                        {
                            // The first record that does not match ends the page scan, and
                            // returning false tells the heap to stop walking further pages.
                            return false;
                        }
                        matchCount++;
                    }
                    slotIndex++;
                }
                return true;
            }

            public bool GetEntriesWhileFromBottom(IList<EntryInfo<TEntry>> entries,Func<TEntry,bool> predicate)
            {
                int matchCount = 0;
                // The scan starts at the highest usable slot and moves toward the header, giving
                // the reverse of the top-down order.
                short slotIndex = Convert.ToInt16(_heap._maxEntriesPerPage - 1);
                while(matchCount < Count)
                {
                    if(((_entryIndexArray[slotIndex / 8] >> (slotIndex % 8)) & 1) != 0)
                    {
                        var entry = new TEntry();
                        _heap._entryInit?.Invoke(entry);
                        var position = Heap<TEntry>.HEAP_PAGE_HEADER_SIZE + (slotIndex * _heap._entryStorageSize);
                        entry.Retrieve(this,position);
                        if(predicate(entry))
                        {
                            entries.Add(new EntryInfo<TEntry>(Position,Convert.ToInt16(position),entry));
                        }
                        else
                        {
                            return false;
                        }
                        matchCount++;
                    }
                    slotIndex--;
                }
                return true;
            }
        }
    }
}
