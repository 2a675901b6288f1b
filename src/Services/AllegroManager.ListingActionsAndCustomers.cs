/*
 * Admin actions on marketplace listings, plus helpers that turn checkout form data into store
 * entities. The upload, refresh and remove actions each check the license and group the listings
 * by account before delegating per listing. Each fills an AllegroRunResult with its counters and
 * errors. Upload also takes the shared offer gate, so it cannot overlap another offer run. The
 * parsing helpers read amounts and dates with the invariant culture and return 0 or null when
 * parsing fails. The customer, language and address helpers are used when building store orders.
 */
using System.Globalization;
using FluentValidation;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;

using NopCustomerDefaults = Nop.Core.Domain.Customers.NopCustomerDefaults;

namespace MelveVo.Plugin.Marketplace.Allegro.Services
{
    public partial class AllegroManager
    {
        #region Admin operations

        public virtual async Task<AllegroRunResult> UploadListingsNowAsync(IList<int> listingIds)
        {
            // Skipped-product marker rows are excluded before anything is touched.
            var result = new AllegroRunResult();
            var listings = (await _listingService.GetListingsByIdsAsync(listingIds))
                .Where(listing => !IsSkippedProductMarker(listing))
                .ToList();
            // Listings are reset to Pending with a fresh retry state before the limit, license and
            // gate checks. If this call returns early, they stay queued.
            foreach (var listing in listings)
            {
                ResetRemovedListing(listing);
                listing.Status = AllegroListingStatus.Pending;
                listing.Attempts = 0;
                listing.NextAttemptOnUtc = null;
                await _listingService.UpdateListingAsync(listing);
            }

            if (!listings.Any())
            {
                return result;
            }

            // Over the limit, the whole batch is counted as skipped and nothing is uploaded. The
            // refresh and remove actions instead truncate to the limit.
            if (listings.Count > AllegroDefaults.MaxRowsPerAdminRequest)
            {
                result.Skipped = listings.Count;
                return result;
            }

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            // Waits a bounded time for the gate that is shared with the other offer runs. On
            // timeout, IsBusy is set and nothing is sent.
            if (!await offerGate.WaitAsync(AllegroDefaults.ManualRunWait))
            {
                result.IsBusy = true;
                return result;
            }

            try
            {
                foreach (var (account, group) in await GroupByAccountAsync(listings))
                {
                    // An account without a shipping rates id cannot publish offers. Its group is
                    // reported as an error and skipped, and the other accounts continue.
                    if (string.IsNullOrWhiteSpace(account.ShippingRatesId))
                    {
                        result.Errors.Add($"{account.Name}: ŕadnych cenników dostawy (najpierw odśwież konta).");
                        continue;
                    }

                    await SynchronizeListingsAsync(account, group, true, result);
                }
            }
            finally
            {
                // Releasing in finally keeps the gate usable even if a synchronization throws.
                offerGate.Release();
            }

            return result;
        }

        public virtual async Task<AllegroRunResult> UploadProductNowAsync(int accountId, int productId)
        {
            // Enqueue errors are collected first but appended after the upload result. If
            // enqueueing created no listing, the upload returns an empty result carrying only
            // these errors.
            var (_, errors) = await EnqueueProductsAsync(accountId, new List<int> { productId });
            var listings = await _listingService.GetListingsByProductAsync(productId, accountId);
            var result = await UploadListingsNowAsync(listings.Select(listing => listing.Id).ToList());
            foreach (var error in errors)
            {
                result.Errors.Add(error);
            }

            return result;
        }

        public virtual async Task<AllegroRunResult> RefreshListingsNowAsync(IList<int> listingIds)
        {
            var result = new AllegroRunResult();
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            // Only listings that already have an offer id can be refreshed. The rest are cut to
            // the admin row limit.
            var candidates = (await _listingService.GetListingsByIdsAsync(listingIds))
                .Where(listing => !string.IsNullOrEmpty(listing.OfferId))
                .Take(AllegroDefaults.MaxRowsPerAdminRequest)
                .ToList();
            // Skipped counts requested ids minus candidates. It therefore includes ids that were
            // not found, listings without an offer, and rows beyond the limit. For example, 5 ids
            // with 2 lacking an offer gives Skipped 2.
            result.Skipped = listingIds.Count - candidates.Count;

            foreach (var (account, group) in await GroupByAccountAsync(candidates))
            {
                foreach (var listing in group)
                {
                    result.Processed++;
                    // An empty string from the per-listing call means success. Any text is treated
                    // as a failure.
                    if (string.IsNullOrEmpty(await RefreshListingAsync(account, listing)))
                    {
                        result.Succeeded++;
                    }
                    else
                    {
                        result.Failed++;
                    }
                }
            }

            return result;
        }

