/*
 * Carries the plugin's admin settings form data: licence data, mode choices stored as integer ids
 * beside their option lists, numeric limits, account counts, task status rows and panel-hiding
 * flags. Labelled properties take their captions from resource keys through
 * NopResourceDisplayName, and the rest get no localized label from this attribute.
 */
using Nop.Web.Framework.Models;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

public partial record ConfigurationModel : BaseNopModel
{
    /// <summary>
    /// Starts the three lists empty so a view can enumerate them before any options or task rows
    /// are added. String properties still start as null.
    /// </summary>
    public ConfigurationModel()
    {
        AvailableProductMatchModes = new List<SelectListItem>();
        AvailableLogModes = new List<SelectListItem>();
        ScheduleTasks = new List<ScheduleTaskInfoModel>();
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Settings.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Settings.StoreUrl")]
    public string StoreUrl { get; set; }

    public LicenseStatus LicenseStatus { get; set; }

    public string? TrialPeriodEnd { get; set; }

    /// <summary>
    /// Binds the value of the chosen AvailableProductMatchModes item, so each option's value must
    /// be an integer string.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.ProductMatchMode")]
    public int ProductMatchModeId { get; set; }

    public IList<SelectListItem> AvailableProductMatchModes { get; set; }

    /// <summary>
    /// Works the same way as ProductMatchModeId, but is paired with AvailableLogModes.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.LogMode")]
    public int LogModeId { get; set; }

    public IList<SelectListItem> AvailableLogModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.PiiRetentionDays")]
    public int PiiRetentionDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.MaxAttempts")]
    public int MaxAttempts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.ListingsPerRun")]
    public int ListingsPerRun { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.PriceQuantityPerRun")]
    public int PriceQuantityPerRun { get; set; }

    public int AccountCount { get; set; }

    public int ActiveAccountCount { get; set; }

    public IList<ScheduleTaskInfoModel> ScheduleTasks { get; set; }

    /// <summary>
    /// Each flag is independent, so any mix of panels can be hidden.
    /// </summary>
    public bool HideGeneralBlock { get; set; }
    public bool HideTasksBlock { get; set; }
    public bool HideLicenseBlock { get; set; }
}
