/*
 * Presents the child rows belonging to one parent proxy as a live collection, where the children
 * are the rows of a DbSet whose filter fields equal values read from the parent. Each enumeration
 * queries the DbSet with the filters and appends any tracked new items that pass the in-memory
 * predicate, so unsaved children appear alongside stored ones. Add and Remove write or reset the
 * filter fields and the back-reference property on the child rather than keeping a member list.
 * New children stay tracked until ClearNewItems drops them. UpdateNavigationCollectionFilters has
 * to run whenever the parent's key values change, since it refreshes the filter values, the
 * tracked children and the predicate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Database.NET.Helpers;

namespace Database.NET.Relational
{
    public class NavigationCollection<T> : IINavigationCollection, IEnumerable<T> where T : class, new()
    {
        private DbSet<T> _dbSet;
        private OperationInfo[] _filters;
        private List<IIProxy> _newItems;
        private PropertyInfo[] _propertyInfos;
        private Func<T, bool> _predicate;

        private IIProxy _parent;
        private PropertyInfo _childNavigationPropertyInfo;

        /// <summary>
        /// PropertyInfo lookups on T are cached in the static map, which is separate for each T,
        /// keyed by the concatenated filter field names, so collections with the same filters share
        /// one array. First throws if T lacks a property named by a filter.
        /// </summary>
        internal NavigationCollection(IIProxy parent, PropertyInfo childNavigationPropertyInfo, DbSet<T> dbSet, OperationInfo[] filter)
        {
            this._parent = parent;
            this._childNavigationPropertyInfo = childNavigationPropertyInfo;

            this._dbSet = dbSet;
            this._filters = filter;

            StringBuilder key = new StringBuilder();
            for (int filterCount = 0; filterCount < filter.Length; filterCount++)
            {
                key.Append(filter[filterCount].FieldName);
            }
            var keyS = key.ToString();
            // collections of one type built at once on two threads fill the shared map once
            SharedNavigationParameters navigationParameters;
            lock (_sharedParameters)
            {
                if (!_sharedParameters.TryGetValue(keyS, out navigationParameters))
                {

                    navigationParameters = new SharedNavigationParameters();
                    navigationParameters.PropertyInfos = new PropertyInfo[filter.Length];
                    PropertyInfo[] propertyInfos = typeof(T).GetProperties();
                    for (int filterCount = 0; filterCount < filter.Length; filterCount++)
                    {
                        navigationParameters.PropertyInfos[filterCount] = propertyInfos.First(f => f.Name == filter[filterCount].FieldName);
                    }
                    _sharedParameters.Add(keyS, navigationParameters);
                }
            }
            this._propertyInfos = navigationParameters.PropertyInfos;
            ((IINavigationCollection)this).UpdateNavigationCollectionFilters();
        }
        void IINavigationCollection.UpdateNavigationCollectionFilters()
        {
            for (int filterCount = 0; filterCount < this._filters.Length; filterCount++)
            {
                // Each filter's own PropertyInfo is read from the parent, while _propertyInfos,
                // matched by field name, writes the same value onto tracked new children so they
                // keep pointing at the parent after its key changes.
                this._filters[filterCount].Value = _filters[filterCount].PropertyInfo.GetValue(this._parent);
                if (_newItems != null)
                {
                    for (int nc = 0; nc < _newItems.Count; nc++)
                    {
                        this._propertyInfos.First(f => f.Name == this._filters[filterCount].FieldName).SetValue(_newItems[nc], _filters[filterCount].Value);
                    }
                }


            }
            // Rebuilt last so the predicate compares against the refreshed filter values.
            this._predicate = ExpressionDismantler.CreatePredicate<T>(_filters);
        }
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }
        IList<IIProxy> IINavigationCollection.NewItems
        {
            get
            {
                // Returns, as a new list, only the tracked items that still match the current
                // filters; null when nothing has been tracked since creation or the last
                // ClearNewItems.
                if (_newItems != null)
                {
                    List<IIProxy> newItemsList = new List<IIProxy>();
                    foreach (IIProxy newItem in _newItems)
                    {
                        if (_predicate(((T)(object)newItem)))
                        {
                            newItemsList.Add(newItem);
                        }
                    }
                    return newItemsList;
                }
                else
                {
                    return null;
                }
            }
        }

        Type IINavigationCollection.CollectionType => typeof(T);

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                Add(item);
            }
        }
        public void Add(T item)
        {
            // Only proxies can be tracked, since IsNew and the casts below need IIProxy.
            if (!(item is IIProxy))
            {
                throw new Exception("Item must be a generated proxy. Please use the appropriate DBSet to call CreateProxy.");
            }
            for (int filterCount = 0; filterCount < this._filters.Length; filterCount++)
            {
                this._propertyInfos.First(f => f.Name == _filters[filterCount].FieldName).SetValue(item, _filters[filterCount].Value);
            }
            if (_childNavigationPropertyInfo != null)
            {
                _childNavigationPropertyInfo.SetValue(item, _parent);
            }

            // An item goes into _newItems when either side is unsaved, so GetItems can list it
            // beside the query results; an existing child added to an existing parent is only
            // re-pointed through its fields.
            if (_parent.IsNew || ((IIProxy)item).IsNew)
            {
                if (_newItems == null)
                {
                    _newItems = new List<IIProxy>();
                }
                _newItems.Add((IIProxy)item);
            }
        }
        public bool Remove(T item)
        {
            if (item != null)
            {
                for (int filterCount = 0; filterCount < this._filters.Length; filterCount++)
                {
                    PropertyInfo propertyInfo = this._propertyInfos.First(f => f.Name == _filters[filterCount].FieldName);
                    // Non-nullable value-type fields cannot take null, so they get their type's
                    // default, for example 0 for an int key.
                    if (propertyInfo.PropertyType.IsValueType && Nullable.GetUnderlyingType(propertyInfo.PropertyType) == null)
                    {
                        propertyInfo.SetValue(item, Activator.CreateInstance(propertyInfo.PropertyType));    //Set to default as we cannot null it if its a value type
                    }
                    else
                    {
                        propertyInfo.SetValue(item, null);
                    }
                }
                _childNavigationPropertyInfo?.SetValue(item, null);
                if(_newItems != null && ((IIProxy)item).IsNew)
                {
                    _newItems.Remove((IIProxy)item);
                }
                // Returns true for every non-null item, whether or not it belonged to this
                // collection.
                return true;
            }
            return false;
        }
        public IEnumerator<T> GetEnumerator()
        {
            return GetItems().GetEnumerator();
        }
        public List<T> ToList()
        {
            IEnumerable<T> items = GetItems();
            // GetItems builds a fresh List on each call, so it can be handed back without a copy.
            if (items is List<T> listResult)
            {
                return listResult;
            }
            return items.ToList();
        }
        public T[] ToArray()
        {
            return GetItems().ToArray();
        }

        private IEnumerable<T> GetItems()
        {
            List<T> result = ((IIDbSet<T>)_dbSet).Where(_filters).ToList();
            if (_newItems != null)
            {

                for (int ni = 0, count = _newItems.Count; ni < count; ni++)
                {
                    // Contains uses T's default equality, so a new item already returned by the
                    // query is not listed twice.
                    if (this._predicate((T)(object)_newItems[ni]) && !result.Contains((T)(object)_newItems[ni]))
                    {
                        result.Add((T)(object)_newItems[ni]);
                    }
                }
            }
            return result;
        }


        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        void IINavigationCollection.ClearNewItems()
        {
            // Forgets the tracked items without touching their fields.
            _newItems = null;
        }
        private static Dictionary<string, SharedNavigationParameters> _sharedParameters = new Dictionary<string, SharedNavigationParameters>();

        private class SharedNavigationParameters
        {
            public PropertyInfo[] PropertyInfos { get; set; }
        }
    }
}
