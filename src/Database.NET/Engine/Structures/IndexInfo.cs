/*
 * Plain description of an index: its type and its columns in order, each with a sort direction.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using System;
using System.Collections.Generic;
using Database.NET.Helpers;
using Database.NET.Relational;

namespace Database.NET.Engine.Structures
{
    internal class IndexInfo
    {
        public IndexType Type { get; set; }

        public IList<IndexColumnInfo> Columns { get; set; }
    }

    internal class IndexColumnInfo
    {
        public string Name { get; set; }
        public Sorting Sorting { get; set; }
    }

}

namespace Database.NET.Relational
{
    /// <summary>
    /// Backed by byte so a value fits in one byte; no member has the value 0.
    /// </summary>
    internal enum IndexType : byte
    {
        Unique = 1,
        NonClustered = 2,
        ClusteredIndex = 3
    }

    public enum Sorting : byte
    {
        Ascending = 1,
        Descending = 2
    }
}
