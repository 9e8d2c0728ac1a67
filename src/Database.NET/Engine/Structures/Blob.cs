/*
 * Stores byte arrays in fixed-size pages as chains of chunks and reuses space freed by removals. A
 * chunk starts with a 2-byte header (total length shifted left one bit, bit 0 set on the last
 * chunk); the first chunk adds a 4-byte data size, and each chunk ends in a 10-byte pointer to the
 * next one or, if last, a copy of its header. Free gaps carry their negated size at both ends, and
 * larger gaps are indexed by page and offset. Add fills indexed gaps before appending to the last
 * page named in BlobDetails; Get and Remove follow the chain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;

namespace Database.NET.Engine.Structures
{
    /// <summary>
    /// Persisted append point of a blob: the page new chunks go to and the offset where used space
    /// on that page ends.
    /// </summary>
    internal class BlobDetails : StructureDetailsBase
    {
        public BlobDetails(long streamPosition)
            : base(streamPosition)
        {
        }

        public BlobDetails(
            IPageManager pageManager,
            PageEntryPointer pageEntryPointer)
            : base(pageManager, pageEntryPointer)
        {
        }

        /// <summary>
        /// Serialized as 18 bytes: page position in bytes 0 to 7, end offset in bytes 8 and 9, and
        /// the remaining 8 bytes left zero.
        /// </summary>
        public override Int32 StorageSize => 18;

        /// <summary>
        /// -1 until a first entry page exists; Create replaces it with the allocated page's
        /// position.
        /// </summary>
        public Int64 LastPagePosition { get; set; } = -1;

        /// <summary>
        /// Offset of the first unused byte on the last page; chunks are appended here, and Remove
        /// can move it back when it frees the tail of that page.
        /// </summary>
        public Int16 LastPageLastEntryPosition { get; set; } = -1;

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public override Byte[] GetBytes(IITransaction transaction)
        {
            // Both values go through BitConverter, so they are in the running machine's byte
            // order, and ReadBytes decodes them the same way at the same offsets.
            var pagePosition = new Byte[8];

            Buffer.BlockCopy(
                BitConverter.GetBytes(LastPagePosition),
                0,
                pagePosition,
                0,
                8);

            var lastEntryPosition = new Byte[2];

            Buffer.BlockCopy(
                BitConverter.GetBytes(LastPageLastEntryPosition),
                0,
                lastEntryPosition,
                0,
                2);

            // Sized by StorageSize rather than the 10 bytes actually filled, so bytes 10 to 17
            // stay zero.
            Byte[] retVal = new Byte[StorageSize];

            Buffer.BlockCopy(
                pagePosition,
                0,
                retVal,
                0,
                pagePosition.Length);

            Buffer.BlockCopy(
                lastEntryPosition,
                0,
                retVal,
                pagePosition.Length,
                lastEntryPosition.Length);

            return retVal;
        }

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public override void ReadBytes(Byte[] data)
        {
            // Mirrors GetBytes, so data must hold at least 10 bytes.
            LastPagePosition = BitConverter.ToInt64(data, 0);
            LastPageLastEntryPosition = BitConverter.ToInt16(data, 8);
        }
    }

    /// <summary>
    /// Get runs under ReadLock, while Add and Remove take WriteLock for their transaction. The
    /// fields from _previousPage to _usedEntries carry the state of an Add in progress between its
    /// helper methods.
    /// </summary>
    internal class Blob : LockableResource
    {
        /// <summary>
        /// Chunk header: total chunk length in bytes shifted left one bit, with bit 0 set when the
        /// chunk is the last of its blob.
        /// </summary>
        public const Int32 CHUNK_HEADER_SIZE = 2;

        /// <summary>
        /// Closing copy of the header on a last chunk, so the two bytes just before any region are
        /// non-negative after used space and negative only where a free gap ends.
        /// </summary>
        public const Int32 CHUNK_FOOTER_SIZE = 2;

        /// <summary>
        /// Only the first chunk stores this 4-byte data length right after its header; it is also
        /// the minimum leftover WriteUsingOpenEntries accepts in a gap beyond an exact fit.
        /// </summary>
        public const Int32 ENTRY_SIZE = 4;

        /// <summary>
        /// Trailer of a non-last chunk: 8-byte page position plus 2-byte offset of the next chunk,
        /// the same layout OpenEntryKey uses.
        /// </summary>
        public const Int32 PAGE_ENTRY_POINTER_SIZE = 10;

        private IPageManager _pageManager;
        private PageEntryPointer _nextChunkPointer = new PageEntryPointer();
        /// <summary>
        /// Page of the chunk written last during the current Add; the next chunk's location is
        /// stored into its trailer at _previousEntryPosition.
        /// </summary>
        private EntryPage _previousPage;
        /// <summary>
        /// _firstEntryPage and _firstEntryPosition record where WriteChunk placed the chunk written
        /// at _writingPosition 0; Add returns them.
        /// </summary>
        private EntryPage _firstEntryPage;
        private Int16 _firstEntryPosition;
        private Int16 _previousEntryPosition;
        private BlobDetails _blobDetails;
        /// <summary>
        /// Free gaps of this size or smaller are not indexed, and a last page with this much free
        /// space or less is not appended to.
        /// </summary>
        private Int32 _minOpenEntrySize;
        /// <summary>
        /// Index of reusable gaps keyed by page and offset, with the gap size as value.
        /// </summary>
        private Index<OpenEntryKey, OpenEntry> _openEntries;
        /// <summary>
        /// _writingData, _writingPosition and _dataSize hold the array being added, how many of its
        /// bytes are written so far, and its length; WriteChunk advances _writingPosition.
        /// </summary>
        private Byte[] _writingData;
        private Int32 _writingPosition;
        private Int32 _dataSize;
        /// <summary>
        /// Keys of gaps consumed during WriteUsingOpenEntries, removed from the index only after
        /// the walk and then cleared.
        /// </summary>
        private List<OpenEntryKey> _usedEntries = new List<OpenEntryKey>();
        private IIDatabase _database;

        public Blob(IIDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Opens an existing blob: loads its details from the stream and attaches the gap index
        /// described by indexDetails. Initialize or Create must run before any other member, since
        /// they construct the index.
        /// </summary>
        public void Initialize(
            Stream stream,
            IPageManager pageManager,
            BlobDetails blobDetails,
            IndexDetails indexDetails,
            Int32 minOpenEntrySize)
        {
            InternalSetup(stream, pageManager, blobDetails, minOpenEntrySize);

            _openEntries.Initialize(
                stream,
                pageManager,
                indexDetails);
        }

        /// <summary>
        /// Sets up a new blob: creates the gap index under the transaction and allocates the first
        /// entry page, which becomes the append point.
        /// </summary>
        public void Create(
            Stream stream,
            IPageManager pageManager,
            Transaction transaction,
            BlobDetails blobDetails,
            IndexDetails indexDetails,
            Int32 minOpenEntrySize)
        {
            InternalSetup(stream, pageManager, blobDetails, minOpenEntrySize);

            _openEntries.Create(
                stream,
                pageManager,
                transaction,
                indexDetails);

            AllocateInitialEntryPage(stream, transaction);
        }

        /// <summary>
        /// Shared setup: keeps the arguments, loads blobDetails from the stream and builds a new
        /// index that the caller then initializes or creates.
        /// </summary>
        private void InternalSetup(
            Stream stream,
            IPageManager pageManager,
            BlobDetails blobDetails,
            Int32 minOpenEntrySize)
        {
            _minOpenEntrySize = minOpenEntrySize;

            _pageManager = pageManager;

            _blobDetails = blobDetails;

            _blobDetails.Retrieve(stream);

            _openEntries = new Index<OpenEntryKey, OpenEntry>(_database);
        }

        /// <summary>
        /// Reloads the details from the stream, discarding in-memory changes to the append point
        /// made by Add or Remove.
        /// </summary>
        public override void RoleBack(Stream stream)
        {
            _blobDetails.Retrieve(stream);
        }

        /// <summary>
        /// Points the details at a freshly allocated page with nothing used yet and stores them
        /// under the transaction.
        /// </summary>
        private void AllocateInitialEntryPage(
            Stream stream,
            IITransaction transaction)
        {
            var page = AllocateNewEntryPage(stream, transaction);

            _blobDetails.LastPagePosition = page.Position;

            _blobDetails.LastPageLastEntryPosition = 0;

            _blobDetails.Store(stream, transaction);
        }

        /// <summary>
        /// The callback makes the new page the append point at offset 0 and persists the details,
        /// so afterwards the free space on the last page is the whole page.
        /// </summary>
        private EntryPage AllocateNewEntryPage(
            Stream stream,
            IITransaction transaction)
        {
            return _pageManager.AllocatePage<EntryPage>(
                stream,
                transaction,
                p =>
                {
                    _blobDetails.LastPagePosition = p.Position;

                    _blobDetails.LastPageLastEntryPosition = 0;

                    _blobDetails.Store(stream, transaction);
                },
                false);
        }

        /// <summary>
        /// Reassembles a blob by following its chunk chain. For a last first chunk holding 100 data
        /// bytes the header is 217: 217 &gt;&gt; 1 gives a length of 108, and 108 - 4 (size field)
        /// - 2 (footer) - 2 (header) leaves 100 bytes to copy.
        /// </summary>
        public Byte[] Get(
            Stream stream,
            PageEntryPointer pageEntryPointer)
        {
            return ReadLock(() =>
            {
                // Copied because Retrieve below overwrites the pointer at each hop, and the
                // caller's instance must stay unchanged.
                pageEntryPointer = new PageEntryPointer
                {
                    PagePosition = pageEntryPointer.PagePosition,
                    EntryPosition = pageEntryPointer.EntryPosition
                };

                var page = _pageManager.GetPage<EntryPage>(
                    stream,
                    pageEntryPointer.PagePosition);

                // The total length comes from the 4-byte field following the first chunk's header.
                var dataSize = page.ReadInt(pageEntryPointer.EntryPosition + CHUNK_HEADER_SIZE);

                var retVal = new Byte[dataSize];

                var retrievedDataSize = 0;
                // Only the first chunk carries the size field, so this drops to 0 after the first
                // pass.
                var entryHeaderSize = ENTRY_SIZE;

                while (retrievedDataSize < dataSize)
                {
                    var chunkHeader = page.ReadShort(pageEntryPointer.EntryPosition);

                    // Bit 0 set marks the last chunk, which ends in a 2-byte footer instead of a
                    // 10-byte next pointer.
                    var nextChunkPointerSize = (chunkHeader & 0x0001) == 0x0001 ? CHUNK_FOOTER_SIZE : PAGE_ENTRY_POINTER_SIZE;

                    var chunkSize = Convert.ToInt16(chunkHeader >> 1) - entryHeaderSize - nextChunkPointerSize - CHUNK_HEADER_SIZE;

                    Buffer.BlockCopy(
                        page.Read(
                            pageEntryPointer.EntryPosition + CHUNK_HEADER_SIZE + entryHeaderSize,
                            chunkSize),
                        0,
                        retVal,
                        retrievedDataSize,
                        chunkSize);

                    retrievedDataSize += chunkSize;

                    // The next pointer sits right after this chunk's data; the loop then continues
                    // on the page it names.
                    if (nextChunkPointerSize == PAGE_ENTRY_POINTER_SIZE)
                    {
                        pageEntryPointer.Retrieve(
                            page,
                            pageEntryPointer.EntryPosition + chunkSize + CHUNK_HEADER_SIZE + entryHeaderSize);

                        page = _pageManager.GetPage<EntryPage>(
                            stream,
                            pageEntryPointer.PagePosition);
                    }
                    
                    entryHeaderSize = 0;
                }

                return retVal;
            });
        }

        private void AddToOpenEntries(
            Stream stream,
            IITransaction transaction,
            OpenEntryKey key,
            OpenEntry entry)
        {
            _openEntries.Add(stream, transaction, key, entry);
        }

        /// <summary>
        /// Writes data as a new chain and returns a pointer to its first chunk. Indexed gaps are
        /// filled first, and any bytes left are appended on the last entry page and further pages,
        /// each chunk's location being written into the previous chunk's trailer.
        /// </summary>
        public PageEntryPointer Add(
            Stream stream,
            IITransaction transaction,
            Byte[] data)
        {
            // The writing fields and _previousPage are instance state shared with the helpers, so
            // the write lock is taken before they are touched.
            WriteLock(transaction);

            var newPages = false;

            _writingData = data;

            _writingPosition = 0;

            _dataSize = _writingData.Length;

            WriteUsingOpenEntries(stream, transaction);

            // WriteToNewPages loops until all data is written, so this body runs once when the
            // gaps did not take everything.
            while (_dataSize != _writingPosition)
            {
                WriteToNewPages(stream, transaction);

                newPages = true;
            }

            // Appending moved the end of used space on the last page, and a zero short there marks
            // it for Remove; with fewer than two bytes left it is not written, and Remove then
            // treats the page end as the end of used space.
            if (newPages)
            {
                if (_blobDetails.LastPageLastEntryPosition <= _database.PageSize - 2)
                {
                    _previousPage.Write(
                        _blobDetails.LastPageLastEntryPosition,
                        (Int16)0,
                        transaction);
                }
            }

            // Cleared so the next Add does not link its first chunk into this blob's last chunk.
            _previousPage = null;
            
            return new PageEntryPointer
            {
                PagePosition = _firstEntryPage.Position,
                EntryPosition = _firstEntryPosition
            };
        }

        /// <summary>
        /// Writes as much of the remaining data as fits into available bytes at entryPosition and
        /// returns the bytes used. For a first chunk with 5000 bytes left and 4096 available, 5000
        /// + 6 + 2 exceeds 4096, so it takes all 4096 bytes with 16 of overhead and 4080 of data;
        /// with 100 left it takes 108.
        /// </summary>
        private Int32 WriteChunk(
            IITransaction transaction,
            EntryPage page,
            Int16 entryPosition,
            Int32 available)
        {
            Int32 occupied;

            var appendedNextChunkPointer = false;

            // Overhead: 2-byte header, plus 4 for the size field on the first chunk, plus the
            // trailer chosen below.
            var entryHeaderSize = CHUNK_HEADER_SIZE;

            if (_writingPosition == 0)
            {
                _firstEntryPage = page;
                
                _firstEntryPosition = entryPosition;
                
                entryHeaderSize += ENTRY_SIZE;
            }

            var restSize = _dataSize - _writingPosition;

            // Data that cannot fit with a footer gets a 10-byte next pointer instead and fills the
            // whole space; the pointer is written later, once the next chunk's location is known.
            if ((restSize + entryHeaderSize + CHUNK_FOOTER_SIZE) > available)
            {
                appendedNextChunkPointer = true;

                entryHeaderSize += PAGE_ENTRY_POINTER_SIZE;

                occupied = available;
            }
            else
            {
                entryHeaderSize += CHUNK_FOOTER_SIZE;

                occupied = restSize + entryHeaderSize;
            }

            var chunkSize = occupied - entryHeaderSize;

            // Convert.ToInt16 below throws OverflowException when occupied exceeds 16383, since
            // the shifted value must fit a signed 16-bit word.
            var header = occupied << 1;

            if (!appendedNextChunkPointer)
            {
                header |= 0x0001;
            }

            page.Write(
                entryPosition,
                Convert.ToInt16(header),
                transaction);

            entryPosition += CHUNK_HEADER_SIZE;

            if (_writingPosition == 0)
            {
                page.Write(
                    entryPosition,
                    _dataSize,
                    transaction);

                entryPosition += ENTRY_SIZE;
            }

            page.Write(
                _writingData,
                entryPosition,
                _writingPosition,
                chunkSize,
                transaction);

            _writingPosition += chunkSize;

            entryPosition += Convert.ToInt16(chunkSize);

            if (appendedNextChunkPointer)
            {
                // Remembers where the next pointer goes; the caller stores it into _previousPage
                // at this offset when placing the following chunk.
                _previousEntryPosition = entryPosition;
            }
            else
            {
                // The footer repeats the header, so Remove can tell from the two bytes before a
                // following region that a used chunk ends here.
                page.Write(
                    entryPosition,
                    Convert.ToInt16(header),
                    transaction);
            }

            return occupied;
        }

        /// <summary>
        /// Appends chunks at the end of used space on the last entry page, moving to a newly
        /// allocated page whenever the space left is at or below _minOpenEntrySize, until all data
        /// is written.
        /// </summary>
        private void WriteToNewPages(
            Stream stream,
            IITransaction transaction)
        {
            EntryPage page;

            var newPages = false;

            while (_writingPosition != _dataSize)
            {
                // With a 4096-byte page and used space ending at 4000, free is 96; if
                // _minOpenEntrySize is 96 or more a new page is allocated and free becomes 4096.
                var free = _database.PageSize - _blobDetails.LastPageLastEntryPosition;

                if (free <= _minOpenEntrySize)
                {
                    page = AllocateNewEntryPage(stream, transaction);

                    free = _database.PageSize - _blobDetails.LastPageLastEntryPosition;
                }
                else
                {
                    page = _pageManager.GetPage<EntryPage>(stream, _blobDetails.LastPagePosition);
                }

                // Point the previous entry to the current entry
                if (_previousPage != null)
                {
                    var entryPointer = new PageEntryPointer();

                    entryPointer.PagePosition = page.Position;

                    entryPointer.EntryPosition = _blobDetails.LastPageLastEntryPosition;

                    // Completes the previous chunk's trailer now that this chunk's page and offset
                    // are known.
                    entryPointer.Store(_previousPage, _previousEntryPosition, transaction);
                }

                var occupied = WriteChunk(transaction, page, _blobDetails.LastPageLastEntryPosition, free);

                // Moves the append point past the chunk; the details are stored once the loop
                // ends, and Add writes the zero end marker.
                _blobDetails.LastPageLastEntryPosition += Convert.ToInt16(occupied);

                newPages = true;

                _previousPage = page;
            }
            
            // store the current page details
            if (newPages)
            {
                _blobDetails.Store(stream, transaction);
            }
        }


        /// <summary>
        /// Walks the gap index with WhileFromTop, writing chunks into gaps until the data is done.
        /// Consumed gaps are removed only after the walk, so the index is not changed while it is
        /// being traversed; the leftover of the last gap is then indexed if large enough.
        /// </summary>
        private void WriteUsingOpenEntries(
            Stream stream,
            IITransaction transaction)
        {
            IndexEntry<OpenEntryKey, OpenEntry>? remainderEntry = null;

            _openEntries.WhileFromTop(
                stream,
                e =>
                {
                    // For a first chunk with 100 bytes needed, overhead is 8 (header, size field,
                    // footer), so gaps under 100 (filled with a next pointer), of exactly 108, or
                    // of 112 or more are taken; the extra 4 lets a leftover hold its two negated
                    // size markers, and other sizes are passed over.
                    var neededSize = _dataSize - _writingPosition;

                    if (_writingPosition < _dataSize) // skip once all data has been processed
                    {
                        // if there is an openentry which size exactly fits the amount nededby this entry or 
                        // if there is an openentry which is larger than the amount needed plus the entry header
                        // in that case less data ha to be copied in next while loop
                        if (e.Value.Size < neededSize 
                            || e.Value.Size == neededSize + (_writingPosition == 0 ? ENTRY_SIZE : 0) + (CHUNK_HEADER_SIZE + CHUNK_FOOTER_SIZE)
                            || e.Value.Size >= neededSize + (_writingPosition == 0 ? ENTRY_SIZE : 0) + (CHUNK_HEADER_SIZE + CHUNK_FOOTER_SIZE) + ENTRY_SIZE) 
                        {
                            _usedEntries.Add(e.Key);

                            var page = _pageManager.GetPage<EntryPage>(
                                stream,
                                e.Key.PagePosition);

                            var entryPosition = e.Key.EntryPosition;

                            // Links the chunk written into an earlier gap to this one.
                            if (_previousPage != null)
                            {
                                var entryPointer = new PageEntryPointer();

                                entryPointer.PagePosition = page.Position;

                                entryPointer.EntryPosition = entryPosition;

                                entryPointer.Store(_previousPage, _previousEntryPosition, transaction);
                            }

                            var occupied = WriteChunk(
                                transaction,
                                page,
                                entryPosition,
                                e.Value.Size);

                            // remainder of the entry
                            var remainder = Convert.ToInt16(e.Value.Size - occupied);

                            // A leftover only arises on the last chunk, since a chunk with a next
                            // pointer fills its whole gap.
                            if (remainder > 0)
                            {
                                // Leftovers at or below _minOpenEntrySize are still marked free
                                // below but not indexed; Remove can merge them later.
                                if (remainder > _minOpenEntrySize)
                                {
                                    remainderEntry = new IndexEntry<OpenEntryKey, OpenEntry>
                                                         {
                                                             Key =
                                                                 new OpenEntryKey
                                                                     {
                                                                         PagePosition = page.Position,
                                                                         EntryPosition = Convert.ToInt16(entryPosition + occupied)
                                                                     },
                                                             Value =
                                                                 new OpenEntry
                                                                     {
                                                                         Size = remainder
                                                                     }
                                                         };
                                }

                                // The leftover is marked by its negated size in its first and last
                                // two bytes: a 20-byte leftover after a 108-byte chunk at offset 0
                                // gets -20 at 108 and at 126.
                                remainder *= -1;

                                page.Write(
                                    entryPosition + occupied,
                                    remainder,
                                    transaction);

                                page.Write(
                                    entryPosition + (occupied + (remainder * -1)) - CHUNK_FOOTER_SIZE,
                                    remainder,
                                    transaction);
                            }
                            else if (_writingPosition == _dataSize)
                            {
                                // An exact fit finishes the data, so the walk stops.
                                return false;
                            }

                            _previousPage = page;
                        }
                    }

                    return true;
                });

            // Remove the used open entries from the index 
            _usedEntries.ForEach(e => RemoveFromOpenEntries(stream, transaction, e));

            _usedEntries.Clear();

            // if remainder is not too small add it as new open entry to the index
            if (remainderEntry != null)
            {
                AddToOpenEntries(
                    stream,
                    transaction,
                    remainderEntry.Value.Key,
                    remainderEntry.Value.Value);
            }
        }

        /// <summary>
        /// Removes one gap from the index; a non-zero result from Index.Remove is treated as the
        /// key being absent and raises an exception.
        /// </summary>
        private void RemoveFromOpenEntries(
            Stream stream,
            IITransaction transaction,
            OpenEntryKey pageEntryPointer)
        {
            var result = _openEntries.Remove(stream, transaction, pageEntryPointer);

            if (result != 0)
            {
                throw new Exception("Entry was not found");
            }
        }
        
        /// <summary>
        /// Frees each chunk of the chain starting at pageEntryPointer. Every freed chunk is merged
        /// with a free gap just before or after it on the same page, and the merged region is then
        /// cut off the end of the last page, released as a whole page, or marked and indexed as a
        /// gap.
        /// </summary>
        public void Remove(
            Stream stream,
            IITransaction transaction,
            PageEntryPointer pageEntryPointer)
        {
            WriteLock(transaction);

            // Copied for the same reason as in Get: Retrieve overwrites it while walking.
            var entryPointer = new PageEntryPointer
                                 {
                                     PagePosition = pageEntryPointer.PagePosition,
                                     EntryPosition = pageEntryPointer.EntryPosition
                                 };

            var page = _pageManager.GetPage<EntryPage>(
                stream,
                entryPointer.PagePosition);

            var dataSize = page.ReadInt(entryPointer.EntryPosition + CHUNK_HEADER_SIZE);

            var removedSize = 0;
            
            var entryHeaderSize = ENTRY_SIZE;
            
            while (removedSize < dataSize)
            {
                EntryPage pageNext = null;

                var entryPosition = entryPointer.EntryPosition;
                var header = page.ReadShort(entryPointer.EntryPosition);

                var nextChunkPointerSize = (header & 0x0001) == 0x0001
                                               ? CHUNK_FOOTER_SIZE
                                               : PAGE_ENTRY_POINTER_SIZE;

                // header now holds the chunk's full length in bytes, overhead included.
                header = Convert.ToInt16(header >> 1);

                var chunkSize = header - entryHeaderSize - nextChunkPointerSize - CHUNK_HEADER_SIZE;

                removedSize += chunkSize;

                // The next pointer is read before this chunk's bytes are overwritten by free
                // markers, which can land inside it.
                if (nextChunkPointerSize == PAGE_ENTRY_POINTER_SIZE)
                {
                    entryPointer.Retrieve(
                        page,
                        entryPointer.EntryPosition + chunkSize + CHUNK_HEADER_SIZE + entryHeaderSize);

                    pageNext = _pageManager.GetPage<EntryPage>(
                        stream,
                        entryPointer.PagePosition);
                }

                short? openEntryBefore = null;

                short? openEntryAfter = null;

                // Start and length of the free region after merging, initially just this chunk.
                var allignedEntryPosition = entryPosition;

                var allignedFreeSize = header;

                // check if there is room before the location
                if (entryPosition > 0)
                {
                    if (entryPosition - CHUNK_FOOTER_SIZE < 0)
                    {
                        throw new Exception("Can't go back beyond the page");
                    }

                    // Negative only when a free gap ends here; a used chunk ends in a header copy
                    // or a pointer offset.
                    var openBefore = page.ReadShort(entryPosition - CHUNK_FOOTER_SIZE);

                    if (openBefore < 0)
                    {
                        openBefore *= -1;

                        allignedEntryPosition = Convert.ToInt16(entryPosition - openBefore);
                        allignedFreeSize += openBefore;

                        // Only gaps above _minOpenEntrySize are in the index, so only those need
                        // their entry removed or updated later.
                        if (openBefore > _minOpenEntrySize)
                        {
                            openEntryBefore = Convert.ToInt16(entryPosition - openBefore);
                        }
                    }
                }

                // check if there is room after the location
                if (entryPosition + header < _database.PageSize)
                {
                    // The next short is read as a marker only when more than 4 bytes follow the
                    // chunk; a shorter tail is handled below without reading it.
                    if (_database.PageSize - (entryPosition + header) > 4)
                    {
                        var openAfter = page.ReadShort(entryPosition + header);

                        // Zero is the end-of-used-space marker. On a page that is no longer the
                        // append point the rest of the page is absorbed; on the last page a size
                        // of 0 flags that the end of used space moves back instead.
                        if (openAfter == 0)
                        {
                            if (_blobDetails.LastPagePosition != page.Position)
                            {
                                // page will remain an entrypage, leave it as is, correct the allignedFreeSize
                                allignedFreeSize += Convert.ToInt16(_database.PageSize - (entryPosition + header));
                            }
                            else
                            {
                                // this page will soon no longer be an entry page, reset the allignedFreeSize
                                allignedFreeSize = 0;
                            }
                        }
                        else if (openAfter < 0)
                        {
                            openAfter *= -1;

                            allignedFreeSize += openAfter;

                            if (openAfter > _minOpenEntrySize)
                            {
                                openEntryAfter = Convert.ToInt16(entryPosition + header);
                            }
                        }
                    }
                    else if (_blobDetails.LastPagePosition != page.Position)
                    {
                        // last bytes of the page, can't be replaced by a negative number, indicator of an open entry,
                        // align the allignedsize to over the page. And leave it as is
                        allignedFreeSize += Convert.ToInt16(_database.PageSize - (entryPosition + header));
                    }
                    else
                    {
                        // open space, no need to mark it open, set page to ' next empty'
                        allignedFreeSize = 0;
                    }
                }

                var restInPage = false;

                // the rest of the last page is free, mark the new end of the used space
                if (allignedFreeSize == 0)
                {
                    // A size of 0 means the freed region reaches the end of used space on the last
                    // page, so the end marker moves back to the region's start and no gap is
                    // recorded.
                    if (openEntryBefore != null)
                    {
                        RemoveFromOpenEntries(
                            stream,
                            transaction,
                            new OpenEntryKey
                            {
                                PagePosition = page.Position,
                                EntryPosition = openEntryBefore.Value
                            });

                        // Same position already derived from openBefore; that gap's index entry is
                        // dropped because it now lies beyond the end of used space.
                        allignedEntryPosition = openEntryBefore.Value;
                    }

                    // write the empty cell
                    page.Write(
                        allignedEntryPosition,
                        (Int16)0,
                        transaction);

                    _blobDetails.LastPageLastEntryPosition = allignedEntryPosition;

                    _blobDetails.Store(stream, transaction);
                }
                else if (allignedFreeSize == _database.PageSize)
                {
                    // big open space made possible, delete the open entries of the aligned positions, whatever they are
                    if (openEntryBefore != null)
                    {
                        // The whole page is free: indexed neighbours are dropped, then the page is
                        // released, or, if it is the append point, appended to again from offset
                        // 0.
                        RemoveFromOpenEntries(
                            stream,
                            transaction,
                            new OpenEntryKey
                            {
                                PagePosition = page.Position,
                                EntryPosition = openEntryBefore.Value
                            });
                    }

                    if (openEntryAfter != null)
                    {
                        RemoveFromOpenEntries(
                            stream,
                            transaction,
                            new OpenEntryKey
                            {
                                PagePosition = page.Position,
                                EntryPosition = openEntryAfter.Value
                            });
                    }

                    if (_blobDetails.LastPagePosition != page.Position)
                    {
                        // release the page
                        _pageManager.ReleasePage(
                            stream,
                            transaction,
                            page);
                    }
                    else
                    {
                        _blobDetails.LastPageLastEntryPosition = 0;

                        _blobDetails.Store(stream, transaction);
                    }
                }
                else
                {
                    // Otherwise the merged region is an interior gap: the following gap's entry is
                    // dropped, the preceding one keeps its key and only gets a new size, or a new
                    // entry is added when the region is large enough.
                    if (openEntryAfter != null)
                    {
                        RemoveFromOpenEntries(
                            stream,
                            transaction,
                            new OpenEntryKey
                            {
                                PagePosition = page.Position,
                                EntryPosition = openEntryAfter.Value
                            });
                    }

                    if (openEntryBefore != null)
                    {
                        _openEntries.Update(
                            stream,
                            transaction,
                            new OpenEntryKey
                                {
                                    PagePosition = page.Position,
                                    EntryPosition = allignedEntryPosition
                                },
                            new OpenEntry
                                {
                                    Size = allignedFreeSize
                                });
                    }
                    else if (allignedFreeSize > _minOpenEntrySize)
                    {
                        restInPage = true;
                    }

                    // Freeing a 108-byte chunk at 200 next to a 20-byte gap at 180 gives a
                    // 128-byte region at 180, marked -128 at 180 and at 306.
                    var alignedSize = Convert.ToInt16(allignedFreeSize * -1);

                    page.Write(
                        allignedEntryPosition,
                        alignedSize,
                        transaction);

                    page.Write(
                        allignedEntryPosition + allignedFreeSize - CHUNK_FOOTER_SIZE,
                        alignedSize,
                        transaction);

                    if (restInPage)
                    {
                        AddToOpenEntries(
                            stream,
                            transaction,
                            new OpenEntryKey
                                {
                                    PagePosition = page.Position,
                                    EntryPosition = allignedEntryPosition
                                },
                            new OpenEntry
                                {
                                    Size = allignedFreeSize
                                });
                    }
                }

                // null after the last chunk, when the loop also ends because removedSize has
                // reached dataSize.
                page = pageNext;

                // For next pages there is no entry header length
                entryHeaderSize = 0;
            }
        }

        #region nested types

        /// <summary>
        /// Index key of a gap, stored as an 8-byte page position followed by a 2-byte offset.
        /// </summary>
        private class OpenEntryKey : IIndexKey<OpenEntryKey>, IFixedStorageObject
        {
            public Int32 StorageSize => PAGE_ENTRY_POINTER_SIZE;

            public Int32 MatchValues { get; set; }

            public Int64 PagePosition { get; set; }

            public Int16 EntryPosition { get; set; }

            /// <summary>
            /// Orders by page, then offset; a MatchValues of 1 compares pages only, so every gap on
            /// a page compares equal.
            /// </summary>
            public Int32 CompareTo(OpenEntryKey other)
            {
                var retVal = PagePosition.CompareTo(other.PagePosition);

                if (retVal == 0)
                {
                    if (MatchValues == 0 || MatchValues > 1)
                    {
                        retVal = EntryPosition.CompareTo(other.EntryPosition);
                    }
                }

                return retVal;
            }

            public void Retrieve(
                Page page,
                Int32 position)
            {
                PagePosition = page.ReadLong(position);

                EntryPosition = page.ReadShort(position + 8);
            }

            public void Store(
                Page page,
                Int32 position,
                IITransaction transaction)
            {
                var retVal = new Byte[StorageSize];

                Buffer.BlockCopy(
                    BitConverter.GetBytes(PagePosition),
                    0,
                    retVal,
                    0,
                    8);

                Buffer.BlockCopy(
                    BitConverter.GetBytes(EntryPosition),
                    0,
                    retVal,
                    8,
                    2);

                page.Write(position, retVal, transaction);
            }
        }

        /// <summary>
        /// Gap size as the index value, stored in 2 bytes.
        /// </summary>
        private class OpenEntry : IFixedStorageObject
        {
            public Int32 StorageSize => 2;

            public Int16 Size { get; set; }

            public void Retrieve(
                Page page,
                Int32 position)
            {
                Size = page.ReadShort(position);
            }

            public void Store(
                Page page,
                Int32 position,
                IITransaction transaction)
            {
                page.Write(
                    position,
                    Size,
                    transaction);
            }
        }

        /// <summary>
        /// Page subtype adding no members; used as the type argument when the page manager reads or
        /// allocates blob pages.
        /// </summary>
        private class EntryPage : Page
        {
        }

        #endregion
    }

    /// <summary>
    /// A page position and offset paired with a fixed-size stored object.
    /// </summary>
    internal class EntryInfo<TEntry> : PageEntryPointer where TEntry : IFixedStorageObject
    {
        internal EntryInfo(Int64 pagePosition, Int16 entryPosition, TEntry entry)
        {
            this.PagePosition = pagePosition;
            this.EntryPosition = entryPosition;
            Entry = entry;
        }

        public TEntry Entry { get; private set; }
    }
}
