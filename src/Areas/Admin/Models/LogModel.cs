/*
 * Carries one log entry to the admin grid, pairing raw ids with the display texts that the log
 * controller fills in.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

/// <summary>
/// Represents a log entry model
/// </summary>
public record LogModel : BaseNopEntityModel
{
    #region Properties

    public int AccountId { get; set; }

    /// <summary>
    /// May be null when the entry's account is not among the accounts loaded for the grid.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Account")]
    public string AccountName { get; set; }

    public int StoreId { get; set; }

    /// <summary>
    /// LogTypeId and LogLevelId keep the numeric values, while LogType and LogLevel hold the
    /// localized names.
    /// </summary>
    public int LogTypeId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.LogType")]
    public string LogType { get; set; }

    public int LogLevelId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.LogLevel")]
    public string LogLevel { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.OrderId")]
    public int OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.ProductId")]
    public int ProductId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Sku")]
    public string Sku { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Message")]
    public string Message { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.Details")]
    public string Details { get; set; }

    /// <summary>
    /// Already converted from the stored UTC time to the administrator's time.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Log.CreatedOn")]
    public DateTime CreatedOn { get; set; }

    #endregion
}
