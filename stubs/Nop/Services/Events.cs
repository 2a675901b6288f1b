// Stands in for nopCommerce's Nop.Services.Events (event consumers and the event publisher).
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using Nop.Core.Events;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Services.Events;

/// <summary>
/// Handles events of one type; every registered consumer of an event is called when it is published
/// </summary>
public partial interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

/// <summary>
/// Resolves every IConsumer&lt;TEvent&gt; registered in the current scope and awaits each one in turn;
/// a failing consumer is logged and the others still run; the consumers of a plug-in that is not installed are skipped
/// </summary>
public partial class EventPublisher : IEventPublisher
{
    protected readonly IServiceProvider _serviceProvider;

    public EventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    protected virtual async Task<bool> IsInstalledAsync(Assembly assembly)
    {
        var registry = _serviceProvider.GetService<PluginRegistry>();
        var pluginService = _serviceProvider.GetService<IPluginService>();
        if (registry is null || pluginService is null)
            return true;

        foreach (var (systemName, plugin) in registry.Plugins)
        {
            if (plugin.PluginType.Assembly != assembly)
                continue;

            var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName);

            return descriptor?.Installed == true;
        }

        //not a plug-in's consumer
        return true;
    }

    public virtual async Task PublishAsync<TEvent>(TEvent @event)
    {
        var consumers = _serviceProvider.GetServices<IConsumer<TEvent>>().ToList();

        foreach (var consumer in consumers)
        {
            if (!await IsInstalledAsync(consumer.GetType().Assembly))
                continue;

            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                var logger = _serviceProvider.GetService<ILogger>();
                if (logger == null)
                    throw;

                await logger.ErrorAsync($"Event consumer {consumer.GetType().FullName} failed: {exception.Message}", exception);
            }
        }
    }
}
