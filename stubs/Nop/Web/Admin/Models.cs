// Stands in for nopCommerce's admin models: system warnings (Nop.Web.Areas.Admin.Models.Common) and
// the category model (Nop.Web.Areas.Admin.Models.Catalog).
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public partial record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Whether the text is HTML shown as it is
        /// </summary>
        public bool DontEncode { get; set; }
    }

    /// <summary>
    /// Published while the admin system warnings are built; consumers add to SystemWarnings
    /// </summary>
    public partial class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; set; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Areas.Admin.Models.Catalog
{
    /// <summary>
    /// The admin category edit model (passed to the category page's widget zones)
    /// </summary>
    public partial record CategoryModel : BaseNopEntityModel
    {
        public string Name { get; set; }
    }
}
