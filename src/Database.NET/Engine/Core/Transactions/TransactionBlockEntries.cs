using System.IO;

namespace Database.NET.Engine.Core.Transactions
{
    class TransactionBlockEntries : ITransactionBlockEntries
    {
        // The maximum number of transactions in a block
        private int _maximumEntries;

        // The currently active transaction
        private TransactionBlockEntry _currentTransactionBlockEntry;

        // The current position in the block
        private int _index;

        // The starting position of the transaction block in the IO medium
        private long _pagePosition;

        private IIDatabase _database;


        public TransactionBlockEntries(IIDatabase database)
        {
            _database = database;

            _maximumEntries = _database.PageSize / TransactionBlockEntry.Size;
        }

        public void Initialize(Stream stream, IPageManager pageManager)
        {
            _index = 0;

            if (stream.Position == stream.Length)
            {
                _pagePosition = pageManager.AllocatePage(stream, null, true).Position;
            }
            else
            {
                bool found = false;
                _pagePosition = stream.Position;

                _currentTransactionBlockEntry = new TransactionBlockEntry();
                for (int i = 0; i < _maximumEntries; i++)
                {
                    // Get the position of the transaction block in page
                    // Each fixed size
                    _currentTransactionBlockEntry.Retrieve(stream, (i * TransactionBlockEntry.Size + _pagePosition));
                    if (_currentTransactionBlockEntry.Active)
                    {
                        _index = i;
                        found = true;
                        break;
                    }
                }

                // set the stream to the end of the page
                stream.Position = _pagePosition + _database.PageSize;

                if (!found)
                {
                    _index = 0;
                    _currentTransactionBlockEntry = null;
                }
            }
        }

        public void IncrementActiveEntry(Stream stream, TransactionBlockEntry transactionBlockEntry)
        {
            if (_currentTransactionBlockEntry != null)
            {
                // Deactivate the current entry
                _currentTransactionBlockEntry.Active = false;
                _currentTransactionBlockEntry.Ready = false;
                _currentTransactionBlockEntry.Store(stream, (_index * TransactionBlockEntry.Size + _pagePosition));

                // Increment it to the next position
                _index = (_index < _maximumEntries - 1) ? _index + 1 : 0;
            }
            else
            {
                _index = 0;
            }

            // Set the new transaction
            _currentTransactionBlockEntry = transactionBlockEntry;
            _currentTransactionBlockEntry.Active = true;
            _currentTransactionBlockEntry.Store(stream, (_index * TransactionBlockEntry.Size + _pagePosition));
        }

        public void UpdateActiveEntry(Stream stream, TransactionBlockEntry transactionBlockEntry)
        {
            _currentTransactionBlockEntry = transactionBlockEntry;
            _currentTransactionBlockEntry.Store(stream, (_index * TransactionBlockEntry.Size + _pagePosition));
        }

        public TransactionBlockEntry GetCurrentEntry()
        {
            return _currentTransactionBlockEntry;
        }
    }
}
