/*
 * Keeps an in-memory set of entity proxies over one relational table and turns changes to them
 * into table inserts, updates and removes. Rows read from the table become proxies through
 * CreateProxy(row) and are cached under a hash of the row key. Proxies from CreateProxy() carry a
 * counter number instead and enter the cache only through Add or ScanObject. Each proxy's
 * TrackingFields hold its values as last loaded or saved, in the same name-sorted order as the
 * mapped properties, and ItemHasChanged compares against them. SaveNewProxies and ProcessChanges
 * write the table and return object–row pairs, which UpdateNavigationObjects uses to fill foreign
 * keys and UpdateProcessedObjects uses to reset tracking values and re-key new objects.
 */
using Database.NET.Helpers;
using Database.NET.Relational.Attributes;
using Database.NET.Relational.ColumnFields;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace Database.NET.Relational;

/// <summary>
/// One reader-writer lock guards each set. The explicit Lock and Unlock let a caller hold the write
/// lock across several calls.
/// </summary>
public class DbSet<T> : IIDbSet<T>, IEnumerable<T> where T : class, new()
{
    /// <summary>
    /// Static, so there is one counter for each closed type T, shared by every DbSet&lt;T&gt; and
    /// its copies. Interlocked.Increment hands out 2, 3, and so on, and the first number a proxy
    /// gets is 2.
    /// </summary>
    private static int _dbHash = 1;
    /// <summary>
    /// Created with the default no-recursion policy. For that reason the internal Where overloads
    /// check whether a lock is already held before they enter one.
    /// </summary>
    private ReaderWriterLockSlim _readWriterLockSlim = new ReaderWriterLockSlim();
    private Table _table;
    private ColumnInfo[] _allColumns;
    /// <summary>
    /// Kept in table order because they are taken before _allColumns is re-sorted.
    /// </summary>
    private ColumnInfo[] _keyColumns;
    private ColumnInfo[] _valueColumns;
    /// <summary>
    /// Key is a proxy's DbHash. For a loaded or saved object this starts at its row key hash, moved
    /// up past hashes already taken. For an unsaved object it is the counter number.
    /// </summary>
    private ConcurrentDictionary<int, object> _objectCache;
    private DbContext? _dbContext;
    /// <summary>
    /// The order of _properties and _getters matches TrackingFields: slot i in one is slot i in the
    /// others.
    /// </summary>
    private PropertyInfo[] _properties;
    private MemberGetter<object, object>[] _getters;
    /// <summary>
    /// Private backing fields of NavigationCollection properties, read by ScanObject and
    /// UpdateNavigationCollections.
    /// </summary>
    private List<FieldInfo> _navigationCollectionFieldInfos = null!;
    /// <summary>
    /// Backing fields of single related-object properties. _navigationObjectMappings holds the same
    /// properties with their relationship attributes.
    /// </summary>
    private List<FieldInfo> _fieldInfos = null!;
    private List<NavigationMapping> _navigationObjectMappings = null!;

