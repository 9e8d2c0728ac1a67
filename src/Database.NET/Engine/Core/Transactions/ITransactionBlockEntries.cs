/*
 * Stores the block entries that mark where the transaction log's active write starts;
 * TransactionLog reads the current entry at start-up and updates or advances it after each write
 * and commit.
 */
using System.IO;

namespace Database.NET.Engine.Core.Transactions
{
    internal interface ITransactionBlockEntries
    {
        void Initialize(Stream stream, IPageManager pageManager);
        TransactionBlockEntry GetCurrentEntry();
        void IncrementActiveEntry(Stream stream, TransactionBlockEntry transactionBlockEntry);
        void UpdateActiveEntry(Stream stream, TransactionBlockEntry transactionBlockEntry);
    }
}
