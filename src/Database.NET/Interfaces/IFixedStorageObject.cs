/*
 * Objects stored in a fixed number of bytes, StorageSize, written into and read from a page at a
 * byte position.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;

namespace Database.NET
{
    internal interface IFixedStorageObject
    {
        void Store(Page page, int position, IITransaction transaction);
        void Retrieve(Page page, int position);
        int StorageSize { get; }
    }
}
