// Example host: makes the plug-in's compiled Razor views reachable under the path a nopCommerce host
// deploys a plug-in to ("~/Plugins/{plug-in folder}/..."), beside their own project paths.
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Razor.Compilation;
using Microsoft.AspNetCore.Razor.Hosting;

namespace Example.Infrastructure;

public class PluginViewsFeatureProvider : IApplicationFeatureProvider<ViewsFeature>
{
    private readonly Assembly _assembly;
    private readonly string _prefix;

    public PluginViewsFeatureProvider(Assembly assembly, string pluginFolder)
    {
        _assembly = assembly;
        _prefix = "/Plugins/" + pluginFolder;
    }

    public void PopulateFeature(IEnumerable<ApplicationPart> parts, ViewsFeature feature)
    {
        foreach (var descriptor in feature.ViewDescriptors.Where(d => d.Item?.Type.Assembly == _assembly).ToList())
        {
            var path = _prefix + descriptor.RelativePath;
            if (feature.ViewDescriptors.Any(d => string.Equals(d.RelativePath, path, StringComparison.OrdinalIgnoreCase)))
                continue;

            feature.ViewDescriptors.Add(new CompiledViewDescriptor(new AliasedItem(descriptor.Item, path)));
        }
    }

    /// <summary>
    /// The same compiled view under another path
    /// </summary>
    private class AliasedItem : RazorCompiledItem
    {
        private readonly RazorCompiledItem _item;

        public AliasedItem(RazorCompiledItem item, string identifier)
        {
            _item = item;
            Identifier = identifier;
        }

        public override string Identifier { get; }

        public override string Kind => _item.Kind;

        public override IReadOnlyList<object> Metadata => _item.Metadata;

        public override Type Type => _item.Type;
    }
}
