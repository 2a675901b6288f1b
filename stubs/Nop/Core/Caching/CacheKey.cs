// Stands in for nopCommerce's Nop.Core.Caching.CacheKey.
namespace Nop.Core.Caching;

/// <summary>
/// A cache key with its prefixes and lifetime (minutes)
/// </summary>
public partial class CacheKey
{
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes = prefixes?.Where(prefix => !string.IsNullOrEmpty(prefix)).ToList() ?? new List<string>();
    }

    public string Key { get; protected set; }

    public List<string> Prefixes { get; protected set; }

    /// <summary>
    /// Cache time in minutes
    /// </summary>
    public int CacheTime { get; set; } = 60;
}
