// Stands in for nopCommerce's Nop.Services.Common (addresses and generic attributes).
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public partial interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);

    Task InsertAddressAsync(Address address);

    Task UpdateAddressAsync(Address address);
}

public partial class AddressService : IAddressService
{
    protected readonly IRepository<Address> _addressRepository;

    public AddressService(IRepository<Address> addressRepository)
    {
        _addressRepository = addressRepository;
    }

    public virtual async Task<Address> GetAddressByIdAsync(int addressId)
    {
        return await _addressRepository.GetByIdAsync(addressId);
    }

    public virtual async Task InsertAddressAsync(Address address)
    {
        ArgumentNullException.ThrowIfNull(address);

        if (address.CountryId == 0)
            address.CountryId = null;
        if (address.StateProvinceId == 0)
            address.StateProvinceId = null;
        // The CreatedOnUtc field is only filled when it is unset. nopCommerce's AddressService
        // always overwrites it with the current UTC time on insert.
        if (address.CreatedOnUtc == default)
            address.CreatedOnUtc = DateTime.UtcNow;

        await _addressRepository.InsertAsync(address);
    }

    public virtual async Task UpdateAddressAsync(Address address)
    {
        ArgumentNullException.ThrowIfNull(address);

        if (address.CountryId == 0)
            address.CountryId = null;
        if (address.StateProvinceId == 0)
            address.StateProvinceId = null;

        await _addressRepository.UpdateAsync(address);
    }
}

/// <summary>
/// Values stored for an entity under a key (key group = the entity's type name)
/// </summary>
public partial interface IGenericAttributeService
{
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

    /// <summary>
    /// Saves the value; a null or empty value deletes the attribute
    /// </summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

public partial class GenericAttributeService : IGenericAttributeService
{
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;

    public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
    {
        _genericAttributeRepository = genericAttributeRepository;
    }

    protected virtual async Task<GenericAttribute> GetAsync(BaseEntity entity, string key, int storeId)
    {
        var keyGroup = entity.GetType().Name;

        return await _genericAttributeRepository.Table
            .Where(attribute => attribute.EntityId == entity.Id && attribute.KeyGroup == keyGroup &&
                attribute.Key == key && attribute.StoreId == storeId)
            .FirstOrDefaultAsync();
    }

    public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var attribute = await GetAsync(entity, key, storeId);
        if (attribute == null || string.IsNullOrEmpty(attribute.Value))
            return defaultValue;

        // This stub returns defaultValue when a value cannot be converted. nopCommerce's
        // GenericAttributeService lets the exception from CommonHelper.To reach the caller, and it
        // reads attributes through a cache instead of querying on every call.
        try
        {
            return CommonHelper.To<TPropType>(attribute.Value);
        }
        catch (Exception exception) when (exception is FormatException or NotSupportedException or InvalidCastException)
        {
            return defaultValue;
        }
    }

    public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        ArgumentNullException.ThrowIfNull(entity);

        var text = value == null ? string.Empty : CommonHelper.To<string>(value);
        var attribute = await GetAsync(entity, key, storeId);

        if (attribute != null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                await _genericAttributeRepository.DeleteAsync(attribute);
                return;
            }

            attribute.Value = text;
            attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
            await _genericAttributeRepository.UpdateAsync(attribute);
            return;
        }

        if (string.IsNullOrWhiteSpace(text))
            return;

        await _genericAttributeRepository.InsertAsync(new GenericAttribute
        {
            EntityId = entity.Id,
            KeyGroup = entity.GetType().Name,
            Key = key,
            Value = text,
            StoreId = storeId,
            CreatedOrUpdatedDateUTC = DateTime.UtcNow
        });
    }
}
