// Stands in for nopCommerce's Nop.Services.Tax.ITaxService (product prices with or without tax).
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Tax;

namespace Nop.Services.Tax;

/// <summary>
/// Prices with or without tax; the rate is TaxSettings.DefaultTaxRate for every tax category (0 for tax exempt customers)
/// </summary>
public partial interface ITaxService
{
    Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);

    Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price,
        bool includingTax, Customer customer, bool priceIncludesTax);
}

public partial class TaxService : ITaxService
{
    protected readonly TaxSettings _taxSettings;

    public TaxService(TaxSettings taxSettings)
    {
        _taxSettings = taxSettings;
    }

    public virtual Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer)
    {
        return GetProductPriceAsync(product, product?.TaxCategoryId ?? 0, price, includingTax, customer, _taxSettings.PricesIncludeTax);
    }

    public virtual Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price,
        bool includingTax, Customer customer, bool priceIncludesTax)
    {
        // Only the customer's own IsTaxExempt flag zeroes the rate in this stub, whereas
        // nopCommerce also treats tax exempt products and customer roles as exempt and takes the
        // rate from the active tax provider.
        var taxRate = customer?.IsTaxExempt == true ? decimal.Zero : _taxSettings.DefaultTaxRate;

        if (priceIncludesTax && !includingTax)
            price /= 1 + taxRate / 100;
        else if (!priceIncludesTax && includingTax)
            price *= 1 + taxRate / 100;

        return Task.FromResult((price < decimal.Zero ? decimal.Zero : price, taxRate));
    }
}
