// Stands in for nopCommerce's Nop.Core.Caching static cache manager (in-memory).
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

/// <summary>
/// Cache shared by all requests
/// </summary>
public partial interface IStaticCacheManager
{
    /// <summary>
    /// Makes a key for the default cache time: the key text and prefixes are formatted with the key objects
    /// </summary>
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKeyService, params object[] cacheKeyParameters);

    /// <summary>
    /// Gets the cached value, or the default value when the key is not cached
    /// </summary>
    Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);

    Task SetAsync<T>(CacheKey key, T data);

    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
}

/// <summary>
/// In-memory implementation of the static cache
/// </summary>
public partial class MemoryCacheManager : IStaticCacheManager
{
    protected readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresOnUtc)> _items =
        new(StringComparer.OrdinalIgnoreCase);

    protected virtual string FormatParameter(object parameter)
    {
        return parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id.ToString(CultureInfo.InvariantCulture),
            bool boolean => boolean ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            string text => text,
            System.Collections.IEnumerable items => string.Join(",", items.Cast<object>().Select(FormatParameter)),
            _ => parameter.ToString()
        };
    }

    protected virtual string Format(string text, object[] parameters)
    {
        if (parameters == null || parameters.Length == 0)
            return text;

        return string.Format(CultureInfo.InvariantCulture, text, parameters.Select(FormatParameter).Cast<object>().ToArray());
    }

    public virtual CacheKey PrepareKeyForDefaultCache(CacheKey cacheKeyService, params object[] cacheKeyParameters)
    {
        return new CacheKey(Format(cacheKeyService.Key, cacheKeyParameters),
            cacheKeyService.Prefixes.Select(prefix => Format(prefix, cacheKeyParameters)).ToArray())
        {
            CacheTime = cacheKeyService.CacheTime
        };
    }

    public virtual Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
    {
        if (_items.TryGetValue(key.Key, out var item))
        {
            if (item.ExpiresOnUtc > DateTime.UtcNow && item.Value is T value)
                return Task.FromResult(value);

            _items.TryRemove(key.Key, out _);
        }

        return Task.FromResult(defaultValue);
    }

    public virtual Task SetAsync<T>(CacheKey key, T data)
    {
        if (data != null && key.CacheTime > 0)
            _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));

        return Task.CompletedTask;
    }

    public virtual Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        prefix = Format(prefix, prefixParameters);
        foreach (var key in _items.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
            _items.TryRemove(key, out _);

        return Task.CompletedTask;
    }
}
