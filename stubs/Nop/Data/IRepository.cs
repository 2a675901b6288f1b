// Stands in for nopCommerce's Nop.Data.IRepository<T> (linq2db over SQLite).
using System.Linq.Expressions;
using LinqToDB;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Events;

namespace Nop.Data;

/// <summary>
/// Stores and reads entities of one type
/// </summary>
public partial interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>
    /// Queryable table (usable with the LinqToDB async extensions)
    /// </summary>
    IQueryable<TEntity> Table { get; }

    Task<TEntity> GetByIdAsync(int? id);

    /// <summary>
    /// Inserts the entity and sets its Id
    /// </summary>
    Task InsertAsync(TEntity entity);

    Task UpdateAsync(TEntity entity);

    /// <summary>
    /// Deletes the entity and publishes EntityDeletedEvent
    /// </summary>
    Task DeleteAsync(TEntity entity);

    /// <summary>
    /// Deletes the entities matching the predicate; returns the number deleted
    /// </summary>
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}

public partial class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    protected readonly NopDataContext _dataContext;
    protected readonly IServiceProvider _serviceProvider;

    public EntityRepository(NopDataContext dataContext, IServiceProvider serviceProvider)
    {
        _dataContext = dataContext;
        _serviceProvider = serviceProvider;
    }

    public virtual IQueryable<TEntity> Table => _dataContext.GetTable<TEntity>();

    public virtual async Task<TEntity> GetByIdAsync(int? id)
    {
        if (!id.HasValue || id.Value == 0)
            return null;

        return await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value);
    }

    public virtual async Task InsertAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        entity.Id = await _dataContext.InsertWithInt32IdentityAsync(entity);
    }

    public virtual async Task UpdateAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await _dataContext.UpdateAsync(entity);
    }

    public virtual async Task DeleteAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        await _dataContext.DeleteAsync(entity);

        var eventPublisher = _serviceProvider.GetService<IEventPublisher>();
        if (eventPublisher != null)
            await eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
    }

    public virtual async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);

        return await _dataContext.GetTable<TEntity>().Where(predicate).DeleteAsync();
    }
}
