using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Database.NET.Relational;

public class DbSetQuery<T> : IEnumerable<T> where T : class, new()
{
    private DbSet<T> _dbSet;
    private Expression<Func<T, bool>> _predicate = null!;
    private int? _resultLimit;

    internal DbSetQuery(DbSet<T> dbSet)
    {
        _dbSet = dbSet;
    }

    internal DbSetQuery(DbSet<T> dbSet, Expression<Func<T, bool>> predicate)
        : this(dbSet)
    {
        _predicate = predicate;
    }

    private IEnumerable<T> GetObjects()
    {
        if (_predicate == null)
            return _dbSet.All(_resultLimit);
        else
            return _dbSet.Where(_predicate, null, _resultLimit);
    }

    public T First()
    {
        _resultLimit = 1;
        return GetObjects().First();
    }

    public T First(Expression<Func<T, bool>> predicate)
    {
        _predicate = predicate;
        _resultLimit = 1;
        return GetObjects().First();
    }

    public T FirstOrDefault()
    {
        _resultLimit = 1;
        return GetObjects().FirstOrDefault()!;
    }

    public T FirstOrDefault(Expression<Func<T, bool>> predicate)
    {
        _predicate = predicate;
        _resultLimit = 1;
        return GetObjects().FirstOrDefault()!;
    }

    public IEnumerator<T> GetEnumerator()
    {
        return GetObjects().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
