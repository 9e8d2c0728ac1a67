/*
 * Holds the per-column values of one index entry and how many bytes they take, leaving the page
 * encoding to subclasses through Retrieve and Store. A key is built in one of three ways. It can
 * come from a row, taking every indexed column's original value. It can come from a list of search
 * values, where only the leading columns are set. Or it starts empty through the parameterless
 * constructor, followed by Init before Retrieve fills it.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Engine.Structures;
using System;
using System.Collections.Generic;

namespace Database.NET.Relational
{
    internal abstract class IndexKeyBase
    {
        public IndexKeyBase()
        {
        }
        /// <summary>
        /// Copies only the first matchedColumns values, so values needs at least that many entries,
        /// and the remaining slots stay null. For a three-column index searched with two values,
        /// Values has length 3, its last slot is null, and MatchValues is 2. StorageSize stays at
        /// zero here.
        /// </summary>
        protected IndexKeyBase(IndexColumnInfo[] indexColumnInfos, IList<object> values, int matchedColumns)
        {
            IndexColumnInfos = indexColumnInfos;
            Values = new object[indexColumnInfos.Length];
            for (int c = 0; c < matchedColumns; c++)
            {
                if (values[c] == null)
                {
                    throw new Exception("Index value " + indexColumnInfos[c].Name + " cannot be null");
                }
                Values[c] = values[c];
            }
            MatchValues = matchedColumns;
        }

        protected IndexKeyBase(IndexColumnInfo[] indexColumnInfos, Row row)
        {
            IndexColumnInfos = indexColumnInfos;
            Values = new object[indexColumnInfos.Length];
            for (int column = 0; column < indexColumnInfos.Length; column++)
            {
                Values[column] = row.GetOriginalValue(indexColumnInfos[column].Oridinal);
                if (Values[column] == null)
                {
                    throw new Exception("Index value " + indexColumnInfos[column].Name + " cannot be null");
                }
                this.StorageSize += indexColumnInfos[column].Field.StorageSize;
            }
        }

        /// <summary>
        /// -1 marks a key built from a row or through Init, where no partial match count applies.
        /// </summary>
        public int MatchValues { get; set; } = -1;

        protected IndexColumnInfo[] IndexColumnInfos { get; private set; }
        protected object[] Values { get; private set; }

        public int StorageSize { get; protected set; }

        public virtual void Init(IndexColumnInfo[] indexColumnInfos)
        {

            IndexColumnInfos = indexColumnInfos;
            for (int indexColumn = 0; indexColumn < indexColumnInfos.Length; indexColumn++)
            {
                StorageSize += indexColumnInfos[indexColumn].Field.StorageSize;
            }
            Values = new object[indexColumnInfos.Length];
        }

        public abstract void Retrieve(Page page, int position);

        public abstract void Store(Page page, int position, IITransaction transaction);
    }
}
