// Stands in for nopCommerce's Nop.Core.Domain.Localization entities.
namespace Nop.Core.Domain.Localization;

public partial class Language : BaseEntity
{
    public string Name { get; set; }

    public string LanguageCulture { get; set; }

    public string UniqueSeoCode { get; set; }

    public bool LimitedToStores { get; set; }

    public bool Published { get; set; }

    /// <summary>
    /// Unlike nopCommerce's Language, this stub has no Rtl or DefaultCurrencyId.
    /// </summary>
    public int DisplayOrder { get; set; }
}

public partial class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }

    public string ResourceName { get; set; }

    public string ResourceValue { get; set; }
}
