/*
 * A queue of page positions kept in the stream and changed through a transaction: Enqueue adds a
 * position and Dequeue returns one.
 */
using Database.NET.Engine.Core.Transactions;
using Database.NET.Helpers;

namespace Database.NET.Engine.Core
{
    internal interface IQueue
    {
        void Enqueue(System.IO.Stream stream, IITransaction transaction, long pagePosition);

        long Dequeue(System.IO.Stream stream, IITransaction transaction);
    }
}