        public virtual async Task<AllegroRunResult> RemoveListingsAsync(IList<int> listingIds)
        {
            var result = new AllegroRunResult();
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var listings = await _listingService.GetListingsByIdsAsync(listingIds);
            var toRemove = listings
                .Where(listing => listing.Status != AllegroListingStatus.Removed && !IsSkippedProductMarker(listing))
                .Take(AllegroDefaults.MaxRowsPerAdminRequest)
                .ToList();
            // Unlike refresh, Skipped is based on the listings actually found. Ids that did not
            // resolve to a listing are not counted.
            result.Skipped = listings.Count - toRemove.Count;

            foreach (var (account, group) in await GroupByAccountAsync(toRemove))
            {
                foreach (var listing in group)
                {
                    result.Processed++;
                    if (string.IsNullOrEmpty(await RemoveListingAsync(account, listing)))
                    {
                        result.Succeeded++;
                    }
                    else
                    {
                        result.Failed++;
                    }
                }
            }

            return result;
        }

        public virtual async Task<int> SetCategoryAsync(int accountId, int productId, string? allegroCategoryId)
        {
            // A blank category id clears the override. Otherwise the trimmed id is stored, cut to
            // 50 characters. The returned count is the number of non-marker listings updated.
            allegroCategoryId = string.IsNullOrWhiteSpace(allegroCategoryId) ? null : allegroCategoryId.Trim();
            var listings = (await _listingService.GetListingsByProductAsync(productId, accountId))
                .Where(listing => !IsSkippedProductMarker(listing))
                .ToList();
            foreach (var listing in listings)
            {
                listing.CategoryOverride = CommonHelper.EnsureMaximumLength(allegroCategoryId, 50);
                await _listingService.UpdateListingAsync(listing);
            }

            return listings.Count;
        }

        #endregion

        #region Mapping helpers

