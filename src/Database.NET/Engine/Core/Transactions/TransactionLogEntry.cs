/*
 * One logged change: the page it belongs to, the offset to change and the new bytes.
 * TransactionLog treats a PagePosition of -2 as a direct stream write at ChangePosition.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Structures;

namespace Database.NET.Engine.Core.Transactions
{
    internal struct TransactionLogEntry
    {
        public TransactionLogEntry(long pagePosition, long changePosition, byte[] data)
        {
            PagePosition = pagePosition;
            ChangePosition = changePosition;
            Data = data;

        }

        public long PagePosition { get; private set; }
        public long ChangePosition { get; private set; }
        public byte[] Data { get; set; }  
    }
}
