/*
 * A navigation collection that holds newly added proxies in NewItems until ClearNewItems, and
 * reports its element type.
 */
using System;
using System.Collections.Generic;

namespace Database.NET.Relational
{
    internal interface IINavigationCollection
    {
        IList<IIProxy> NewItems { get; }
        void ClearNewItems();
        Type CollectionType { get; }
        void UpdateNavigationCollectionFilters();
    }
}