        /// <summary>
        /// A missing or unparsable amount becomes 0, not an error.
        /// </summary>
        protected static decimal ParseAmount(Money? money) =>
            decimal.TryParse(money?.Amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0;

        protected static decimal? ParseRate(string rate) =>
            decimal.TryParse(rate, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;

        /// <summary>
        /// A string without an offset is read as UTC, and one with an offset is converted to UTC.
        /// Unparsable input yields null.
        /// </summary>
        protected static DateTime? ParseDate(string? value) =>
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : null;
        /// <summary>
        /// Returns the earliest parsable purchase time among the line items. It is null when there
        /// are no line items or none of them parses.
        /// </summary>
        protected static DateTime? GetBoughtAt(CheckoutForm form)
        {
            return form.LineItems?.Select(item => ParseDate(item.BoughtAt)).Where(date => date != null)
                .Min();
        }
        protected static bool IsFulfillmentOrder(CheckoutForm form) =>
            string.Equals(form.Fulfillment?.Provider?.Id, AllegroDefaults.ProviderAllegro, StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Both "sent" and "picked up" fulfillment states count as shipped, compared
        /// case-insensitively.
        /// </summary>
        protected static bool IsSentStatus(string? fulfillmentStatus) => 
            string.Equals(fulfillmentStatus, AllegroDefaults.FulfillmentSent, StringComparison.InvariantCultureIgnoreCase)
            || string.Equals(fulfillmentStatus, AllegroDefaults.FulfillmentPickedUp, StringComparison.InvariantCultureIgnoreCase);

        #endregion
        #region Customer, language and address

        protected virtual async Task<bool> IsAllegroCustomerAsync(Customer customer) =>
            await _customerService.IsInCustomerRoleAsync(customer, AllegroDefaults.CustomerRoleSystemName, false);

        /// <summary>
        /// Zwraca klienta Allegro o podanym adresie e-mail (przywracając usuniętego) albo tworzy nowego zarejestrowanego
        /// klienta z rolą Allegro i losowym hasłem. Istniejący klient spoza roli Allegro powoduje wyjątek.
        /// </summary>
        protected virtual async Task<Customer> GetOrCreateCustomerAsync(string email, int storeId)
        {
            // An existing customer with this email is reused only if it already has the
            // marketplace role. Reuse also undeletes a soft-deleted customer.
            email = email.Trim();
            var customer = await _customerService.GetCustomerByEmailAsync(email);
            if (customer != null)
            {
                if (!await IsAllegroCustomerAsync(customer))
                {
                    throw new NopException(
                        $"Allegro nie tworzy predefiniowanego customera o adresie {email}. Usuń lub pomiń istniejącego customera (#{customer.Id}) i spróbuj ponownie lub ustaw zamęczenia.");
                }

                if (customer.Deleted)
                {
                    customer.Deleted = false;
                    await _customerService.UpdateCustomerAsync(customer);
                }

                return customer;
            }
            var now = DateTime.UtcNow;
            customer = new Customer
            {
                CustomerGuid = Guid.NewGuid(),
                Email = email,
                Username = email,
                VendorId = 0,
                AdminComment = AllegroDefaults.CustomerMark,
                IsTaxExempt = false,
                Active = true,
                CreatedOnUtc = now,
                LastActivityDateUtc = now,
                RegisteredInStoreId = storeId
            };
            await _customerService.InsertCustomerAsync(customer);

            // The random 12-digit password is stored in the configured format and is not returned.
            var password = CommonHelper.GenerateRandomDigitCode(12);
            var passwordObject = new CustomerPassword
            {
                CustomerId = customer.Id,
                PasswordFormat = _customerSettings.DefaultPasswordFormat,
                CreatedOnUtc = now
            };
            // For a format not listed here, the password record is saved without a password value.
            switch (_customerSettings.DefaultPasswordFormat)
            {
                case PasswordFormat.Clear:
                    passwordObject.Password = password;
                    break;
                case PasswordFormat.Encrypted:
                    passwordObject.Password = _encryptionService.EncryptText(password);
                    break;
                case PasswordFormat.Hashed:
                    var salt = _encryptionService.CreateSaltKey(NopCustomerDefaults.PasswordSaltKeySize);
                    passwordObject.PasswordSalt = salt;
                    passwordObject.Password = _encryptionService.CreatePasswordHash(password, salt, _customerSettings.HashedPasswordFormat);
                    break;
            }

            await _customerService.InsertCustomerPasswordAsync(passwordObject);

            var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName)
                                 ?? throw new NopException("Nieznany system customer roli 'Registered'.");
            await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
            {
                CustomerId = customer.Id,
                CustomerRoleId = registeredRole.Id
            });
            // Removes any guest role mapping, so the new customer ends up registered rather than a
            // guest.
            var guestRole = (await _customerService.GetCustomerRolesAsync(customer)).FirstOrDefault(role => role.SystemName == NopCustomerDefaults.GuestsRoleName);
            if (guestRole != null)
            { 
                await _customerService.RemoveCustomerRoleMappingAsync(customer, guestRole);
            }
            // The marketplace role is created as a system role the first time a customer needs it.
            var allegroRole = await _customerService.GetCustomerRoleBySystemNameAsync(AllegroDefaults.CustomerRoleSystemName);
            if (allegroRole == null)
            {
                allegroRole = new CustomerRole
                {
                    Name = AllegroDefaults.CustomerRoleName,
                    Active = true,
                    IsSystemRole = true,
                    SystemName = AllegroDefaults.CustomerRoleSystemName
                };
                await _customerService.InsertCustomerRoleAsync(allegroRole);
            }
            await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
            {
                CustomerId = customer.Id,
                CustomerRoleId = allegroRole.Id
            });
            

            return customer;
        }

