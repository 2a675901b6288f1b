// Stands in for nopCommerce's Nop.Services.Localization (locale resources and languages).
using System.Text.RegularExpressions;
using LinqToDB;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Localization;

public partial interface ILanguageService
{
    /// <summary>
    /// Gets languages ordered by display order; storeId > 0 keeps the ones not limited to other stores
    /// </summary>
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
}

public partial class LanguageService : ILanguageService
{
    protected readonly IRepository<Language> _languageRepository;
    protected readonly IRepository<StoreMapping> _storeMappingRepository;

    public LanguageService(IRepository<Language> languageRepository, IRepository<StoreMapping> storeMappingRepository)
    {
        _languageRepository = languageRepository;
        _storeMappingRepository = storeMappingRepository;
    }

    public virtual async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
    {
        var languages = await _languageRepository.Table
            .Where(language => showHidden || language.Published)
            .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id)
            .ToListAsync();

        if (storeId <= 0)
            return languages;

        var mapped = await _storeMappingRepository.Table
            .Where(mapping => mapping.EntityName == nameof(Language) && mapping.StoreId == storeId)
            .Select(mapping => mapping.EntityId)
            .ToListAsync();

        return languages.Where(language => !language.LimitedToStores || mapped.Contains(language.Id)).ToList();
    }
}

/// <summary>
/// Locale resources of the working language (the first published language; 0 when there is none)
/// </summary>
public partial interface ILocalizationService
{
    /// <summary>
    /// Gets the stored value of the resource, or the key itself when it is missing
    /// </summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>
    /// Gets the text of an enum value: resource "Enums.{enum type full name}.{value name}", or the value name
    /// split into words when that resource is missing
    /// </summary>
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;

    /// <summary>
    /// Adds or updates resources (name -> value) for the language, or for every language when none is given
    /// </summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    /// <summary>
    /// Deletes the resources whose name starts with the prefix
    /// </summary>
    Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
}

public partial class LocalizationService : ILocalizationService
{
    protected static readonly CacheKey ResourcesCacheKey = new("Nop.localization.resources.{0}", ResourcesPrefix);
    protected const string ResourcesPrefix = "Nop.localization.resources.";

    protected readonly ILanguageService _languageService;
    protected readonly IRepository<LocaleStringResource> _resourceRepository;
    protected readonly IStaticCacheManager _staticCacheManager;

    public LocalizationService(ILanguageService languageService,
        IRepository<LocaleStringResource> resourceRepository,
        IStaticCacheManager staticCacheManager)
    {
        _languageService = languageService;
        _resourceRepository = resourceRepository;
        _staticCacheManager = staticCacheManager;
    }

    #region Utilities

    protected virtual async Task<int> GetWorkingLanguageIdAsync()
    {
        // The working language here is the first published language by display order, or 0 when
        // none exists; nopCommerce takes it from the work context, that is, the current customer's
        // language.
        return (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;
    }

    protected virtual async Task<IList<int>> GetLanguageIdsAsync(int? languageId)
    {
        if (languageId.HasValue)
            return new List<int> { languageId.Value };

        var ids = (await _languageService.GetAllLanguagesAsync(true)).Select(language => language.Id).ToList();

        return ids.Any() ? ids : new List<int> { 0 };
    }

    protected virtual async Task<Dictionary<string, string>> GetResourcesAsync(int languageId)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(ResourcesCacheKey, languageId);
        var resources = await _staticCacheManager.GetAsync<Dictionary<string, string>>(key);
        if (resources != null)
            return resources;

        resources = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var resource in await _resourceRepository.Table.Where(resource => resource.LanguageId == languageId).ToListAsync())
            resources[resource.ResourceName] = resource.ResourceValue;

        await _staticCacheManager.SetAsync(key, resources);

        return resources;
    }

    #endregion

    #region Methods

    public virtual async Task<string> GetResourceAsync(string resourceKey)
    {
        if (string.IsNullOrEmpty(resourceKey))
            return string.Empty;

        resourceKey = resourceKey.Trim();
        var resources = await GetResourcesAsync(await GetWorkingLanguageIdAsync());

        return resources.TryGetValue(resourceKey, out var value) ? value : resourceKey;
    }

    public virtual async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct
    {
        var resourceName = $"Enums.{typeof(TEnum)}.{enumValue}";
        var result = await GetResourceAsync(resourceName);

        if (!string.Equals(result, resourceName, StringComparison.InvariantCultureIgnoreCase))
            return result;

        return Regex.Replace(enumValue.ToString() ?? string.Empty, "(?<=[a-z0-9])([A-Z])", " $1");
    }

    public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        foreach (var id in await GetLanguageIdsAsync(languageId))
        {
            var existing = (await _resourceRepository.Table.Where(resource => resource.LanguageId == id).ToListAsync())
                .GroupBy(resource => resource.ResourceName, StringComparer.InvariantCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

            foreach (var (name, value) in resources)
            {
                if (existing.TryGetValue(name, out var resource))
                {
                    resource.ResourceValue = value;
                    await _resourceRepository.UpdateAsync(resource);
                    continue;
                }

                resource = new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value };
                await _resourceRepository.InsertAsync(resource);
                existing[name] = resource;
            }
        }

        await _staticCacheManager.RemoveByPrefixAsync(ResourcesPrefix);
    }

    public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        var prefix = (resourceNamePrefix ?? string.Empty).ToLowerInvariant();

        await _resourceRepository.DeleteAsync(resource =>
            (!languageId.HasValue || resource.LanguageId == languageId.Value) && resource.ResourceName.ToLower().StartsWith(prefix));

        await _staticCacheManager.RemoveByPrefixAsync(ResourcesPrefix);
    }

    #endregion
}
