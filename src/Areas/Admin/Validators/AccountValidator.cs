/*
 * Validates the admin account model: the constructor registers one FluentValidation rule per
 * field, and each failure message is looked up from a localization resource key. Several rules
 * only apply under conditions set by other fields, such as the HasClientSecret, ImportOrders and
 * UploadTracking flags or a filled-in city. The post code and province rules also use
 * IsDefaultCountry, which treats a blank country code the same as the default country.
 */
using System;
using System.Linq;
using FluentValidation;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Validators
{
    /// <summary>
    /// Represents account model validator
    /// </summary>
    public class AccountValidator : BaseNopValidator<AccountModel>
    {
        #region Ctor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="localizationService">Localization service</param>
        public AccountValidator(ILocalizationService localizationService)
        {
            RuleFor(model => model.Name)
                .NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.Name.Required"));

            RuleFor(model => model.StoreId)
                .GreaterThan(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.Store.Required"));

            RuleFor(model => model.ClientId)
                .NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.ClientId.Required"));

            // The secret is only required when HasClientSecret is false, so a model with that flag
            // set passes with an empty secret.
            RuleFor(model => model.ClientSecret)
                .NotEmpty()
                .When(model => !model.HasClientSecret)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.ClientSecret.Required"));

            // A blank handling time is allowed; otherwise the trimmed value must appear in
            // AllegroDefaults.HandlingTimes, so surrounding spaces do not cause a failure.
            RuleFor(model => model.HandlingTime)
                .Must(handlingTime => string.IsNullOrWhiteSpace(handlingTime) || AllegroDefaults.HandlingTimes.Contains(handlingTime.Trim()))
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.HandlingTime.Invalid"));

            // Accepts exactly two ASCII letters in either case, for example "de" or "DE"; blank
            // values skip the check because of the When clause.
            RuleFor(model => model.LocationCountryCode)
                .Matches("^[A-Za-z]{2}$")
                .When(model => !string.IsNullOrWhiteSpace(model.LocationCountryCode))
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.LocationCountryCode.Invalid"));

            // Province is required only when a city is given and the country is blank or the
            // default; then the trimmed province must be in AllegroDefaults.Provinces. With any
            // other country code, such as "DE", the rule is skipped.
            RuleFor(model => model.LocationProvince)
                .Must(province => !string.IsNullOrWhiteSpace(province) && AllegroDefaults.Provinces.Contains(province.Trim()))
                .When(model => !string.IsNullOrWhiteSpace(model.LocationCity) && IsDefaultCountry(model.LocationCountryCode))
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.LocationProvince.Invalid"));

            // Same condition as the province rule: the post code must be two digits, a hyphen and
            // three digits, for example "12-345", with no spaces around it.
            RuleFor(model => model.LocationPostCode)
                .Matches(@"^\d{2}-\d{3}$")
                .When(model => !string.IsNullOrWhiteSpace(model.LocationCity) && IsDefaultCountry(model.LocationCountryCode))
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.LocationPostCode.Invalid"));

            // A null rate is skipped; when set, both ends count, so 0 and 100 pass and 100.01
            // fails.
            RuleFor(model => model.VatRate)
                .InclusiveBetween(0m, 100m)
                .When(model => model.VatRate.HasValue)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.VatRate.Invalid"));

            RuleFor(model => model.SafetyInformation)
                .MaximumLength(AllegroDefaults.MaxSafetyInformationLength)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.SafetyInformation.Invalid"));

            // Both bounds are inclusive: -90 and 1000 pass, while -91 or 1000.5 fail.
            RuleFor(model => model.PriceMarkupPercent)
                .InclusiveBetween(-90m, 1000m)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.PriceMarkupPercent.Invalid"));

            RuleFor(model => model.QuantityReserve)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.QuantityReserve.Invalid"));

            RuleFor(model => model.MaxQuantity)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.MaxQuantity.Invalid"));

            RuleFor(model => model.DefaultQuantity)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.DefaultQuantity.Invalid"));

            // The When clause covers both validators before it, so the email is only required and
            // format-checked when order import is on or an address has been typed; with import off
            // and the field blank, nothing is checked.
            RuleFor(model => model.VirtualCustomerEmail)
                .NotEmpty()
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.VirtualCustomerEmail.Invalid"))
                .IsEmailAddress()
                .When(model => model.ImportOrders || !string.IsNullOrWhiteSpace(model.VirtualCustomerEmail))
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.VirtualCustomerEmail.Invalid"));

            // A carrier is only required when tracking upload is enabled.
            RuleFor(model => model.DefaultCarrierId)
                .NotEmpty()
                .When(model => model.UploadTracking)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Marketplace.Allegro.Account.Fields.DefaultCarrierId.Required"));
        }

        #endregion

        #region Utilities

        private static bool IsDefaultCountry(string countryCode)
        {
            // Trims the code and ignores case, so " de " matches a default of "DE"; null or
            // whitespace also counts as the default country.
            return string.IsNullOrWhiteSpace(countryCode) || string.Equals(countryCode.Trim(), AllegroDefaults.DefaultLocationCountryCode, StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion
    }
}
