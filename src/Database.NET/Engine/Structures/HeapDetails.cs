using System;
using Database.NET.Engine.Core;

namespace Database.NET.Engine.Structures
{
    /// <summary>
    /// A container that holds initialization details of a heap structure for a given database.  This file is a logical part of <see cref="Database"/> and should not be instantiated individually.
    /// </summary>
    internal class HeapDetails : StructureDetailsBase
    {
        public HeapDetails(long streamPosition) : base(streamPosition)
        {

        }

        public HeapDetails(IPageManager pageManager,PageEntryPointer pageEntryPointer) : base(pageManager,pageEntryPointer)
        {

        }

        /// <summary>
        /// Gets the constant storage size (in bytes) of the <see cref="HeapDetails"/> structure.
        /// </summary>
        public override int StorageSize => 20; // 4 + 8 + 8

        /// <summary>
        /// Gets or sets the position (in bytes) that the first heap entry page starts at.
        /// </summary>
        public long InitialPagePosition { get; set; } = -1;
        /// <summary>
        /// Gets or sets the position (in bytes) that the last heap entry page starts at.
        /// </summary>
        public long LastPagePosition { get; set; } = -1;

        /// <summary>
        /// Gets or sets a signed 32-bit integer containing the total count of entries in all the pages of the associated table heap.
        /// </summary>
        public int Count { get; set; } = 0; // count of all rows across all pages

        public override byte[] GetBytes(Engine.Core.Transactions.IITransaction transaction)
        {
            // The offsets below and in ReadBytes must change together with StorageSize.
            var bytes = new byte[StorageSize];
            // Layout is Count at bytes 0-3, InitialPagePosition at 4-11 and LastPagePosition at
            // 12-19, filling all 20 bytes of StorageSize. BitConverter writes in the host's byte
            // order.
            Buffer.BlockCopy(BitConverter.GetBytes(Count),0,bytes,0,4);
            Buffer.BlockCopy(BitConverter.GetBytes(InitialPagePosition),0,bytes,4,8);
            Buffer.BlockCopy(BitConverter.GetBytes(LastPagePosition),0,bytes,12,8);
            return bytes;
        }

        public override void ReadBytes(byte[] data)
        {
            // Offsets must mirror GetBytes. Data shorter than 20 bytes makes BitConverter throw,
            // and any trailing bytes are ignored.
            Count = BitConverter.ToInt32(data,0);
            InitialPagePosition = BitConverter.ToInt64(data,4);
            LastPagePosition = BitConverter.ToInt64(data,12);
        }
    }
}
