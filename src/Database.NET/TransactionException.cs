/*
 * Exception for transaction misuse; only this assembly can construct it.
 */
using System;

namespace Database.NET
{
    public class TransactionException : Exception
    {
        internal TransactionException(string message) : base(message)
        {
        }
    }
}
