/*
 * Checks the plugin configuration form. A store URL, when given, must be an absolute http or https
 * address, and the two retention periods may not be negative. The attempt limit and both per-run
 * batch sizes must be at least 1. Each failing rule reports its own localized message.
 */
using System;
using FluentValidation;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Validators
{
    /// <summary>
    /// Represents configuration model validator
    /// </summary>
    public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
    {
        #region Ctor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="localizationService">Localization service</param>
        public ConfigurationValidator(ILocalizationService localizationService)
        {
            // The When clause skips a blank URL, so an empty field passes and IsHttpUrl never sees
            // null or whitespace.
            RuleFor(model => model.StoreUrl)
                .Must(IsHttpUrl)
                .When(model => !string.IsNullOrWhiteSpace(model.StoreUrl))
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.StoreUrl.Invalid"));

            // Zero is accepted for both retention values; only negative numbers fail.
            RuleFor(model => model.LogRetentionDays)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.LogRetentionDays.Invalid"));

            RuleFor(model => model.PiiRetentionDays)
                .GreaterThanOrEqualTo(0)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.PiiRetentionDays.Invalid"));

            // This count and the two per-run sizes below start at 1, so 0 is rejected.
            RuleFor(model => model.MaxAttempts)
                .GreaterThanOrEqualTo(1)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.MaxAttempts.Invalid"));

            RuleFor(model => model.ListingsPerRun)
                .GreaterThanOrEqualTo(1)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.ListingsPerRun.Invalid"));

            RuleFor(model => model.PriceQuantityPerRun)
                .GreaterThanOrEqualTo(1)
                .WithMessageAwait(localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Allegro.Fields.PriceQuantityPerRun.Invalid"));
        }

        #endregion

        #region Utilities

        private static bool IsHttpUrl(string url)
        {
            // The value is trimmed before parsing, so surrounding spaces do not fail it. A
            // relative path fails UriKind.Absolute, and an absolute address with another scheme,
            // such as ftp, fails the scheme test.
            return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        #endregion
    }
}
