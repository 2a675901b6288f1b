// Stands in for nopCommerce's Nop.Core.Configuration.ISettings marker.
namespace Nop.Core.Configuration;

/// <summary>
/// Marks a class whose public properties are stored as settings (key "classname.propertyname")
/// </summary>
public partial interface ISettings
{
}