    internal DbSet(Table table, DbContext dbContext)
    {
        _table = table;
        _allColumns = table.TableInfo.Columns.ToArray();
        _keyColumns = _allColumns.Where(c => c.PrimaryKey).ToArray();
        _valueColumns = _allColumns.Where(c => !c.PrimaryKey).ToArray();

        // The sort runs after the key/value split so that those two arrays keep table order. Only
        // _allColumns follows name order, to line up with the sorted properties.
        _allColumns = _allColumns.OrderBy(c => c.Name).ToArray();

        _objectCache = new ConcurrentDictionary<int, object>();
        _dbContext = dbContext;

        // One slot fewer than the table has columns. CreateRowFromNewObject pairs property i with
        // sorted column i+1, so the first column in name order gets no property.
        _properties = new PropertyInfo[table.TableInfo.Columns.Count() - 1];
        _getters = new MemberGetter<object, object>[table.TableInfo.Columns.Count() - 1];

        int propertyIndex = 0;
        // A throwaway proxy supplies the generated type whose properties and backing fields are
        // scanned. Creating it also uses up one number from the shared counter.
        var proxyType = CreateProxy().GetType();
        _navigationCollectionFieldInfos = new List<FieldInfo>();
        _fieldInfos = new List<FieldInfo>();
        _navigationObjectMappings = new List<NavigationMapping>();

        // Sorted by name so that the i-th matching property lines up with _allColumns[i+1] and
        // with tracking slot i.
        var sortedProperties = proxyType.GetProperties().OrderBy(p => p.Name);
        
        foreach (var property in sortedProperties)
        {
            // Properties whose name matches a column become mapped slots. Otherwise a virtual
            // NavigationCollection<> with its attribute, or a virtual non-enumerable class with a
            // RelationshipAttribute, is recorded as a navigation. Anything else is ignored.
            if (table.TableInfo.Columns.Any(c => c.Name == property.Name))
            {
                _properties[propertyIndex] = property;
                _getters[propertyIndex] = property.DelegateForGet();
                ++propertyIndex;
            }
            else if (property.CanRead && property.GetGetMethod()!.IsVirtual 
                && property.PropertyType.IsGenericType
                && property.PropertyType.GetGenericTypeDefinition() == typeof(NavigationCollection<>)
                && property.GetCustomAttribute<NavigationCollectionAttribute>() is not null)
            {
                // The backing field is found by the name "_" plus the property name on the proxy
                // type. Where no such field exists, null is added to the list.
                var fieldInfo = proxyType.GetField($"_{property.Name}", BindingFlags.NonPublic | BindingFlags.Instance);
                _navigationCollectionFieldInfos.Add(fieldInfo);
            }
            else if (property.CanRead && property.GetGetMethod()!.IsVirtual 
                && property.PropertyType.IsClass
                && !typeof(IEnumerable).IsAssignableFrom(property.PropertyType)
                && property.GetCustomAttribute<RelationshipAttribute>() != null)
                {
                    var fieldInfo = proxyType.GetField($"_{property.Name}", BindingFlags.NonPublic | BindingFlags.Instance);
                    _fieldInfos.Add(fieldInfo);
                    _navigationObjectMappings.Add(new NavigationMapping { 
                        PropertyInfo = property,
                        RelationshipAttributes = property.GetCustomAttributes<RelationshipAttribute>().ToArray() });
                }
        }
    }

    /// <summary>
    /// Used only by CopyDataSet through Activator with nonPublic set; the field initializer still
    /// gives the copy its own lock.
    /// </summary>
    private DbSet()
    {

    }

    void IIDbSet<T>.Lock()
    {
        _readWriterLockSlim.EnterWriteLock();
    }

    void IIDbSet<T>.Unlock()
    {
        _readWriterLockSlim.ExitWriteLock();
    }

    /// <summary>
    /// The copy shares the column and reflection metadata with this set but gets its own context,
    /// its own empty object cache and its own lock. Proxies cached here are therefore not visible
    /// through the copy.
    /// </summary>
    IIDbSet<T> IIDbSet<T>.CopyDataSet(DbContext dbContext)
    {
        _readWriterLockSlim.EnterReadLock();
        try
        {
            var newObj = (DbSet<T>) Activator.CreateInstance(typeof(DbSet<T>), true)!;

            newObj._dbContext = dbContext;
            newObj._table = _table;
            newObj._allColumns = _allColumns;
            newObj._keyColumns = _keyColumns;
            newObj._valueColumns = _valueColumns;
            newObj._objectCache = new ConcurrentDictionary<int, object>();
            newObj._properties = _properties;
            newObj._getters = _getters;
            newObj._navigationCollectionFieldInfos = _navigationCollectionFieldInfos;
            newObj._fieldInfos = _fieldInfos;
            newObj._navigationObjectMappings = _navigationObjectMappings;

            return newObj;
        }
        finally
        {
            _readWriterLockSlim.ExitReadLock();
        }
    }

