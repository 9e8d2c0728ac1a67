/*
 * Internal view of a set of tracked objects backed by a Table: it caches objects by int key in
 * ObjectCache, turns new proxies and changes into UpdatingObject lists within a Transaction,
 * copies itself into another DbContext, filters with OperationInfo arrays and an optional result
 * limit, and can be locked.
 */
using Database.NET.Helpers;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Database.NET.Relational
{
    /// <summary>
    /// Covariant in T, so a set of a derived class can be used as a set of its base class.
    /// </summary>
    internal interface IIDbSet<out T> : IEnumerable<T> where T : class
    {
        Table Table { get; }
        ColumnInfo[] KeyColumns { get; }
        ConcurrentDictionary<int, object> ObjectCache { get; }

        void CacheNewProxies();
        List<UpdatingObject> SaveNewProxies(Transaction transaction);
        List<UpdatingObject> ProcessChanges(Transaction transaction);
        void UpdateNavigationObjects(List<UpdatingObject> updatingObjects, Transaction transaction);
        void UpdateProcessedObjects(List<UpdatingObject> updatingObjects);
        void ScanObject(IIProxy obj);
        IIDbSet<T> CopyDataSet(DbContext dbContext);
        IEnumerable<T> Where(OperationInfo[] filters, int? resultLimit = null);
        System.Reflection.PropertyInfo[] Properties { get; }

        void Lock();
        void Unlock();
    }
}
