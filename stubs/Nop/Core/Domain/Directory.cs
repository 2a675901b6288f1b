// Stands in for nopCommerce's Nop.Core.Domain.Directory entities and settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public partial class Country : BaseEntity
{
    public string Name { get; set; }

    public string TwoLetterIsoCode { get; set; }

    public string ThreeLetterIsoCode { get; set; }

    public bool Published { get; set; }
}

public partial class Currency : BaseEntity
{
    public string Name { get; set; }

    public string CurrencyCode { get; set; }

    public decimal Rate { get; set; }

    public bool Published { get; set; }

    public int DisplayOrder { get; set; }
}

public partial class CurrencySettings : ISettings
{
    /// <summary>
    /// nopCommerce's CurrencySettings holds more, such as PrimaryExchangeRateCurrencyId; this stub
    /// keeps only this one.
    /// </summary>
    public int PrimaryStoreCurrencyId { get; set; }
}
