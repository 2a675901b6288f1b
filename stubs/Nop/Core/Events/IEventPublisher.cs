// Stands in for nopCommerce's Nop.Core.Events.IEventPublisher.
namespace Nop.Core.Events;

/// <summary>
/// Publishes an event to every registered consumer of it
/// </summary>
public partial interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}
