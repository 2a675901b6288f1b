// Example host: the models of the host's plain admin pages (product, category, order, schedule task, plugin).
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Services.Plugins;
using Nop.Web.Framework.Models;

namespace Example.Areas.Admin.Models;

public partial record ProductModel : BaseNopEntityModel
{
    public string Name { get; set; }
    public string ShortDescription { get; set; }
    public string FullDescription { get; set; }
    public string Sku { get; set; }
    public string Gtin { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public decimal Price { get; set; }
    public int StockQuantity { get; set; }
    public decimal Weight { get; set; }
    /// <summary>
    /// A new product form starts out published.
    /// </summary>
    public bool Published { get; set; } = true;
    /// <summary>
    /// Holds the selected category ids from the form or the mapping table; SaveCategoriesAsync also
    /// accepts null.
    /// </summary>
    public List<int> CategoryIds { get; set; } = new();
    /// <summary>
    /// AvailableCategories and PictureUrls are filled by PrepareAsync for display only.
    /// </summary>
    public IList<Category> AvailableCategories { get; set; } = new List<Category>();
    public IList<string> PictureUrls { get; set; } = new List<string>();
}

public partial record OrderModel : BaseNopEntityModel
{
    public Order Order { get; set; }
    /// <summary>
    /// Pairs each order item with a display name: the product name, or "#" and the product id.
    /// </summary>
    public IList<(OrderItem Item, string ProductName)> Items { get; set; } = new List<(OrderItem, string)>();
    /// <summary>
    /// Shipments and notes are filled in ascending Id order.
    /// </summary>
    public IList<Shipment> Shipments { get; set; } = new List<Shipment>();
    public IList<OrderNote> Notes { get; set; } = new List<OrderNote>();
}

public partial record ScheduleTaskListModel : BaseNopModel
{
    /// <summary>
    /// Filled with hidden tasks included.
    /// </summary>
    public IList<ScheduleTask> Tasks { get; set; } = new List<ScheduleTask>();
}

public partial record PluginListModel : BaseNopModel
{
    /// <summary>
    /// ConfigurationUrl is null when the plug-in is not installed.
    /// </summary>
    public IList<(PluginDescriptor Descriptor, string ConfigurationUrl)> Plugins { get; set; } = new List<(PluginDescriptor, string)>();
}
