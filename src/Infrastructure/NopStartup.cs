/*
 * Registers the plugin's services with the nopCommerce dependency container at startup. These are
 * a typed HTTP client for AllegroHttpClient, scoped service, builder and model factory classes,
 * transient validators for the account and configuration models, the plugin class itself and a
 * logger. Configure adds no middleware.
 */
using System.Net.Http;
using FluentValidation;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Validators;
using MelveVo.Plugin.Marketplace.Allegro.Logger;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Marketplace.Allegro.Infrastructure;

public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // The typed client goes through WithProxy and then has automatic redirects turned off, so
        // 3xx responses reach AllegroHttpClient instead of being followed. This applies only when
        // the primary handler is an HttpClientHandler; other handler types are left as they are.
        services.AddHttpClient<AllegroHttpClient>()
                .WithProxy()
                .ConfigurePrimaryHttpMessageHandler((handler, _) =>
                {
                    if (handler is HttpClientHandler httpHandler)
                        httpHandler.AllowAutoRedirect = false;
                });

        services.AddScoped<AllegroManager>();
        services.AddScoped<AllegroAccountService>();
        services.AddScoped<AllegroListingService>();
        services.AddScoped<AllegroOrderService>();
        services.AddScoped<AllegroLogService>();
        services.AddScoped<AllegroListingBuilder>();
        services.AddScoped<AllegroModelFactory>();

        services.AddTransient<IValidator<AccountModel>, AccountValidator>();
        services.AddTransient<IValidator<ConfigurationModel>, ConfigurationValidator>();

        services.AddScoped<AllegroMarketplacePlugin>();

        // A factory lambda builds a new ZENDATRALogger(true) once per scope.
        services.AddScoped(_ => new ZENDATRALogger(true));
    }

    public void Configure(IApplicationBuilder application) { }

    /// <summary>
    /// nopCommerce runs startups in ascending Order, so this one runs after those with lower
    /// values.
    /// </summary>
    public int Order => 3000;
}
