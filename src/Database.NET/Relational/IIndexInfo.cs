/*
 * Contracts for indexes over table rows and the relational database that owns them. IIndexInfo
 * gives an index's type and columns, and its generic form adds the typed Index mapping keys of T
 * to TableKey. IIndexManager declares one lookup per comparison kind, each taking the index, the
 * stream and an IndexLookup with an optional result limit. ITableIndexManager fixes the result
 * type to TableKey and adds index creation, row insert and remove, and drop, each given a
 * transaction. IRelationalDatabase adds tables, indexes, transactions and migration tracking on
 * top of IIDatabase.
 */
using Database.NET.Engine.Core;
using Database.NET.Engine.Core.Transactions;
using Database.NET.Engine.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using Database.NET.Helpers;

namespace Database.NET.Relational
{
    internal interface IIndexInfo
    {
        IndexType Type { get; }
        IList<IColumnInfo> Columns { get; }
    }

    /// <summary>
    /// The new() constraint on T lets index code create empty keys.
    /// </summary>
    internal interface IIndexInfo<T> : IIndexInfo where T : IIndexKey<T>, new()
    {
        Index<T, TableKey> Index { get; set; }
    }

    internal interface IIndexManager<TValue>
    {
        IEnumerable<TValue> GetEquals(IIndexInfo indexInfo, System.IO.Stream stream, IndexLookup indexLookup, int? resultLimit);
        IEnumerable<TValue> LessThan(IIndexInfo indexInfo, System.IO.Stream stream, IndexLookup indexLookup, int? resultLimit);
        IEnumerable<TValue> LessThanOrEqual(IIndexInfo indexInfo, System.IO.Stream stream, IndexLookup indexLookup, int? resultLimit);
        IEnumerable<TValue> GreaterThan(IIndexInfo indexInfo, System.IO.Stream stream, IndexLookup indexLookup, int? resultLimit);
        IEnumerable<TValue> GreaterThanOrEqual(IIndexInfo indexInfo, System.IO.Stream stream, IndexLookup indexLookup, int? resultLimit);
        IEnumerable<TValue> BetweenInclusive(IIndexInfo indexInfo, System.IO.Stream stream, IndexLookup indexLookup, int? resultLimit);
        IEnumerable<TValue> BetweenExclusive(IIndexInfo indexInfo, System.IO.Stream stream, IndexLookup indexLookup, int? resultLimit);
        IEnumerable<TValue> GreaterThanAndIncluding(IIndexInfo indexInfo, System.IO.Stream stream, IndexLookup indexLookup, int? resultLimit);
        IEnumerable<TValue> GreaterThanNotIncluding(IIndexInfo indexInfo, System.IO.Stream stream, IndexLookup indexLookup, int? resultLimit);
        IEnumerable<TValue> InValues(IIndexInfo indexInfo, System.IO.Stream stream, IndexLookup indexLookup, int? resultLimit);
    }

    internal interface ITableIndexManager : IIndexManager<TableKey>
    {
        IndexInfo CreateIndexInfo();
        /// <summary>
        /// The init callback receives the created IIndex.
        /// </summary>
        void CreateAndAssignIndex(IRelationalDatabase database, TableInfo tableInfo, IndexInfo indexInfo, Action<IIndex> init);
        /// <summary>
        /// Insert and Remove take the whole Row rather than a key.
        /// </summary>
        void Insert(IndexInfo indexInfo, Stream stream, IITransaction transaction, Row row);
        void Remove(IndexInfo indexInfo, Stream stream, IITransaction transaction, Row row);
        void Drop(IndexInfo indexInfo, Stream stream, IITransaction transaction);
    }

    /// <summary>
    /// Also IDisposable, so callers release it through Dispose or a using block.
    /// </summary>
    internal interface IRelationalDatabase : IIDatabase, IDisposable
    {
        /// <summary>
        /// Looks up a table by its name.
        /// </summary>
        Table this[string name] { get; }
        bool Disposed { get; }
        TableBuilder CreateTable(string name);
        Transaction CreateTransaction();
        void DropIndex(string tableName, IndexInfo indexInfo, Transaction transaction);
        void DropTable(string name);
        void DropTable(string name, Transaction transaction);
        IEnumerable<TableInfo> GetTableSchemas();
        void RenameTable(string oldName, string newName, Transaction transaction);
        bool IsNew { get; }
        /// <summary>
        /// CurrentMigration pairs with UpdateCurrentMigration, which changes it within a
        /// transaction.
        /// </summary>
        int CurrentMigration { get; }
        void AddTable(TableInfo tableInfo);
        MigrationTransaction CreateMigrationTransaction();
        TableBuilder CreateTable(string name, bool temporary);
        string CreateIndex(TableInfo tableInfo, string name, IndexType type, IndexColumnInfo[] columns, Transaction transaction);
        void UpdateCurrentMigration(int migration, Transaction transaction);
    }

    /// <summary>
    /// Gives a row's values by ordinal, counted by ValueCount, after SetTableInfo supplies the
    /// table layout.
    /// </summary>
    internal interface ITableValues
    {
        void SetTableInfo(TableInfo tableInfo);
        int ValueCount { get; }
        object GetValue(int ordinal);
    }
}
