// Stands in for nopCommerce's model attributes: NopResourceDisplayName (Nop.Web.Framework.Mvc.ModelBinding) and
// NoTrim (Nop.Web.Framework.Mvc).
using System.ComponentModel;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// Display name read from the locale resource with the key
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Field)]
    public sealed partial class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName
        {
            get
            {
                try
                {
                    var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

                    return localizationService?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
                }
                catch (Exception exception) when (exception is Nop.Core.NopException or InvalidOperationException or ObjectDisposedException)
                {
                    return ResourceKey;
                }
            }
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>
    /// Marks a string property whose posted value is bound as it is (not trimmed)
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class NoTrimAttribute : Attribute
    {
    }
}
