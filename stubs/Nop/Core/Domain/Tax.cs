// Stands in for nopCommerce's Nop.Core.Domain.Tax settings and enums.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax;

public enum TaxDisplayType
{
    IncludingTax = 0,
    ExcludingTax = 10
}

public partial class TaxSettings : ISettings
{
    public TaxDisplayType TaxDisplayType { get; set; }

    /// <summary>
    /// Whether catalog prices are entered including tax
    /// </summary>
    public bool PricesIncludeTax { get; set; }

    /// <summary>
    /// Tax rate (percent) applied to every tax category
    /// </summary>
    public decimal DefaultTaxRate { get; set; } = 23;
}
