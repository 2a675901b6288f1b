// Stands in for nopCommerce's Nop.Core.Infrastructure engine (EngineContext.Current.Resolve<T>()).
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>
/// Resolves services from the application's service provider: the current request scope when there is one,
/// otherwise the root provider
/// </summary>
public partial interface IEngine
{
    T Resolve<T>() where T : class;

    object Resolve(Type type);
}

public partial class NopEngine : IEngine
{
    protected readonly IServiceProvider _serviceProvider;

    public NopEngine(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    protected virtual IServiceProvider GetServiceProvider()
    {
        var accessor = _serviceProvider.GetService<IHttpContextAccessor>();

        return accessor?.HttpContext?.RequestServices ?? _serviceProvider;
    }

    public virtual T Resolve<T>() where T : class
    {
        return (T)Resolve(typeof(T));
    }

    public virtual object Resolve(Type type)
    {
        return GetServiceProvider().GetService(type);
    }
}

public static partial class EngineContext
{
    private static IEngine _current;

    /// <summary>
    /// The engine set by UseNopStandIn; throws when the stand-in has not been set up
    /// </summary>
    public static IEngine Current => _current ?? throw new NopException("EngineContext is not initialized; call UseNopStandIn() first");

    /// <summary>
    /// Sets the engine backed by the application's root service provider
    /// </summary>
    public static IEngine Create(IServiceProvider serviceProvider)
    {
        return _current = new NopEngine(serviceProvider);
    }
}
