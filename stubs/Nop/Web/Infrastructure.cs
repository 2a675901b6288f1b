// Stands in for nopCommerce's Nop.Web.Framework.Infrastructure (admin widget zones), its HTTP client extension
// (Nop.Web.Framework.Infrastructure.Extensions) and route provider contract (Nop.Web.Framework.Mvc.Routing).
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Web.Framework.Infrastructure
{
    /// <summary>
    /// Widget zones of admin pages
    /// </summary>
    public static partial class AdminWidgetZones
    {
        public static string CategoryDetailsBlock => "admin_category_details_block";

        public static string ProductDetailsBlock => "admin_product_details_block";

        public static string OrderDetailsBlock => "admin_order_details_block";
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static partial class HttpClientBuilderExtensions
    {
        /// <summary>
        /// Proxy settings are the host's: the stand-in has none, so the client gets a plain HttpClientHandler as its
        /// primary handler, as the host's proxy setting gives it
        /// </summary>
        public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder)
        {
            return httpClientBuilder.ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.HttpClientHandler());
        }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    /// <summary>
    /// Registers routes (higher priority first)
    /// </summary>
    public partial interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

        int Priority { get; }
    }
}
