// Stands in for nopCommerce's Nop.Core.Infrastructure.INopStartup.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>
/// Configures services and the middleware pipeline for a part of the application (a plug-in)
/// </summary>
public partial interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    void Configure(IApplicationBuilder application);

    /// <summary>
    /// Order of the startup (lower first)
    /// </summary>
    int Order { get; }
}
