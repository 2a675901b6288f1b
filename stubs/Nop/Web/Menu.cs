// Stands in for nopCommerce's admin menu (Nop.Web.Framework.Menu) and its created event (Nop.Web.Framework.Events).
using Nop.Web.Framework.Menu;

namespace Nop.Web.Framework.Menu
{
    /// <summary>
    /// An item of the admin menu
    /// </summary>
    public partial class AdminMenuItem
    {
        public string SystemName { get; set; }

        public string Title { get; set; }

        public string Url { get; set; }

        public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();

        public string IconClass { get; set; }

        public bool Visible { get; set; }

        public IList<string> PermissionNames { get; set; } = new List<string>();

        /// <summary>
        /// Finds the item with the system name among this item and its descendants
        /// </summary>
        public AdminMenuItem GetItemBySystemName(string systemName)
        {
            if (string.IsNullOrEmpty(systemName))
                return null;

            if (SystemName == systemName)
                return this;

            foreach (var child in ChildNodes)
            {
                var item = child.GetItemBySystemName(systemName);
                if (item != null)
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Inserts the item after the descendant with the system name; false when there is none
        /// </summary>
        public bool InsertAfter(string systemName, AdminMenuItem menuItem)
        {
            var index = ChildNodes.ToList().FindIndex(child => child.SystemName == systemName);
            if (index >= 0)
            {
                ChildNodes.Insert(index + 1, menuItem);
                return true;
            }

            return ChildNodes.Any(child => child.InsertAfter(systemName, menuItem));
        }
    }
}

namespace Nop.Web.Framework.Events
{
    /// <summary>
    /// Published after the admin menu has been built
    /// </summary>
    public partial class AdminMenuCreatedEvent
    {
        public AdminMenuCreatedEvent(AdminMenuItem rootMenuItem)
        {
            RootMenuItem = rootMenuItem;
        }

        public AdminMenuItem RootMenuItem { get; }
    }
}
