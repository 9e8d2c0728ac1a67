/*
 * Holds the metadata for an index and its columns. Each column pairs a name and sort order with an
 * internal field, ordinal and detail id, and exposes them through IColumnInfo. IndexInfo carries
 * the index name, type, detail id and column array. Its Created property reports whether an index
 * structure exists: false in the base class, and true in the generic subclass once its Index has
 * been assigned.
 */
using Database.NET.Relational.ColumnFields;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Database.NET.Relational
{
    public class IndexColumnInfo : IColumnInfo
    {
        public IndexColumnInfo(string columnName, Sorting sort)
        {
            Name = columnName;
            Sort = sort;
        }
        public string Name { get; internal set; }
        public Sorting Sort { get; internal set; }
        internal IIField Field { get; set; }
        internal int Oridinal { get; set; }
        internal uint ColumnDetailId { get; set; }
        IIField IColumnInfo.Field
        {
            get
            {
                return Field;
            }
        }
        internal TableIndexColumnDetail TableIndexColumnDetail { get; set; }
    }
    public class IndexInfo : IIndexInfo
    {
        internal IndexInfo()
        {

        }
        public string Name { get; internal set; }


        internal IndexType Type { get; set; }
        public uint TableIndexDetailId { get; internal set; }
        public IndexColumnInfo[] Columns { get; internal set; }


        /// <summary>
        /// Virtual so the generic subclass can report creation from its Index structure.
        /// </summary>
        internal virtual bool Created
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The array is returned as a list of interface items through array covariance, so the list
        /// has a fixed size.
        /// </summary>
        IList<IColumnInfo> IIndexInfo.Columns { get { return Columns; } }
        IndexType IIndexInfo.Type
        {
            get
            {
                return Type;
            }
        }
    }
    internal class IndexInfo<T> : IndexInfo, IIndexInfo<T> where T : Engine.Structures.IIndexKey<T>, new()
    {
        Engine.Structures.Index<T, TableKey> IIndexInfo<T>.Index { get; set; }

        internal override bool Created
        {
            get
            {
                // Index is an explicit interface member, so it is reached through the cast.
                return ((IIndexInfo<T>)this).Index != null;
            }
        }

    }
}
