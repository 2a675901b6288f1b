// Stands in for nopCommerce's Nop.Core.Domain.Common entities and settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common;

public partial class Address : BaseEntity
{
    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    public string Company { get; set; }

    public int? CountryId { get; set; }

    public int? StateProvinceId { get; set; }

    public string County { get; set; }

    public string City { get; set; }

    public string Address1 { get; set; }

    public string Address2 { get; set; }

    public string ZipPostalCode { get; set; }

    public string PhoneNumber { get; set; }

    public string FaxNumber { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public partial class GenericAttribute : BaseEntity
{
    public int EntityId { get; set; }

    public string KeyGroup { get; set; }

    public string Key { get; set; }

    public string Value { get; set; }

    public int StoreId { get; set; }

    public DateTime? CreatedOrUpdatedDateUTC { get; set; }
}

public partial class AddressSettings : ISettings
{
    /// <summary>
    /// Each flag starts true here through its initializer, whereas nopCommerce's class sets no
    /// initial values and takes them from the stored settings.
    /// </summary>
    public bool CompanyEnabled { get; set; } = true;

    public bool StreetAddressEnabled { get; set; } = true;

    public bool StreetAddress2Enabled { get; set; } = true;

    public bool ZipPostalCodeEnabled { get; set; } = true;

    public bool CityEnabled { get; set; } = true;

    public bool CountryEnabled { get; set; } = true;

    public bool PhoneEnabled { get; set; } = true;
}
