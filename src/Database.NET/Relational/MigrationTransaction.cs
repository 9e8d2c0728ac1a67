/*
 * Transaction whose public Commit does nothing, so only the internal MigrationCommit runs the base
 * commit.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using System.IO;

namespace Database.NET.Relational
{
    public class MigrationTransaction : Transaction
    {
        internal MigrationTransaction(Stream stream, ITransactionLog transactionLog) : base(stream, transactionLog)
        {
        }
        public override void Commit()
        {

        }
        internal void MigrationCommit()
        {
            base.Commit();
        }
    }
}
