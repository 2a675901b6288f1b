// Stands in for nopCommerce's Nop.Services.Orders (order service, order processing, custom order numbers).
using LinqToDB;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Data;

namespace Nop.Services.Orders;

public partial interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);

    Task InsertOrderAsync(Order order);

    Task UpdateOrderAsync(Order order);

    Task InsertOrderItemAsync(OrderItem orderItem);

    Task InsertOrderNoteAsync(OrderNote orderNote);
}

public partial class OrderService : IOrderService
{
    protected readonly IRepository<Order> _orderRepository;
    protected readonly IRepository<OrderItem> _orderItemRepository;
    protected readonly IRepository<OrderNote> _orderNoteRepository;

    public OrderService(IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
    }

    public virtual async Task<Order> GetOrderByIdAsync(int orderId)
    {
        return await _orderRepository.GetByIdAsync(orderId);
    }

    public virtual async Task InsertOrderAsync(Order order)
    {
        await _orderRepository.InsertAsync(order);
    }

    public virtual async Task UpdateOrderAsync(Order order)
    {
        await _orderRepository.UpdateAsync(order);
    }

    public virtual async Task InsertOrderItemAsync(OrderItem orderItem)
    {
        await _orderItemRepository.InsertAsync(orderItem);
    }

    public virtual async Task InsertOrderNoteAsync(OrderNote orderNote)
    {
        await _orderNoteRepository.InsertAsync(orderNote);
    }
}

public partial interface IOrderProcessingService
{
    /// <summary>
    /// Cancels the order: status Cancelled, a note, OrderStatusChangedEvent published
    /// </summary>
    Task CancelOrderAsync(Order order, bool notifyCustomer);
}

public partial class OrderProcessingService : IOrderProcessingService
{
    protected readonly IEventPublisher _eventPublisher;
    protected readonly IOrderService _orderService;

    public OrderProcessingService(IEventPublisher eventPublisher, IOrderService orderService)
    {
        _eventPublisher = eventPublisher;
        _orderService = orderService;
    }

    /// <summary>
    /// The notifyCustomer argument is ignored here. nopCommerce's cancellation can send the
    /// customer a cancellation message, return the items' stock to inventory and cancel recurring
    /// payments; this stub does none of these.
    /// </summary>
    public virtual async Task CancelOrderAsync(Order order, bool notifyCustomer)
    {
        ArgumentNullException.ThrowIfNull(order);

        // An order that is already cancelled returns here without an error. nopCommerce throws,
        // because its check for whether an order can be cancelled refuses a cancelled order.
        if (order.OrderStatus == OrderStatus.Cancelled)
            return;

        var previousOrderStatus = order.OrderStatus;
        order.OrderStatus = OrderStatus.Cancelled;
        await _orderService.UpdateOrderAsync(order);

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = $"Order status has been changed to {OrderStatus.Cancelled}",
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });

        await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previousOrderStatus));
    }
}

public partial interface ICustomNumberFormatter
{
    /// <summary>
    /// Makes the custom number of an order (its Id)
    /// </summary>
    string GenerateOrderCustomNumber(Order order);
}

public partial class CustomNumberFormatter : ICustomNumberFormatter
{
    public virtual string GenerateOrderCustomNumber(Order order)
    {
        // Always the bare Id here. nopCommerce builds the number from the custom order number mask
        // in its order settings, and its default mask, {ID}, gives the same result.
        return order.Id.ToString();
    }
}
