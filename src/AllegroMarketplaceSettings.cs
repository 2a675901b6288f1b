using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Marketplace.Allegro;

/// <summary>
/// Represents the plugin settings
/// </summary>
public class AllegroMarketplaceSettings : ISettings
{
    /// <summary>
    /// Gets or sets a value indicating whether to write debug information to the plugin log file
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the licence serial number
    /// </summary>
    public string SerialNumber { get; set; }

    /// <summary>
    /// Gets or sets the store URL the licence is bound to
    /// </summary>
    public string StoreUrl { get; set; }

    /// <summary>
    /// Gets or sets the end of the trial period (set at install)
    /// </summary>
    public DateTime? TrialPeriodEndUtc { get; set; }

    /// <summary>
    /// Gets or sets how shop products are matched to Allegro catalog products
    /// </summary>
    public ProductMatchMode ProductMatchMode { get; set; }

    /// <summary>
    /// Gets or sets which entries are written to the integration log
    /// </summary>
    public IntegrationLogMode LogMode { get; set; }

    /// <summary>
    /// Gets or sets the number of days log entries are kept (0 - kept for ever)
    /// </summary>
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Gets or sets the number of days buyers' personal data is kept (0 - kept for ever)
    /// </summary>
    public int PiiRetentionDays { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of attempts for a failed operation
    /// </summary>
    public int MaxAttempts { get; set; }

    /// <summary>
    /// Gets or sets the number of listings uploaded per task run and account
    /// </summary>
    public int ListingsPerRun { get; set; }

    /// <summary>
    /// Gets or sets the number of price/quantity updates per task run and account
    /// </summary>
    public int PriceQuantityPerRun { get; set; }
}
