/*
 * Builds one AllegroAccountLists per account from six separate marketplace requests and caches it
 * per account id. Each request runs in turn, and a failed request leaves its list unset and adds a
 * message prefixed with the list's label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using DomainCustomer = Nop.Core.Domain.Customers.Customer;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    #region Export catalog

    /// <summary>
    /// Returns the account's lists from cache, or loads them from the marketplace:
    /// ShippingRates, ReturnPolicies, ImpliedWarranties, Warranties, ResponsibleProducers, ResponsiblePersons.
    /// The lists are cached only when all of them were loaded without errors.
    /// </summary>
    public async Task<AllegroAccountLists> PrepareAllegroAccountLists(AllegroAccount account)
    {
        // An account that is not connected gets empty lists without any calls, and nothing is
        // cached.
        if (!AllegroAccountService.IsConnected(account))
            return new AllegroAccountLists();

        // The key includes the account id, so each account keeps its own lists for
        // AccountListsCacheTime.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(AllegroDefaults.AccountListsCacheKey, account.Id);
        cacheKey.CacheTime = AllegroDefaults.AccountListsCacheTime;

        var cachedLists = await _staticCacheManager.GetAsync<AllegroAccountLists>(cacheKey);

        if (cachedLists != null)
            return cachedLists;

        var lists = new AllegroAccountLists();
        var errors = new List<string>();

        // The calls run one after another, and a failure in one does not stop the others.
        var shippingResponse = await _allegroHttpClient.GetShippingRatesAsync(account);

        if (shippingResponse.IsSuccess)
        {
            // A successful response with no data yields an empty list rather than null.
            lists.ShippingRates = shippingResponse.Data?.ShippingRates?
                .Select(item => new AllegroListItem(item.Id, item.Name)).ToList() ?? [];
        }
        else
            errors.Add($"ShippingRates: {shippingResponse.Error}");

        var returnResponse = await _allegroHttpClient.GetReturnPoliciesAsync(account);

        if (returnResponse.IsSuccess)
        {
            lists.ReturnPolicies = returnResponse.Data?.Items?
                .Select(item => new AllegroListItem(item.Id, item.Name)).ToList() ?? [];
        }
        else
            errors.Add($"ReturnPolicies: {returnResponse.Error}");

        var warrantyResponse = await _allegroHttpClient.GetImpliedWarrantiesAsync(account);

        if (warrantyResponse.IsSuccess)
        {
            lists.ImpliedWarranties = warrantyResponse.Data?.Items?
                .Select(item => new AllegroListItem(item.Id, item.Name)).ToList() ?? [];
        }
        else
            errors.Add($"ImpliedWarranties: {warrantyResponse.Error}");

        var extWarrantyResponse = await _allegroHttpClient.GetWarrantiesAsync(account);

        if (extWarrantyResponse.IsSuccess)
        {
            lists.Warranties = extWarrantyResponse.Data?.Items?
                .Select(item => new AllegroListItem(item.Id, item.Name)).ToList() ?? [];
        }
        else
        {
            // This error is labelled ExtendedWarranties even though it fills the Warranties list.
            errors.Add($"ExtendedWarranties: {extWarrantyResponse.Error}");
        }   

        var producersResponse = await _allegroHttpClient.GetResponsibleProducersAsync(account);

        if (producersResponse.IsSuccess)
        {
            // When a producer's Name is blank, its trade name is used instead. Persons below fall
            // back the same way to their personal-data name.
            lists.ResponsibleProducers = producersResponse.Data?.Items?
                .Select(item => new AllegroListItem(item.Id, string.IsNullOrWhiteSpace(item.Name) ? item.ProducerData?.TradeName : item.Name)).ToList() ?? [];
        }
        else
            errors.Add($"ResponsibleProducers: {producersResponse.Error}");

        var personsResponse = await _allegroHttpClient.GetResponsiblePersonsAsync(account);

        if (personsResponse.IsSuccess)
        {
            lists.ResponsiblePersons = personsResponse.Data?.Items?
                .Select(item => new AllegroListItem(item.Id, string.IsNullOrWhiteSpace(item.Name) ? item.PersonalData?.Name : item.Name)).ToList() ?? [];
        }
        else
            errors.Add($"ResponsiblePersons: {personsResponse.Error}");

        // Errors are attached to the result so the caller can tell which lists are missing.
        lists.Errors = errors;

        // Partial results are logged once as a warning, with each error on its own line, and
        // returned uncached so the next call repeats every request.
        if (errors.Any())
        {
            await _logService.LogAsync(account, AllegroLogType.Catalog, AllegroLogLevel.Warning,
                $"PrepareAllegroAccountLists: {account.Name} - some lists were not prepared",
                string.Join(Environment.NewLine, errors));

            return lists;
        }

        await _staticCacheManager.SetAsync(cacheKey, lists);

        return lists;
    }
    #endregion
}
