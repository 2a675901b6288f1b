/*
 * Persisted log record tagged with account, store, type and level, plus order id, product id and
 * SKU references. It carries a short message and a longer details text.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Allegro.Domain;

public class AllegroLog : BaseEntity
{
    public int AccountId { get; set; }

    public int StoreId { get; set; }

    public int LogTypeId { get; set; }

    /// <summary>
    /// Type and level are int columns exposed through enum views. The views cast in both directions
    /// without range checks.
    /// </summary>
    public AllegroLogType LogType
    {
        get => (AllegroLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    public int LogLevelId { get; set; }

    public AllegroLogLevel LogLevel
    {
        get => (AllegroLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }

    public int OrderId { get; set; }

    public int ProductId { get; set; }

    public string Sku { get; set; }

    public string Message { get; set; }
    
    public string Details { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