        /// <summary>
        /// Dopasowuje język zamówienia do języka pochodzącego z transakcji; gdy nie znajdzie, wybiera pierwszy język w sklepie.
        /// </summary>
        protected virtual async Task<Language> GetOrderLanguageAsync(int storeId, string? buyerLanguage)
        {
            // Falls back to languages from all stores when this store has none.
            var languages = await _languageService.GetAllLanguagesAsync(false, storeId);
            if (!languages.Any())
            {
                languages = await _languageService.GetAllLanguagesAsync(false, 0);
            }

            if (!string.IsNullOrWhiteSpace(buyerLanguage))
            {
                var culture = buyerLanguage.Trim();
                var prefix = culture.Split('-')[0];
                // An exact culture match wins. Otherwise the language prefix is compared, so a
                // buyer culture of "en-US" can match a store language "en-GB".
                var language = languages.FirstOrDefault(item => string.Equals(item.LanguageCulture, culture, StringComparison.InvariantCultureIgnoreCase))
                               ?? languages.FirstOrDefault(item => item.LanguageCulture?.Split('-')[0].Equals(prefix, StringComparison.InvariantCultureIgnoreCase) == true);
                if (language != null)
                {
                    return language;
                }
            }

            return languages.FirstOrDefault() ?? throw new NopException("Sklep nie ma żadnych standardowych języków.");
        }

        protected virtual async Task<Address> PrepareAddressAsync(string? firstName, string? lastName, string? company, string? street, string? address2,
            string? city, string? zipCode, string? countryCode, string? phone, string? email)
        {
            var country = string.IsNullOrWhiteSpace(countryCode)
                ? null
                : await _countryService.GetCountryByTwoLetterIsoCodeAsync(countryCode.Trim());
            var line1 = street?.Trim();
            address2 = address2?.Trim();
            // When the second address line is disabled, it is folded into the first. Stray commas
            // and spaces are trimmed, so a missing street with "X" as line two gives "X".
            if (!_addressSettings.StreetAddress2Enabled && !string.IsNullOrEmpty(address2))
            {
                line1 = (line1 + ", " + address2).Trim(' ', ',');
                address2 = null;
            }

            return new Address
            {
                FirstName = CommonHelper.EnsureMaximumLength(firstName?.Trim(), 400),
                LastName = CommonHelper.EnsureMaximumLength(lastName?.Trim(), 400),
                Email = email,
                Company = company?.Trim(),
                CountryId = country?.Id,
                City = city?.Trim(),
                Address1 = line1,
                Address2 = address2,
                ZipPostalCode = zipCode?.Trim(),
                PhoneNumber = phone?.Trim(),
                CreatedOnUtc = DateTime.UtcNow
            };
        }

        protected virtual async Task<Address> PrepareShippingAddressAsync(CheckoutForm form, string email)
        {
            var shipping = form.Delivery?.Address;
            var pickup = form.Delivery?.PickupPoint;
            // Pickup point details go into the second address line. The street, city and zip fall
            // back to the pickup point's address when no delivery address exists.
            var pickupLine = pickup != null
                ? $"PUNKT {pickup.Id} - {pickup.Name}, {pickup.Address?.Street}, {pickup.Address?.ZipCode} {pickup.Address?.City}".Trim(' ', ',')
                : null;
            return await PrepareAddressAsync(
                shipping?.FirstName ?? form.Buyer?.FirstName,
                shipping?.LastName ?? form.Buyer?.LastName,
                shipping?.CompanyName,
                shipping?.Street ?? pickup?.Address?.Street,
                pickupLine,
                shipping?.City ?? pickup?.Address?.City,
                shipping?.ZipCode ?? pickup?.Address?.ZipCode,
                shipping?.CountryCode ?? pickup?.Address?.CountryCode ?? form.Buyer?.Address?.CountryCode,
                shipping?.PhoneNumber ?? form.Buyer?.PhoneNumber, email);
        }

        protected virtual async Task<Address> PrepareBillingAddressAsync(CheckoutForm form, string email)
        {
            var buyer = form.Buyer;
            // Invoice data is used only when an invoice is required. Otherwise the buyer's own
            // details and address are used.
            var invoice = form.Invoice?.Required == true ? form.Invoice.Address : null;
            if (invoice != null)
            {
                return await PrepareAddressAsync(invoice.NaturalPerson?.FirstName ?? buyer?.FirstName,
                    invoice.NaturalPerson?.LastName ?? buyer?.LastName, invoice.Company?.Name,
                    invoice.Street, null, invoice.City, invoice.ZipCode, invoice.CountryCode, buyer?.PhoneNumber, email);
            }

            return await PrepareAddressAsync(buyer?.FirstName, buyer?.LastName, buyer?.CompanyName,
                buyer?.Address?.Street, null, buyer?.Address?.City, buyer?.Address?.PostCode,
                buyer?.Address?.CountryCode ?? form.Delivery?.Address?.CountryCode, buyer?.PhoneNumber, email);
        }
        #endregion
    }
}
