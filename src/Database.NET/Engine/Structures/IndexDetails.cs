/*
 * Holds an index's entry count and the position of its first page, and converts them to and from a
 * 12-byte record for StructureDetailsBase through GetBytes and ReadBytes.
 */
using System;
using System.Text;
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;

namespace Database.NET.Engine.Structures
{
    class IndexDetails : StructureDetailsBase
    {
        protected IndexDetails() : base()
        {
        }

        public IndexDetails(long streamPosition) : base(streamPosition)
        {
        }
        
        public IndexDetails(IPageManager pageManager, PageEntryPointer pageEntryPointer) : base(pageManager, pageEntryPointer)
        {
        }

        public int Count { get; set; }
        public long InitialPagePosition { get; set; }

        /// <summary>
        /// 4 bytes for the int Count plus 8 for the long InitialPagePosition.
        /// </summary>
        public override int StorageSize => 12;

        /// <summary>
        /// Places Count at bytes 0–3 and InitialPagePosition at bytes 4–11, which matches what
        /// ReadBytes decodes.
        /// </summary>
        public override byte[] GetBytes(IITransaction transaction)
        {
            byte[] data = new byte[StorageSize];
            Buffer.BlockCopy(BitConverter.GetBytes(Count), 0, data, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(InitialPagePosition), 0, data, 4, 8);
            return data;
        }

        public override void ReadBytes(byte[] data)
        {
            Count = BitConverter.ToInt32(data, 0);
            InitialPagePosition = BitConverter.ToInt64(data, 4);
        }
    }
}
