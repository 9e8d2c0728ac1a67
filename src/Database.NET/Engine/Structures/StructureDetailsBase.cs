/*
 * Base for fixed-size records that serialize through GetBytes and ReadBytes. A record lives either
 * inside a page, at the entry offset given by a PageEntryPointer, or at a raw stream offset passed
 * to the constructor. Store and Retrieve choose the route by whether a page pointer is set. Page
 * access goes through the page manager's cached page. Raw access writes through the transaction
 * when one is given, otherwise straight to the stream, and restores the stream position afterward.
 */
using System;
using System.IO;
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;

namespace Database.NET.Engine.Structures
{
    abstract class StructureDetailsBase
    {
        protected IPageManager PageManager { get; private set; }
        protected PageEntryPointer PageEntryPointer { get; private set; }
        private long _streamPosition = -1;

        protected StructureDetailsBase()
        {
        }

        public StructureDetailsBase(long streamPosition)
        {
            _streamPosition = streamPosition;
        }

        public StructureDetailsBase(IPageManager pageManager, PageEntryPointer pageEntryPointer)
        {
            SetPagePointer(pageManager, pageEntryPointer);
        }

        public void SetPagePointer(IPageManager pageManager, PageEntryPointer pageEntryPointer)
        {
            PageManager = pageManager;
            PageEntryPointer = pageEntryPointer;
        }

        /// <summary>
        /// Resolves the page from PageEntryPointer.PagePosition; being virtual, subclasses can
        /// change how the page is fetched.
        /// </summary>
        protected virtual Page GetPage(Stream stream, long position)
        {
            return PageManager.GetPage(stream, PageEntryPointer.PagePosition);
        }

        public void Store(Stream stream, IITransaction transaction)
        {
            if (PageEntryPointer != null)
            {
                Page page = GetPage(stream, PageEntryPointer.PagePosition);
                page.Write(PageEntryPointer.EntryPosition, GetBytes(transaction), transaction);
            }
            else
            {
                if (transaction != null)
                {
                    // Convert.ToInt32 throws OverflowException for an offset beyond the int range.
                    transaction.AddChange(Convert.ToInt32(_streamPosition), GetBytes(transaction));
                }
                else
                {
                    long tmpPos = stream.Position;
                    stream.Position = _streamPosition;
                    stream.Write(GetBytes(null));
                    stream.Position = tmpPos;
                }
            }
        }

        public abstract byte[] GetBytes(IITransaction transaction);

        public void Retrieve(Stream stream)
        {
            if (PageEntryPointer != null)
            {
                Page page = GetPage(stream, PageEntryPointer.PagePosition);
                ReadBytes(page.Read(PageEntryPointer.EntryPosition, StorageSize));
            }
            else
            {
                long tmpPos = stream.Position;
                byte[] bytes = new byte[StorageSize];
                stream.Position = _streamPosition;
                // With throwOnEndOfStream off, a record lying past the end of the stream decodes
                // from the zero bytes left in the fresh buffer.
                stream.ReadAtLeast(bytes, StorageSize, throwOnEndOfStream: false);
                stream.Position = tmpPos;
                ReadBytes(bytes);
            }
        }

        public abstract void ReadBytes(byte[] data);
        
        public abstract int StorageSize { get; }
    }
}