    ConcurrentDictionary<int, object> IIDbSet<T>.ObjectCache => _objectCache;
    Table IIDbSet<T>.Table => _table;
    ColumnInfo[] IIDbSet<T>.KeyColumns => _keyColumns;
    PropertyInfo[] IIDbSet<T>.Properties => _properties;

    /// <summary>
    /// The list is built in full under the read lock, so the enumerator is a snapshot. Enumerating
    /// again re-reads the table. Each row goes through CreateProxy(row), so a row already cached
    /// comes back as the same object, with any unsaved edits.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
        _readWriterLockSlim.EnterReadLock();
        try
        {
            List<T> response = new List<T>();

            foreach (var row in _table)
            {
                var obj = CreateProxy(row);
                if (((IIProxy)obj).IsDeleted)
                    continue;
                response.Add(obj);
            }

            // Unsaved objects come after all table rows. Deleted unsaved objects were already
            // taken out of the cache by Remove.
            foreach (var obj in _objectCache.Values.Cast<T>())
            {
                if (((IIProxy)obj).IsNew)
                    response.Add(obj);
            }

            return response.GetEnumerator();
        }
        finally
        {
            _readWriterLockSlim.ExitReadLock();
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Adding an object whose DbHash is already in the cache leaves the cache unchanged.
    /// </summary>
    public void Add(T item)
    {
        if (item is not IIProxy)
            throw new Exception("Item must be a generated proxy. Please use the appropriate DBSet to call CreateProxy.");

        if (((IIProxy)item).IsDeleted)
            throw new Exception("Object has been marked for deletion");

        _readWriterLockSlim.EnterWriteLock();
        try
        {
            _objectCache.TryAdd(((IIProxy)item).DbHash, item);
        }
        finally
        {
            _readWriterLockSlim.ExitWriteLock();
        }
    }

    /// <summary>
    /// A loaded object stays cached with IsDeleted set so that ProcessChanges can remove its row.
    /// An unsaved one is dropped at once because it has no row.
    /// </summary>
    public void Remove(T item)
    {
        if (item is not IIProxy)
            throw new Exception("Item must be a generated proxy. Please use the appropriate DBSet to call CreateProxy.");

        _readWriterLockSlim.EnterWriteLock();
        try
        {
            ((IIProxy)item).IsDeleted = true;
            if (((IIProxy)item).IsNew)
                _objectCache.TryRemove(((IIProxy)item).DbHash, out _);
        }
        finally
        {
            _readWriterLockSlim.ExitWriteLock();
        }
    }

    /// <summary>
    /// The whole loop runs under one write lock. A non-proxy item throws partway through, and the
    /// items before it stay marked deleted.
    /// </summary>
    public void RemoveRange(IEnumerable<T> items)
    {
        _readWriterLockSlim.EnterWriteLock();
        try
        {
            foreach (T item in items)
            {
                if (item is not IIProxy)
                    throw new Exception("Item must be a generated proxy. Please use the appropriate DBSet to call CreateProxy.");

                ((IIProxy)item).IsDeleted = true;
                if (((IIProxy)item).IsNew)
                    _objectCache.TryRemove(((IIProxy)item).DbHash, out _);
            }
        }
        finally
        {
            _readWriterLockSlim.ExitWriteLock();
        }
    }

    /// <summary>
    /// Iterates over a copied list, because ScanObject can add to this same cache when a type
    /// refers to itself.
    /// </summary>
    void IIDbSet<T>.CacheNewProxies()
    {
        foreach (var item in _objectCache.Values.ToList())
            ((IIDbSet<T>)this).ScanObject((IIProxy)item);
    }

    /// <summary>
    /// Follows the new items of each navigation collection and each new related object, and puts
    /// them into their own type's DbSet cache, which GetDbSet finds by type name. Each newly cached
    /// object is scanned in turn. The ContainsKey checks stop the recursion when objects refer to
    /// each other in a cycle.
    /// </summary>
    void IIDbSet<T>.ScanObject(IIProxy obj)
    {
        // Loop and cache new navigation collections objects
        foreach (var navigationCollectionFieldInfo in _navigationCollectionFieldInfos)
        {
            var navigationCollection = navigationCollectionFieldInfo.GetValue(obj) as IINavigationCollection;

            if (navigationCollection == null || navigationCollection.NewItems == null)
                continue;

            var dbSet = _dbContext!.GetDbSet(navigationCollection.CollectionType.Name);

            for (int i = 0; i < navigationCollection.NewItems.Count; i++)
            {
                var dbObject = navigationCollection.NewItems[i];

                var hash = dbObject.DbHash;

                if (dbObject.IsNew && !dbSet.ObjectCache.ContainsKey(hash))
                {
                    dbSet.ObjectCache.TryAdd(hash, dbObject);
                    dbSet.ScanObject(dbObject);
                }
            }
        }

        foreach (var fieldInfo in _fieldInfos)
        {
            var field = fieldInfo.GetValue(obj);
            // Only unsaved related objects are cached; loaded ones are already tracked by their
            // own set.
            if (field != null && ((IIProxy)field).IsNew)
            {
                var dbSet = _dbContext!.GetDbSet(fieldInfo.FieldType.Name);
                if (!dbSet.ObjectCache.ContainsKey((((IIProxy)field).DbHash)))
                {
                    dbSet.ObjectCache.TryAdd((((IIProxy)field).DbHash), field);
                    dbSet.ScanObject((IIProxy)field);
                }
            }
        }
    }

    List<UpdatingObject> IIDbSet<T>.SaveNewProxies(Transaction transaction)
    {
        var response = new List<UpdatingObject>();

        var table = _dbContext!.RelationalDatabase[_table.TableInfo.Name];
        foreach (object o in _objectCache.Values.ToArray())
        {
            if (((IIProxy)o).IsNew)
            {
                Row row = CreateRowFromNewObject((T)o);

                table.Insert(transaction, row);

                // Collection filters are refreshed and new-item lists cleared here, once
                // ScanObject has already cached those items.
                UpdateNavigationCollections((T)o);

                response.Add(new UpdatingObject((IIProxy)o, row));
            }
        }

        return response;
    }

    /// <summary>
    /// This method has the responsible to saving any changed made 
    /// </summary>
    /// <param name="transaction">Transaction class used to saving all the data in the table at once</param>
    List<UpdatingObject> IIDbSet<T>.ProcessChanges(Transaction transaction)
    {
        // This has all the transaction need to do as we only want to commit this at the end
        var response = new List<UpdatingObject>();

        // Getting the Relational Table, it has the information about the database in a C#/RAM table
        var table = _dbContext!.RelationalDatabase[_table.TableInfo.Name];

        foreach (object o in _objectCache.Values.ToArray())
        {
            var iProxy = (IIProxy)o;

            // Unsaved objects are left to SaveNewProxies.
            if (iProxy.IsNew)
                continue;

            UpdateNavigationCollections((T)o);

            // If its deleted we only need to delete it from the table and remove it from the object cache
            if (iProxy.IsDeleted)
            {
                // The row is built from the current values only to obtain the key used to find the
                // stored row, which is what gets removed.
                Row row = CreateRowFromNewObject((T)o);
                row.TableKey.CommitValues();
                var rowTable = table.Get(row.TableKey);

                table.Remove(transaction, rowTable);
            }
            else if (ItemHasChanged((T)o, out var changed, out var changedValues))
            {
                // The row is built from current values, then changed columns are reset to their
                // tracked values so the key matches the stored row. For example, with Name tracked
                // as "a" and now "b", the key is computed from "a", the stored row is fetched, and
                // "b" is written into it.
                Row row = CreateRowFromNewObject((T)o);
                for (int i = 0; i < _properties.Length; ++i)
                    if (changed[i])
                        row[_properties[i].Name] = iProxy.TrackingFields[i];
                row.TableKey.CommitValues();
                row.TableKey.CalculateHashCode();
                var rowTable = table.Get(row.TableKey);
                for (int i = 0; i < _properties.Length; ++i)
                {
                    if (!changed[i])
                        continue;

                    rowTable[_properties[i].Name] = changedValues[i];
                }

                table.Update(transaction, rowTable);

                response.Add(new UpdatingObject(iProxy, rowTable));
            }
        }

        return response;
    }

    private void UpdateNavigationCollections(T obj)
    {
        foreach (var navigationCollectionFieldInfo in _navigationCollectionFieldInfos)
        {
            var navigationCollection = navigationCollectionFieldInfo.GetValue(obj) as IINavigationCollection;
            if (navigationCollection == null)
                continue;

            navigationCollection.UpdateNavigationCollectionFilters();
            navigationCollection.ClearNewItems();
        }
    }

    /// <summary>
    /// Compares with StructuralEqualityComparer, so arrays count as equal element by element.
    /// changedValues holds the current value only at changed slots and null elsewhere.
    /// </summary>
    private bool ItemHasChanged(T item, out bool[] changed, out object[] changedValues)
    {
        bool hasChanged = false;
        object[] values = ((IIProxy)item).TrackingFields;
        changed = new bool[_properties.Length];
        changedValues = new object[_properties.Length];

        for (int i = 0; i < _properties.Length; ++i)
        {
            object currentValue = _getters[i](item);
            object trackedValue = values[i];

            if (!StructuralComparisons.StructuralEqualityComparer.Equals(currentValue, trackedValue))
            {
                hasChanged = true;
                changed[i] = true;
                changedValues[i] = currentValue;
            }
        }

        return hasChanged;
    }

    /// <summary>
    /// For each saved object and each single related-object property, copies the related object's
    /// key (the attribute's PrimaryKey property on the related type) into this type's property
    /// named by ForeignKey. The value also goes into the tracking slot and the row, and the row is
    /// then written again. ForeignKey must name one of this type's mapped properties.
    /// </summary>
    void IIDbSet<T>.UpdateNavigationObjects(List<UpdatingObject> updatingObjects, Transaction transaction)
    {
        foreach (var updatingObject in updatingObjects)
        {
            foreach (var navigationObjectMapping in _navigationObjectMappings)
            {
                var navigationObject = navigationObjectMapping.PropertyInfo.GetValue(updatingObject.ProxyObject);
                var internalDbSet = _dbContext!.GetDbSet(navigationObjectMapping.PropertyInfo.PropertyType.Name);

                for (int i = 0; i < navigationObjectMapping.RelationshipAttributes.Length; i++)
                {
                    var relationship = navigationObjectMapping.RelationshipAttributes[i];
                    var internalObjectProperty = internalDbSet.Properties
                        .FirstOrDefault(p => p.Name == relationship.PrimaryKey);

                    if (internalObjectProperty is null)
                        throw new Exception($"Could not find property {relationship.PrimaryKey} on object {navigationObjectMapping.PropertyInfo.PropertyType.Name}");

                    PropertyInfo? externalObjectProperty = null;
                    int externalObjectIndex = -1;

                    // Find corresponding properties, we have the PropertyInfo and object index for future sets
                    for (int j = 0; j < _properties.Length; ++j)
                        if (_properties[j].Name == relationship.ForeignKey)
                        {
                            externalObjectProperty = _properties[j];
                            externalObjectIndex = j;

                            break;
                        }

                    object value;
                    if (navigationObject is not null)
                        value = internalObjectProperty.GetValue(navigationObject)!;
                    else
                        value = externalObjectProperty!.PropertyType.IsValueType ? Activator.CreateInstance(externalObjectProperty.PropertyType)! : null!;

                    // This sets ProxyObject property value as the id from the object in the NavigationObject
                    externalObjectProperty!.SetValue(updatingObject.ProxyObject, value);

                    // This updates the tracking fields as otherwise  the system will assume the object has changed
                    // and it would try to update it, even if there are no changes on it
                    updatingObject.ProxyObject.TrackingFields[externalObjectIndex] = value!;

                    // This adds sets the Row value as the id from the object in the NavigationObject
                    updatingObject.Row[externalObjectProperty.Name] = value!;
                }

                _table.Update(transaction, updatingObject.Row);
            }
        }
    }

    /// <summary>
    /// Called after saving. It drops deleted objects from the cache and makes each saved object's
    /// current values its new tracking baseline, so it no longer shows as changed.
    /// </summary>
    void IIDbSet<T>.UpdateProcessedObjects(List<UpdatingObject> updatingObjects)
    {
        foreach (var o in _objectCache.Values.Where(o => ((IIProxy)o).IsDeleted).ToList())
            _objectCache.TryRemove(((IIProxy)o).DbHash, out _);

        foreach (var updatingObject in updatingObjects.ToList())
        {
            for (int i = 0; i < _properties.Length; ++i)
                updatingObject.ProxyObject.TrackingFields[i] = _getters[i](updatingObject.ProxyObject);

            // A newly saved object moves from its counter number to its row key hash, and on to
            // the next free number if that is taken. For example, with hash 42 already used it
            // tries 43. This is the start at which CreateProxy(row) searches.
            if (updatingObject.ProxyObject.IsNew)
            {
                _objectCache.TryRemove(updatingObject.ProxyObject.DbHash, out _);
                updatingObject.ProxyObject.DbHash = updatingObject.Row.TableKey.GetHashCode();
                // as CreateProxy(row) looks it up: past the hashes other objects hold
                while (!_objectCache.TryAdd(updatingObject.ProxyObject.DbHash, updatingObject.ProxyObject))
                    updatingObject.ProxyObject.DbHash++;
                updatingObject.ProxyObject.IsNew = false;
            }
        }
    }

    private Row CreateRowFromNewObject(T obj)
    {
        var row = _dbContext!.RelationalDatabase[_table.TableInfo.Name].CreateRow();
        var trackingFields = ((IIProxy)obj).TrackingFields;

        for (int i = 0; i < _properties.Length; ++i)
        {
            int index = i + 1;

            if (((IIField)_allColumns[index].Field).IsAutoGenerated && ((IIProxy)obj).IsNew)
            {
                string name = _properties[i].Name;

                if (!(row.TableKey.TryGetValue(name, out var value) || row.TableValues.TryGetValue(name, out value)))
                    continue;

                _properties[i].SetValue(obj, value);
                trackingFields[i] = value!;

                continue;
            }

            row[_properties[i].Name] = _properties[i].GetValue(obj)!;
        }

        row.TableKey.CommitValues();
        row.TableKey.CalculateHashCode();

        return row;
    }

    /// <summary>
    /// The new object is not cached and not saved until it is passed to Add or is reached by
    /// ScanObject from a cached object.
    /// </summary>
    public T CreateProxy()
    {
        var obj = ProxyGenerator.EntityProxy<T>(_dbContext!);
        ((IIProxy)obj).IsNew = true;
        ((IIProxy)obj).DbHash = Interlocked.Increment(ref _dbHash);

        return obj;
    }

    /// <summary>
    /// Searches upward from the row key hash until it hits an empty slot or the cached object for
    /// this row. For example, with a row hash of 7 where slot 7 holds an unsaved object and slot 8
    /// is free, a new proxy is created and cached at 8. A match returns the cached object
    /// unchanged, so unsaved edits survive a re-read.
    /// </summary>
    private T CreateProxy(Row row)
    {
        int hash = row.TableKey.GetHashCode();

        // another row's object (or an added object's number) can hold the same hash: the next one free or this row's is taken
        object obj;
        while (_objectCache.TryGetValue(hash, out obj) && !IsObjectOf(obj, row))
            hash++;

        if (obj == null)
        {
            T iObj = ProxyGenerator.EntityProxy<T>(_dbContext!);
            ((IIProxy)iObj).DbHash = hash;

            object[] trackingFields = ((IIProxy)iObj).TrackingFields;

            for (int i = 0; i < _properties.Length; i++)
            {
                if (!row.TryGet(_properties[i].Name, out var value))
                    continue;

                _properties[i].SetValue(iObj, value);
                // tracked as the property reads it (an enum, not its stored number), as ItemHasChanged compares it
                trackingFields[i] = _getters[i](iObj);
            }

            _objectCache.TryAdd(hash, iObj);

            obj = iObj;
        }

        return (T)obj;
    }

    /// <summary>
    /// Matches only loaded or saved objects, and compares only key columns that the row holds.
    /// </summary>
    private bool IsObjectOf(object obj, Row row)
    {
        if (((IIProxy)obj).IsNew)
            return false;

        // the tracked key is the row's key as loaded or last saved
        for (int i = 0; i < _properties.Length; i++)
        {
            if (!_keyColumns.Any(c => c.Name == _properties[i].Name) || !row.TryGet(_properties[i].Name, out var value))
                continue;
            if (_properties[i].PropertyType.IsEnum)
                value = Enum.ToObject(_properties[i].PropertyType, value);
            if (!StructuralComparisons.StructuralEqualityComparer.Equals(((IIProxy)obj).TrackingFields[i], value))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Only building the query runs under the lock. The rows are read when the returned query is
    /// enumerated.
    /// </summary>
    public DbSetQuery<T> Where(Expression<Func<T, bool>> predicate)
    {
        _readWriterLockSlim.EnterReadLock();
        try
        {
            return new DbSetQuery<T>(this, predicate);
        }
        finally
        {
            _readWriterLockSlim.ExitReadLock();
        }
    }

    public T First(Expression<Func<T, bool>> predicate)
    {
        _readWriterLockSlim.EnterReadLock();
        try
        {
            // Calls the internal Where, which sees the read lock already held and does not enter
            // it again. First throws when nothing matches.
            return Where(predicate, null, 1).First();
        }
        finally
        {
            _readWriterLockSlim.ExitReadLock();
        }
    }

    public T FirstOrDefault(Expression<Func<T, bool>> predicate)
    {
        _readWriterLockSlim.EnterReadLock();
        try
        {
            return Where(predicate, null, 1).FirstOrDefault()!;
        }
        finally
        {
            _readWriterLockSlim.ExitReadLock();
        }
    }

    public T First()
    {
        return All(1).First();
    }

    public T FirstOrDefault()
    {
        return All(1).FirstOrDefault()!;
    }

    /// <summary>
    /// Loaded rows come first, skipping deleted objects, and then unsaved cached objects follow.
    /// The predicate is applied to both, or everything is kept when it is null.
    /// </summary>
    private IEnumerable<T> GetObjects(Func<T, bool>? predicate, IEnumerable<Row> initialRecordSet)
    {
        List<T> response = new List<T>();

        foreach (var row in initialRecordSet)
        {
            var obj = CreateProxy(row);

            if (((IIProxy)obj).IsDeleted)
                continue;
            if (predicate != null)
            {
                if (predicate(obj))
                    response.Add(obj);
            }
            else
                response.Add(obj);
        }

        foreach (T obj in _objectCache.Values.Cast<T>())
        {
            if (((IIProxy)obj).IsNew)
            {
                if (predicate != null)
                {
                    if (predicate(obj))
                        response.Add(obj);
                }
                else
                    response.Add(obj);
            }
        }

        return response;
    }

    /// <summary>
    /// Called with the set's write lock either held or not held, and it enters and exits the read
    /// lock only when that lock is not held.
    /// </summary>
    IEnumerable<T> IIDbSet<T>.Where(OperationInfo[] filters, int? resultLimit)
    {
        if (!_readWriterLockSlim.IsWriteLockHeld)
            _readWriterLockSlim.EnterReadLock();
        try
        {
            // the limit applies after the predicate; added objects are joined as the other Where does,
            // but not on a default value (the key of an unsaved parent or of an unsaved related object)
            var records = _table.GetRows(filters.ToArray(), null);
            // Returns nothing when no row matched and either nothing is cached or some filter
            // value is null or its type's default.
            if (records.Count() == 0 && (_objectCache.Count == 0 || filters.Any(f => f.Value == null || f.Value.Equals(DbContext.GetDefaultValue(f.Value.GetType())))))
                return Array.Empty<T>();

            var predicate = ExpressionDismantler.CreatePredicate<T>(filters);
            var objects = GetObjects(predicate, records);

            if (resultLimit is not null)
                return objects.Take(resultLimit.Value);

            return objects;
        }
        finally
        {
            if (!_readWriterLockSlim.IsWriteLockHeld)
                _readWriterLockSlim.ExitReadLock();
        }
    }

    /// <summary>
    /// A null resultLimit stays null after the addition, so every entry is read. With a limit of 1
    /// and two deleted cached objects, up to 3 entries are read.
    /// </summary>
    internal IEnumerable<T> All(int? resultLimit)
    {
        _readWriterLockSlim.EnterReadLock();
        try
        {
            // removed rows are skipped, so as many more are read; added objects are joined before the limit
            var records = _table.AllEntries(resultLimit + _objectCache.Values.Count(o => ((IIProxy)o).IsDeleted));

            if (_objectCache.Count == 0 && records.Count() == 0)
                return Array.Empty<T>();

            var objects = GetObjects(null, records);

            if (resultLimit is not null)
                return objects.Take(resultLimit.Value);

            return objects;
        }
        finally
        {
            _readWriterLockSlim.ExitReadLock();
        }
    }

    /// <summary>
    /// Callers that already hold the read lock, such as First, are not made to enter it again.
    /// </summary>
    internal IEnumerable<T> Where(Expression<Func<T, bool>> predicate, OperationInfo[]? filters, int? resultLimit)
    {
        bool readLockHeld = _readWriterLockSlim.IsReadLockHeld;
        if (!readLockHeld)
            _readWriterLockSlim.EnterReadLock();
        try
        {
            // Each filter is joined to the predicate as an equality on that field, with AndAlso,
            // so both index look-ups and the in-memory check see it.
            if (filters != null)
            {
                var param = predicate.Parameters.FirstOrDefault();
                for (int i = 0; i < filters.Length; i++)
                {
                    var leftExpr = Expression.PropertyOrField(param!, filters[i].FieldName);
                    var rightExpr = Expression.Constant(filters[i].Value);
                    var condition = Expression.Equal(leftExpr, rightExpr);
                    predicate = Expression.Lambda<Func<T, bool>>(Expression.AndAlso(predicate.Body, condition), param!);
                }
            }

            // The predicate is split into operations for index look-ups on the table. The compiled
            // predicate then checks every object again.
            var dismantledFilters = ExpressionDismantler.GetOperations<T>(predicate);
            // the limit applies after the predicate, which the index look-ups may not cover whole
            var response = _table.GetRows(dismantledFilters.ToArray(), null);

            if (_objectCache.Count > 0 || response.Count() > 0)
            {
                var func = predicate.Compile();
                var objects = GetObjects(func, response);

                if (resultLimit is not null)
                    return objects.Take(resultLimit.Value);

                return objects;
            }
            
            return Array.Empty<T>();
        }
        finally
        {
            if (!readLockHeld)
                _readWriterLockSlim.ExitReadLock();
        }
    }

    /// <summary>
    /// Pairs a single related-object property with all of its RelationshipAttribute entries, one
    /// for each key column it fills.
    /// </summary>
    private class NavigationMapping
    {
        public PropertyInfo PropertyInfo { get; set; } = null!;
        public RelationshipAttribute[] RelationshipAttributes { get; set; } = null!;
    }
}

/// <summary>
/// A proxy together with the table row it was inserted as or updated into.
/// </summary>
internal class UpdatingObject
{
    public UpdatingObject(IIProxy proxyObject, Row row)
    {
        ProxyObject = proxyObject;
        Row = row;
    }

    public IIProxy ProxyObject { get; private set; }
    public Row Row { get; private set; }
}
