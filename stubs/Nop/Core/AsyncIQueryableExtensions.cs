// Stands in for the host's async query helpers on IQueryable<T> (linq2db 6 keeps its own in LinqToDB.Async, which
// the plug-in does not import; .NET's System.Linq.AsyncEnumerable only takes IAsyncEnumerable<T>).
using System.Linq.Expressions;
using Linq2DbAsync = LinqToDB.Async.AsyncExtensions;

namespace Nop.Core;

public static partial class AsyncIQueryableExtensions
{
    public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
    {
        return Linq2DbAsync.ToListAsync(source);
    }

    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source)
    {
        return Linq2DbAsync.FirstOrDefaultAsync(source);
    }

    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
    {
        return Linq2DbAsync.FirstOrDefaultAsync(source, predicate);
    }

    public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
    {
        return predicate == null ? Linq2DbAsync.AnyAsync(source) : Linq2DbAsync.AnyAsync(source, predicate);
    }

    public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null)
    {
        return predicate == null ? Linq2DbAsync.CountAsync(source) : Linq2DbAsync.CountAsync(source, predicate);
    }
}
