// Stands in for nopCommerce's Nop.Services.Configuration.ISettingService (settings stored as key/value rows).
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using LinqToDB;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

/// <summary>
/// Settings are rows of the Setting table; a settings class property is stored under the key
/// "{classname}.{propertyname}" in lower case, e.g. "allegromarketplacesettings.listingsperrun"
/// </summary>
public partial interface ISettingService
{
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    Task DeleteSettingAsync<T>() where T : ISettings, new();

    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0);

    Task SetSettingAsync<T>(string key, T value, int storeId = 0);
}

public partial class SettingService : ISettingService
{
    protected readonly IRepository<Setting> _settingRepository;

    public SettingService(IRepository<Setting> settingRepository)
    {
        _settingRepository = settingRepository;
    }

    #region Utilities

    protected static string GetKey(Type type, PropertyInfo property)
    {
        return (type.Name + "." + property.Name).ToLowerInvariant();
    }

    protected static IEnumerable<PropertyInfo> GetSettingProperties(Type type)
    {
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0);
    }

    protected static bool IsConvertible(Type type)
    {
        var converter = TypeDescriptor.GetConverter(Nullable.GetUnderlyingType(type) ?? type);

        return converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string));
    }

    protected static string ToStoredValue(object value, Type type)
    {
        if (value == null)
            return string.Empty;

        if (value is DateTime dateTime)
            return dateTime.ToString("O", CultureInfo.InvariantCulture);

        if (IsConvertible(type))
            return TypeDescriptor.GetConverter(Nullable.GetUnderlyingType(type) ?? type).ConvertToInvariantString(value);

        return JsonConvert.SerializeObject(value);
    }

    protected static object FromStoredValue(string value, Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        if (string.IsNullOrEmpty(value))
        {
            if (type == typeof(string))
                return value ?? string.Empty;

            return underlying != null || !type.IsValueType ? null : Activator.CreateInstance(type);
        }

        if ((underlying ?? type) == typeof(DateTime))
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        if (IsConvertible(type))
            return TypeDescriptor.GetConverter(underlying ?? type).ConvertFromInvariantString(value);

        return JsonConvert.DeserializeObject(value, type);
    }

    /// <summary>
    /// This stub falls back to the shared row (store 0) whenever storeId is not 0. For example, key
    /// "a.b" missing for store 2 returns the store 0 row. nopCommerce falls back only when
    /// GetSettingByKeyAsync is called with loadSharedValueIfNotFound set, a parameter this stub's
    /// interface lacks. nopCommerce also reads settings from a cached dictionary, while this stub
    /// queries the table each time.
    /// </summary>
    protected virtual async Task<Setting> GetSettingAsync(string key, int storeId)
    {
        key = key.Trim().ToLowerInvariant();

        return await _settingRepository.Table
            .Where(setting => setting.Name == key && setting.StoreId == storeId)
            .FirstOrDefaultAsync()
            ?? (storeId == 0 ? null : await GetSettingAsync(key, 0));
    }

    #endregion

    #region Methods

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        return (T)await LoadSettingAsync(typeof(T), storeId);
    }

    public virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var settings = Activator.CreateInstance(type);
        var prefix = type.Name.ToLowerInvariant() + ".";
        var stored = (await _settingRepository.Table
                .Where(setting => setting.Name.StartsWith(prefix) && (setting.StoreId == 0 || setting.StoreId == storeId))
                .ToListAsync())
            .OrderBy(setting => setting.StoreId == storeId ? 0 : 1)
            .GroupBy(setting => setting.Name)
            .ToDictionary(group => group.Key, group => group.First().Value);

        foreach (var property in GetSettingProperties(type))
        {
            if (!stored.TryGetValue(GetKey(type, property), out var value))
                continue;

            try
            {
                property.SetValue(settings, FromStoredValue(value, property.PropertyType));
            }
            catch (Exception exception) when (exception is FormatException or JsonException or NotSupportedException or ArgumentException)
            {
                //a value that cannot be read keeps the class default
            }
        }

        return (ISettings)settings;
    }

    public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in GetSettingProperties(typeof(T)))
        {
            var value = property.GetValue(settings);
            await SetSettingAsync(GetKey(typeof(T), property), ToStoredValue(value, property.PropertyType), storeId);
        }
    }

    public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var keys = GetSettingProperties(typeof(T)).Select(property => GetKey(typeof(T), property)).ToList();

        await _settingRepository.DeleteAsync(setting => keys.Contains(setting.Name));
    }

    public virtual async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0)
    {
        if (string.IsNullOrEmpty(key))
            return defaultValue;

        var setting = await GetSettingAsync(key, storeId);
        if (setting == null)
            return defaultValue;

        // This stub returns defaultValue when a stored value cannot be converted to T. nopCommerce
        // converts with CommonHelper.To and lets the error reach the caller.
        try
        {
            return (T)FromStoredValue(setting.Value, typeof(T));
        }
        catch (Exception exception) when (exception is FormatException or JsonException or NotSupportedException or ArgumentException)
        {
            return defaultValue;
        }
    }

    public virtual async Task SetSettingAsync<T>(string key, T value, int storeId = 0)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        key = key.Trim().ToLowerInvariant();
        var storedValue = value as string ?? ToStoredValue(value, typeof(T));

        var setting = await _settingRepository.Table
            .Where(item => item.Name == key && item.StoreId == storeId)
            .FirstOrDefaultAsync();

        if (setting == null)
        {
            await _settingRepository.InsertAsync(new Setting { Name = key, Value = storedValue, StoreId = storeId });
            return;
        }

        setting.Value = storedValue;
        await _settingRepository.UpdateAsync(setting);
    }

    #endregion
}
