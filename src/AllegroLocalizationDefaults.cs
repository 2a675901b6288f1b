namespace MelveVo.Plugin.Marketplace.Allegro;

/// <summary>
/// Messages stored on listings and returned to the administrator
/// </summary>
public static class AllegroLocalizationDefaults
{
    public static string ErrorStatusCheckTimeout => "Allegro did not finish the offer operation in time";

    public static string ErrorOfferNotFound => "Allegro offer was not found";

    public static string ErrorStatusNotRefreshed => "Allegro offer status was not refreshed";

    public static string ShippingRatesIdMissing => "No shipping rates selected for the account";

    public static string ErrorAccountNotFound => "Allegro account was not found";
}
