// Stands in for nopCommerce's Nop.Core.Infrastructure file provider (INopFileProvider.MapPath).
namespace Nop.Core.Infrastructure;

/// <summary>
/// File access relative to the application's content root
/// </summary>
public partial interface INopFileProvider
{
    /// <summary>
    /// Maps a virtual path ("~/Plugins/x.log") to a physical path under the content root
    /// </summary>
    string MapPath(string path);
}

public partial class NopFileProvider : INopFileProvider
{
    public NopFileProvider(string contentRootPath)
    {
        Root = Path.GetFullPath(contentRootPath);
    }

    public string Root { get; }

    public virtual string MapPath(string path)
    {
        path = (path ?? string.Empty).Replace("~/", string.Empty).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);

        return Path.Combine(Root, path);
    }
}
