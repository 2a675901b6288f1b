// Stands in for nopCommerce's Nop.Services.Stores (stores and store mapping).
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public partial interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();

    Task<Store> GetStoreByIdAsync(int storeId);
}

public partial class StoreService : IStoreService
{
    protected readonly IRepository<Store> _storeRepository;

    public StoreService(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    public virtual async Task<IList<Store>> GetAllStoresAsync()
    {
        return await _storeRepository.Table.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id).ToListAsync();
    }

    public virtual async Task<Store> GetStoreByIdAsync(int storeId)
    {
        return await _storeRepository.GetByIdAsync(storeId);
    }
}

public partial interface IStoreMappingService
{
    /// <summary>
    /// Whether the entity may be used in the store: true when it has no store mapping rows (all stores)
    /// or one of them is for the store
    /// </summary>
    Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity;
}

public partial class StoreMappingService : IStoreMappingService
{
    protected readonly IRepository<StoreMapping> _storeMappingRepository;

    public StoreMappingService(IRepository<StoreMapping> storeMappingRepository)
    {
        _storeMappingRepository = storeMappingRepository;
    }

    public virtual async Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity
    {
        if (entity == null)
            return false;

        var entityName = entity.GetType().Name;
        var storeIds = await _storeMappingRepository.Table
            .Where(mapping => mapping.EntityName == entityName && mapping.EntityId == entity.Id)
            .Select(mapping => mapping.StoreId)
            .ToListAsync();

        return !storeIds.Any() || storeIds.Contains(storeId);
    }
}
