// Stands in for nopCommerce's Nop.Core.Events entity events.
namespace Nop.Core.Events;

/// <summary>
/// Published after an entity has been deleted
/// </summary>
public partial class EntityDeletedEvent<T> where T : BaseEntity
{
    public EntityDeletedEvent(T entity)
    {
        Entity = entity;
    }

    public T Entity { get; }
}
