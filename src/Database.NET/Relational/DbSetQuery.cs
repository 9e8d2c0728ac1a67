/*
 * A query over a DbSet<T> that holds an optional predicate and runs it again against the set every
 * time it is enumerated or asked for a first item. With no predicate it reads the whole set
 * through All; otherwise it goes through the set's internal Where.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Database.NET.Relational;

public class DbSetQuery<T> : IEnumerable<T> where T : class, new()
{
    private DbSet<T> _dbSet;
    /// <summary>
    /// Null when the query was made without a predicate, which makes GetObjects read the whole set.
    /// </summary>
    private Expression<Func<T, bool>> _predicate = null!;

    internal DbSetQuery(DbSet<T> dbSet)
    {
        _dbSet = dbSet;
    }

    internal DbSetQuery(DbSet<T> dbSet, Expression<Func<T, bool>> predicate)
        : this(dbSet)
    {
        _predicate = predicate;
    }

    // the limit is handed to each call, so a First() leaves the query whole for the next enumeration
    private IEnumerable<T> GetObjects(int? resultLimit = null)
    {
        if (_predicate == null)
            return _dbSet.All(resultLimit);
        else
            return _dbSet.Where(_predicate, null, resultLimit);
    }

    public T First()
    {
        return GetObjects(1).First();
    }

    // the predicate applies on top of the query's own
    public T First(Expression<Func<T, bool>> predicate)
    {
        // All matching objects are read, and this predicate is then applied in memory.
        return GetObjects().First(predicate.Compile());
    }

    public T FirstOrDefault()
    {
        return GetObjects(1).FirstOrDefault()!;
    }

    public T FirstOrDefault(Expression<Func<T, bool>> predicate)
    {
        return GetObjects().FirstOrDefault(predicate.Compile())!;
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
