/*
 * Engine-side extension of ITransaction that records byte changes at a position, tracks changed
 * pages, and locks resources for the transaction.
 */
using Database.NET.Structures;

namespace Database.NET.Engine.Core.Transactions
{
    internal interface IITransaction : ITransaction
    {
        void AddChange(long position, byte[] data);
        void RegisterChangedPage(IIPage page);
        void UnregisterPage(IIPage page);
        void LockResource(ILockableResource lockableResource);
    }
}
