// Example host: the event publisher of the host - calls every registered IConsumer<T> of the event, except the
// consumers of a plug-in that is not installed (as the shop skips the consumers of uninstalled plug-ins).
using System.Reflection;
using Nop.Core.Events;
using Nop.Services.Events;
using Nop.Services.Plugins;

namespace Example.Infrastructure;

public class HostEventPublisher : IEventPublisher
{
    private readonly IServiceProvider _serviceProvider;

    public HostEventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    private async Task<bool> IsInstalledAsync(Assembly assembly)
    {
        var registry = _serviceProvider.GetRequiredService<PluginRegistry>();
        var pluginService = _serviceProvider.GetRequiredService<IPluginService>();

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

    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>().ToList())
        {
            if (!await IsInstalledAsync(consumer.GetType().Assembly))
                continue;

            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                await _serviceProvider.GetRequiredService<Nop.Services.Logging.ILogger>()
                    .ErrorAsync($"Event consumer {consumer.GetType().FullName} failed: {exception.Message}", exception);
            }
        }
    }
}
