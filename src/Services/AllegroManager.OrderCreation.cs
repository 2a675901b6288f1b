/*
 * Turns one Allegro checkout form into a nopCommerce order. Each line item with a positive
 * quantity is first mapped to a nop product; if any has no product, the mapping record is saved as
 * skipped and nothing else is written. Otherwise a customer is chosen, and prices, discounts and
 * tax are computed in the order's currency. The order, addresses, mapping record, notes, order
 * items and Allegro item rows are then inserted, with all money converted to the store currency at
 * one rate. Stock is reduced for non-fulfilment orders, order events are published, and the
 * updated mapping record is returned.
 */
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    /// <summary>
    /// ImportCheckoutFormAsync calls this with the full checkout form. An exception thrown here
    /// reaches that method's catch, which marks the import failed unless an order already exists
    /// for the form.
    /// </summary>
    public async Task<AllegroOrder> ProcessOrderAsync(AllegroAccount account, CheckoutForm form, AllegroOrder record)
    {
        var externalOrderId = form.Id.Trim();
        var isFulfillmentOrder = IsFulfillmentOrder(form);

        // Line items with zero or negative quantity are ignored. A null item list and a list with
        // no positive quantities both throw, which the import records as a failure.
        var lineItems = form.LineItems?
            .Where(item => item.Quantity > 0)
            .ToList() ?? new List<CheckoutFormLineItem>();

        if (!lineItems.Any())
            throw new NopException("Zamówienie Allegro nie zawiera pozycji do importu");

        var mappings = new List<(CheckoutFormLineItem LineItem, Product Product, ProductAttributeCombination Combination)>();
        // All products are resolved before anything is written, so one unmatched offer skips the
        // whole order with NotRequired tracking and puts the offer and external ids in the error
        // text.
        foreach (var lineItem in lineItems)
        {
            var (product, combination) = await FindOrderItemProductAsync(account, lineItem);
            if (product == null)
            {
                record = await SaveOrderRecordAsync(account, record, form,
                    AllegroOrderImportStatus.Skipped, 0, AllegroTrackingStatus.NotRequired,
                    $"Brak produktu nop dla oferty: {lineItem.Offer?.Id}, ext.id: {lineItem.Offer?.External?.Id}");
                return record;
            }

            mappings.Add((lineItem, product, combination));
        }

        var virtualCustomerEmail = string.IsNullOrWhiteSpace(account.VirtualCustomerEmail)
            ? AllegroDefaults.DefaultVirtualCustomerEmail
            : account.VirtualCustomerEmail.Trim();

        var buyerEmail = form.Buyer?.Email?.Trim();

        // The buyer's own email is used only when the account does not pool orders under one
        // customer and the buyer gave an email.
        var customerEmail = account.UseOneCustomerForAllOrders || string.IsNullOrEmpty(buyerEmail)
            ? virtualCustomerEmail
            : buyerEmail;

        // If that email belongs to a customer that IsAllegroCustomerAsync does not accept, the
        // order goes to the shared virtual customer instead of that existing customer; the
        // comparison ignores case.
        if (!string.Equals(customerEmail, virtualCustomerEmail, StringComparison.InvariantCultureIgnoreCase))
        {
            var existingCustomer = await _customerService.GetCustomerByEmailAsync(customerEmail);
            if (existingCustomer != null && !await IsAllegroCustomerAsync(existingCustomer))
                customerEmail = virtualCustomerEmail;
        }

        var customer = await GetOrCreateCustomerAsync(customerEmail, account.StoreId);
        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        var language = await GetOrderLanguageAsync(account.StoreId, form.Buyer?.Preferences?.Language);
        var baseCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        // A missing base currency or a zero base rate throws here, before the division below.
        if (baseCurrency == null || baseCurrency.Rate == decimal.Zero)
            throw new NopException("Brak kursu waluty podstawowej sklepu");

        // The order currency comes from the total to pay, then from the first line item's price,
        // then from the account's currency code.
        var orderCurrencyCode = form.Summary?.TotalToPay?.Currency?.Trim()
                                ?? form.LineItems?.FirstOrDefault()?.Price?.Currency
                                ?? AllegroAccountService.GetCurrencyCode(account);
        var orderCurrency = await _currencyService.GetCurrencyByCodeAsync(orderCurrencyCode);
        // The rate is the order currency's rate divided by the base rate, so 4.5 against a base of
        // 1 gives 4.5. An unknown currency or a non-positive rate gives 1, so amounts are taken as
        // already in store currency.
        var currencyRate = orderCurrency != null && orderCurrency.Rate > decimal.Zero
            ? orderCurrency.Rate / baseCurrency.Rate
            : decimal.One;

        var itemMappings = new List<(CheckoutFormLineItem LineItem, Product Product, ProductAttributeCombination Combination, decimal UnitPriceInclTax, decimal UnitPriceExclTax, decimal DiscountInclTax, decimal DiscountExclTax)>();
        decimal? firstRate = null;
        foreach (var mapping in mappings)
        {
            var lineItem = mapping.LineItem;
            var product = mapping.Product;
            var combination = mapping.Combination;
            var unitPriceInclTax = ParseAmount(lineItem.Price);
            var allegroTaxRate = ParseRate(lineItem.Tax?.Rate);

            decimal unitPriceExclTax;
            decimal? rate;
            // With an Allegro tax rate, the net price is gross / (1 + rate / 100), so 123 at 23
            // gives 100. Without one, the nop tax service derives the net price and the rate from
            // the product's tax category, treating the given price as tax-inclusive.
            if (allegroTaxRate.HasValue)
            {
                unitPriceExclTax = unitPriceInclTax / (decimal.One + allegroTaxRate.Value / 100);
                rate = allegroTaxRate;
            }
            else
            {
                (unitPriceExclTax, rate) = await _taxService.GetProductPriceAsync(
                    product,
                    product.TaxCategoryId,
                    unitPriceInclTax,
                    false,
                    customer,
                    true);
            }

            // Only the first line item's rate is kept, and shipping and payment fees are taxed at
            // it below.
            firstRate ??= rate;

            // The discount is the drop from the original price, never negative, times the
            // quantity, so original 50, price 40 and quantity 3 give 30. Its net part uses the
            // item's rate when that rate is positive.
            var discountInclTax = Math.Max(decimal.Zero, ParseAmount(lineItem.OriginalPrice) - unitPriceInclTax) * lineItem.Quantity;
            var discountExclTax = rate is > decimal.Zero
                ? discountInclTax / (decimal.One + rate.Value / 100)
                : discountInclTax;

            itemMappings.Add((
                lineItem,
                product,
                combination,
                unitPriceInclTax,
                unitPriceExclTax,
                discountInclTax,
                discountExclTax));
        }

        // Subtotals are built from unrounded unit prices; rounding happens only when amounts are
        // converted into the order fields.
        var subtotalInclTax = itemMappings.Sum(item => item.UnitPriceInclTax * item.LineItem.Quantity);
        var subtotalExclTax = itemMappings.Sum(item => item.UnitPriceExclTax * item.LineItem.Quantity);
        var shippingInclTax = ParseAmount(form.Delivery?.Cost);
        var shippingExclTax = ExcludeTaxRounded(shippingInclTax, ref firstRate);
        // All surcharges together form the payment fee, and no surcharges give zero.
        var paymentFeeInclTax = form.Surcharges?.Sum(surcharge => ParseAmount(surcharge.PaidAmount)) ?? decimal.Zero;
        var paymentFeeExclTax = ExcludeTaxRounded(paymentFeeInclTax, ref firstRate);
        // Tax is the gross-minus-net difference over items, shipping and fee. For example, items
        // of 123 gross and 100 net plus shipping of 12.30 with a net of 10 give 25.30.
        var tax = subtotalInclTax - subtotalExclTax + shippingInclTax - shippingExclTax + paymentFeeInclTax - paymentFeeExclTax;
        var orderTotal = ParseAmount(form.Summary?.TotalToPay);

        // Allegro's total to pay is used as it is; only when it parses as zero is the total
        // rebuilt from the gross subtotal, shipping and fee.
        if (orderTotal == decimal.Zero)
            orderTotal = subtotalInclTax + shippingInclTax + paymentFeeInclTax;

        // Addresses are inserted first because the order stores their ids.
        var billingAddress = await PrepareBillingAddressAsync(form, customer.Email);
        await _addressService.InsertAddressAsync(billingAddress);

        var shippingAddress = await PrepareShippingAddressAsync(form, customer.Email);
        await _addressService.InsertAddressAsync(shippingAddress);

        // Cash on delivery leaves the payment pending, and every other payment type is taken as
        // paid.
        var paymentStatus = string.Equals(form.Payment?.Type, AllegroDefaults.PaymentCashOnDelivery, StringComparison.InvariantCultureIgnoreCase)
            ? PaymentStatus.Pending
            : PaymentStatus.Paid;
        // A fulfilment order, or one whose fulfilment status IsSentStatus accepts, is created
        // complete and shipped and later gets NotRequired tracking. Otherwise the order is
        // processing and its tracking is pending.
        var shipSent = isFulfillmentOrder || IsSentStatus(form.Fulfillment?.Status);
        var orderStatus = shipSent ? OrderStatus.Complete : OrderStatus.Processing;
        var shippingStatus = shipSent ? ShippingStatus.Shipped : ShippingStatus.NotYetShipped;
        var createdAt = GetBoughtAt(form) ?? DateTime.UtcNow;
        // A non-fulfilment order uses the delivery method name, or Allegro when that is blank,
        // plus a pickup-point suffix when a pickup point is set. The text is cut to 400 characters
        // in the order.
        var shippingMethod = isFulfillmentOrder
            ? AllegroDefaults.FulfillmentShippingMethod
            : $"{(string.IsNullOrWhiteSpace(form.Delivery?.Method?.Name) ? "Allegro" : form.Delivery.Method.Name.Trim())}{(form.Delivery?.PickupPoint == null ? string.Empty : " (punkt odbioru)")}";
        // The VAT number is the first company id with a non-blank value, and it is taken only when
        // an invoice is required.
        var vatNumber = form.Invoice?.Required == true
            ? form.Invoice.Address?.Company?.Ids?.FirstOrDefault(id => !string.IsNullOrWhiteSpace(id.Value))
            : null;

        // Every money field goes through the same rate, which is also stored as CurrencyRate, and
        // order-level discounts stay zero because discounts are kept per item. A paid order takes
        // the payment finish time as its paid date, falling back to the creation time, while a
        // pending one has none.
        var order = new Order
        {
            StoreId = account.StoreId,
            OrderGuid = Guid.NewGuid(),
            CustomerId = customer.Id,
            CustomerLanguageId = language.Id,
            CustomerTaxDisplayType = _taxSettings.TaxDisplayType,
            CustomerIp = "127.0.0.1",
            OrderSubtotalInclTax = ConvertToStoreCurrencyRounded(subtotalInclTax, ref currencyRate),
            OrderSubtotalExclTax = ConvertToStoreCurrencyRounded(subtotalExclTax, ref currencyRate),
            OrderSubTotalDiscountInclTax = decimal.Zero,
            OrderSubTotalDiscountExclTax = decimal.Zero,
            OrderShippingInclTax = ConvertToStoreCurrencyRounded(shippingInclTax, ref currencyRate),
            OrderShippingExclTax = ConvertToStoreCurrencyRounded(shippingExclTax, ref currencyRate),
            PaymentMethodAdditionalFeeInclTax = ConvertToStoreCurrencyRounded(paymentFeeInclTax, ref currencyRate),
            PaymentMethodAdditionalFeeExclTax = ConvertToStoreCurrencyRounded(paymentFeeExclTax, ref currencyRate),
            TaxRates = string.Empty,
            OrderTax = ConvertToStoreCurrencyRounded(tax, ref currencyRate),
            OrderTotal = ConvertToStoreCurrencyRounded(orderTotal, ref currencyRate),
            RefundedAmount = decimal.Zero,
            OrderDiscount = decimal.Zero,
            CheckoutAttributeDescription = string.Empty,
            CheckoutAttributesXml = string.Empty,
            CustomerCurrencyCode = orderCurrency?.CurrencyCode ?? orderCurrencyCode,
            CurrencyRate = currencyRate,
            AffiliateId = 0,
            OrderStatus = orderStatus,
            AllowStoringCreditCardNumber = false,
            CardType = string.Empty,
            CardName = string.Empty,
            CardNumber = string.Empty,
            MaskedCreditCardNumber = string.Empty,
            CardCvv2 = string.Empty,
            CardExpirationMonth = string.Empty,
            CardExpirationYear = string.Empty,
            PaymentMethodSystemName = AllegroDefaults.PaymentMethodSystemName,
            PaymentStatus = paymentStatus,
            PaidDateUtc = paymentStatus == PaymentStatus.Paid
                ? ParseDate(form.Payment?.FinishedAt) ?? createdAt
                : null,
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = shippingAddress.Id,
            ShippingStatus = shippingStatus,
            ShippingMethod = CommonHelper.EnsureMaximumLength(shippingMethod, 400),
            PickupInStore = false,
            ShippingRateComputationMethodSystemName = AllegroDefaults.ShippingRateComputationMethodSystemName,
            CustomValuesXml = null,
            VatNumber = vatNumber?.Value?.Trim() ?? string.Empty,
            CreatedOnUtc = createdAt,
            CustomOrderNumber = string.Empty
        };

        // The order is inserted before the mapping record is saved, so the record can hold its id.
        await _orderService.InsertOrderAsync(order);
        var trackingStatus = shipSent ? AllegroTrackingStatus.NotRequired : AllegroTrackingStatus.Pending;
        record = await SaveOrderRecordAsync(
            account,
            record,
            form,
            AllegroOrderImportStatus.Imported,
            order.Id,
            trackingStatus);

        // The custom number is generated after the insert, so the formatter can use the assigned
        // order id, and is then saved with a second update.
        order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
        await _orderService.UpdateOrderAsync(order);

        // The first note summarises the source order. When the store has no matching currency, it
        // also names the Allegro currency code that was kept as the customer currency.
        var orderNotes = new List<string>
        {
            $"Utworzono na podstawie zamówienia Allegro {externalOrderId} użytkownika {form.Buyer?.Login}, płatność: {form.Payment?.Type}, {form.Payment?.Provider}, dostawa: {form.Delivery?.Method?.Name}{(form.Delivery?.Smart == true ? ", Allegro Smart" : string.Empty)}"
            + (orderCurrency == null ? $", waluta Allegro: {orderCurrencyCode}" : string.Empty)
        };

        if (!string.IsNullOrWhiteSpace(form.MessageToSeller))
            orderNotes.Add($"Wiadomość od kupującego: {form.MessageToSeller.Trim()}");

        if (!string.IsNullOrWhiteSpace(form.Note?.Text))
            orderNotes.Add($"Notatka sprzedawcy: {form.Note.Text.Trim()}");

        // The invoice note names the company, or the natural person when there is no company name,
        // and adds the VAT id type and value when one was found.
        if (form.Invoice?.Required == true)
            orderNotes.Add($"Faktura (VAT) {form.Invoice.Address?.Company?.Name ?? $"{form.Invoice.Address?.NaturalPerson?.FirstName} {form.Invoice.Address?.NaturalPerson?.LastName}".Trim()}{(vatNumber != null ? $", {vatNumber.Type}: {vatNumber.Value}" : string.Empty)}");

        // Additional services from all positive-quantity line items are gathered into one note.
        var serviceNotes = lineItems
            .SelectMany(item => item.SelectedAdditionalServices ?? [])
            .Select(service => $"{service.Name} x {service.Quantity}, {service.Price?.Amount} {service.Price?.Currency}")
            .ToList();

        if (serviceNotes.Any())
            orderNotes.Add("Usługi na zamówieniu: " + string.Join("; ", serviceNotes));

        foreach (var note in orderNotes)
            await AddOrderNoteAsync(order.Id, note);

        foreach (var mapping in itemMappings)
        {
            var lineItem = mapping.LineItem;
            var product = mapping.Product;
            var combination = mapping.Combination;
            var unitPriceInclTax = mapping.UnitPriceInclTax;
            var unitPriceExclTax = mapping.UnitPriceExclTax;
            var discountInclTax = mapping.DiscountInclTax;
            var discountExclTax = mapping.DiscountExclTax;
            var quantity = lineItem.Quantity;

            // The attribute XML comes from the combination, and the description is formatted only
            // when that XML is non-empty.
            var attributesXml = combination?.AttributesXml;
            var attributeDescription = string.IsNullOrEmpty(attributesXml)
                ? string.Empty
                : await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml, customer, store, "<br />", true, true, true, true, true);

            // Line prices are the unit price times the quantity before conversion, then rounded.
            // The discount amounts are already line totals from the first loop.
            var orderItem = new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                OrderId = order.Id,
                ProductId = product.Id,
                UnitPriceInclTax = ConvertToStoreCurrencyRounded(unitPriceInclTax, ref currencyRate),
                UnitPriceExclTax = ConvertToStoreCurrencyRounded(unitPriceExclTax, ref currencyRate),
                PriceInclTax = ConvertToStoreCurrencyRounded(unitPriceInclTax * quantity, ref currencyRate),
                PriceExclTax = ConvertToStoreCurrencyRounded(unitPriceExclTax * quantity, ref currencyRate),
                OriginalProductCost = product.ProductCost,
                AttributeDescription = attributeDescription,
                AttributesXml = attributesXml,
                Quantity = quantity,
                DiscountAmountInclTax = ConvertToStoreCurrencyRounded(discountInclTax, ref currencyRate),
                DiscountAmountExclTax = ConvertToStoreCurrencyRounded(discountExclTax, ref currencyRate),
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = 0,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null,
                ItemWeight = product.Weight
            };

            await _orderService.InsertOrderItemAsync(orderItem);

            // Each nop order item gets an Allegro item row linking it to the line item and offer,
            // with the external offer id as Sku and Sent starting as false.
            await _allegroOrderService.InsertItemAsync(new AllegroOrderItem
            {
                AllegroOrderId = record.Id,
                LineItemId = CommonHelper.EnsureMaximumLength(lineItem.Id?.Trim() ?? string.Empty, 50),
                OrderItemId = orderItem.Id,
                OfferId = CommonHelper.EnsureMaximumLength(lineItem.Offer?.Id, 50),
                Sku = CommonHelper.EnsureMaximumLength(lineItem.Offer?.External?.Id, AllegroDefaults.MaxExternalIdLength),
                QuantityOrdered = quantity,
                Sent = false
            });

            // Stock is reduced by the ordered quantity only for non-fulfilment orders; fulfilment
            // orders leave inventory unchanged.
            if (!isFulfillmentOrder)
                await _productService.AdjustInventoryAsync(
                    product,
                    -quantity,
                    attributesXml ?? string.Empty,
                    $"Allegro:{externalOrderId}");
        }

        // Event failures are logged and swallowed, so the saved order and mapping stay and the
        // method still returns the record. The paid event is raised only for paid orders.
        try
        {
            await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));

            if (order.PaymentStatus == PaymentStatus.Paid)
                await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"{AllegroDefaults.SystemName}: Błąd zdarzeń zamówienia nop ID {order.Id}: {exc.Message}", exc);
        }

        // The success log is keyed by the new order id and by the checkout form id.
        await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Success,
            $"Utworzono zamówienie nop dla Allegro {externalOrderId}, numer: {order.CustomOrderNumber}, status: {form.Status}, fulfillment: {form.Fulfillment?.Status}, płatność: {form.Payment?.Type}, pozycje: {mappings.Count}",
            orderId: order.Id,
            sku: externalOrderId);

        return record;
    }
}
