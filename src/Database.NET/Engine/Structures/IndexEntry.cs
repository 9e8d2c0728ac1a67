/*
 * Index contracts: IIndex creates or opens an index in a stream, IIndexKey keys are comparable and
 * stored in a fixed size, and IndexEntry pairs one such key with a fixed-size value.
 */
using System;

namespace Database.NET.Engine.Structures
{
    internal interface IIndex
    {
        void Create(System.IO.Stream stream, Core.IPageManager pageManager, Core.Transactions.IITransaction transaction, IndexDetails indexDetails);
        void Initialize(System.IO.Stream stream, Core.IPageManager pageManager, IndexDetails indexDetails);
    }

    internal interface IIndexKey<in T> : IComparable<T>, IFixedStorageObject
    {
        int MatchValues { get; set; }
    }

    /// <summary>
    /// Both generic arguments need a parameterless constructor, so index code can create empty keys
    /// and values before filling them from a page.
    /// </summary>
    internal struct IndexEntry<TKey, TValue> where TKey : IIndexKey<TKey>, new()
                                       where TValue : IFixedStorageObject, new()
    {
        public TKey Key;
        public TValue Value;
    }
}
