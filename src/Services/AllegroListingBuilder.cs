/*
 * Turns nopCommerce products and attribute combinations into Allegro offer requests. Helpers
 * derive the external SKU, a normalized GTIN, price, quantity, brand, image URLs, attribute and
 * specification values, a shortened title and a sectioned HTML description. MatchParametersAsync
 * maps those values onto the category's parameters and splits them into offer-level and
 * product-level lists, plus the names of required parameters it could not fill. A caller gathers
 * these results into an AllegroListingContext, and BuildRequest turns that context and the account
 * settings into a full create payload or a reduced update payload. ComputeDataHash fingerprints a
 * request without its price, stock and publication parts, and BuildPriceStockPatch builds a
 * payload holding only those parts.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Media;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Provides listing data
/// </summary>
public class AllegroListingBuilder
{
    #region Fields

    /// <summary>
    /// Catalog, media, tax, customer and currency services used only by the instance methods; none
    /// of the static helpers touch them.
    /// </summary>
    protected readonly ICurrencyService _currencyService;
    protected readonly ICustomerService _customerService;
    protected readonly IManufacturerService _manufacturerService;
    protected readonly IPictureService _pictureService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly ISpecificationAttributeService _specificationAttributeService;
    protected readonly ITaxService _taxService;

    #endregion

    #region Ctor

    public AllegroListingBuilder(ICurrencyService currencyService,
        ICustomerService customerService,
        IManufacturerService manufacturerService,
        IPictureService pictureService,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        ISpecificationAttributeService specificationAttributeService,
        ITaxService taxService)
    {
        _currencyService = currencyService;
        _customerService = customerService;
        _manufacturerService = manufacturerService;
        _pictureService = pictureService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _specificationAttributeService = specificationAttributeService;
        _taxService = taxService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Picks the product property named by the account's key setting; any setting other than Id,
    /// Gtin or ManufacturerPartNumber falls back to Sku. The result is trimmed, and a null property
    /// becomes an empty string, so callers test for emptiness rather than null.
    /// </summary>
    protected static string GetProductKeyValue(ProductKey productKey, Product product)
    {
        return (productKey switch
        {
            ProductKey.Id => product.Id.ToString(CultureInfo.InvariantCulture),
            ProductKey.Gtin => product.Gtin,
            ProductKey.ManufacturerPartNumber => product.ManufacturerPartNumber,
            _ => product.Sku
        })?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Combinations have no Id key, so when the account keys on Id the result is an empty string.
    /// GetSku then falls back to the product value followed by the combination id.
    /// </summary>
    protected static string GetCombinationKeyValue(ProductKey productKey, ProductAttributeCombination combination)
    {
        return (productKey switch
        {
            ProductKey.Gtin => combination.Gtin,
            ProductKey.ManufacturerPartNumber => combination.ManufacturerPartNumber,
            ProductKey.Sku => combination.Sku,
            _ => null
        })?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Trimmed, case-insensitive comparison used for every name match between store data and
    /// Allegro parameters; two null inputs compare as equal.
    /// </summary>
    protected static bool IsSameName(string first, string second)
    {
        return string.Equals(first?.Trim(), second?.Trim(), StringComparison.InvariantCultureIgnoreCase);
    }

    protected static string StripHtml(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Line breaks and the ends of paragraphs and list items become spaces first, so words from
        // neighbouring blocks do not run together once the tags are removed.
        var text = Regex.Replace(html, "<br\\s*/?>|</p>|</li>", " ");
        // Decoding runs before the tag strip, so an encoded tag such as &lt;b&gt; is also removed;
        // the lazy pattern ends each match at the first closing bracket. Inner runs of spaces are
        // left as they are; only the ends are trimmed.
        return Regex.Replace(WebUtility.HtmlDecode(text), "<.*?>", " ")
            .Trim();
    }

    /// <summary>
    /// Extracts the first number in free text and checks it against the parameter's restrictions,
    /// returning an invariant-culture string, or null when no valid value exists. For example,
    /// "12,50 cm" matches 12,50 and parses as 12.50; with precision 1 it becomes "12.5", while an
    /// integer parameter rejects it because it has a fractional part.
    /// </summary>
    protected static string ConvertNumber(string text, CategoryParameter parameter)
    {
        // Only one decimal separator is matched and there is no thousands grouping, so "1,234.5"
        // yields 1.234 from the first match.
        var match = Regex.Match(text ?? string.Empty, @"-?\d+(?:[\.,]\d+)?");
        if (!match.Success || !decimal.TryParse(match.Value.Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }
        
        var restrictions = parameter.Restrictions;
        
        // Range checks use the unrounded value, before any integer or precision handling.
        if (restrictions?.Min is { } min && value < min)
            return null;

        if (restrictions?.Max is { } max && value > max)
            return null;

        // Integer parameters are never rounded: 3.0 is accepted as "3", but 3.5 returns null.
        if (string.Equals(parameter.Type, "integer", StringComparison.InvariantCultureIgnoreCase))
        {
            if (value != decimal.Truncate(value))
                return null;

            return decimal.Truncate(value).ToString(CultureInfo.InvariantCulture);
        }

        if (restrictions?.Precision is { } precision)
            value = Math.Round(value, precision, MidpointRounding.AwayFromZero);

        // The format keeps up to six decimals and drops trailing zeros, so 2.500 becomes "2.5".
        return value.ToString("0.######", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Removes separators such as spaces or dashes, then accepts only all-digit codes of 8, 12, 13
    /// or 14 characters. A 12-digit code gets a leading zero to make 13 digits; any other length
    /// returns null.
    /// </summary>
    public static string NormalizeGtin(string gtin)
    {
        if (string.IsNullOrWhiteSpace(gtin))
            return null;

        // Letters are kept at this step so that a code containing them is rejected below instead
        // of being shortened to its digits.
        var normalized = new string(gtin.Where(char.IsLetterOrDigit).ToArray());

        if (normalized.Length == 0 || !normalized.All(char.IsDigit))
            return null;

        return normalized.Length switch
        {
            12 => "0" + normalized,
            8 or 13 or 14 => normalized,
            _ => null
        };
    }

    /// <summary>
    /// Joins the product name with the extra values, collapses whitespace and cuts the result to
    /// the maximum title length. The second item is a warning, not an error: the name is always
    /// returned, and the warning is set when the result is shorter than the minimum length or has
    /// too few words.
    /// </summary>
    public static (string Name, string Warning) BuildName(string productName, IEnumerable<string> values)
    {
        var name = Regex.Replace(string.Join(" ", new[] { productName }
                .Concat(values ?? Enumerable.Empty<string>())
                .Where(part => !string.IsNullOrWhiteSpace(part))), "\\s+", " ").Trim();

        if (name.Length > AllegroDefaults.MaxNameLength)
        {
            var shortened = name[..AllegroDefaults.MaxNameLength];
            var lastSpace = shortened.LastIndexOf(' ');
            // The cut is moved back to a word boundary only when the last space lies beyond the
            // minimum length, so shortening never takes the title below that minimum. Otherwise
            // the hard cut is kept, even if it splits a word.
            name = (lastSpace > AllegroDefaults.MinNameLength ? shortened[..lastSpace] : shortened).Trim();
        }

        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

        return name.Length >= AllegroDefaults.MinNameLength && words >= AllegroDefaults.MinNameWords
            ? (name, null)
            : (name, "The generated title does not contain enough useful information to use an existing Allegro product catalog.");
    }

    /// <summary>
    /// Builds the description from the short HTML and then the full HTML, packing the blocks into
    /// sections until a UTF-8 byte budget is reached. Returns null when both inputs produce no
    /// blocks.
    /// </summary>
    public static OfferDescription ConvertDescription(string shortDescription, string fullDescription)
    {
        var blocks = ConvertHtmlToBlocks(shortDescription)
            .Concat(ConvertHtmlToBlocks(fullDescription))
            .ToList();

        if (!blocks.Any())
            return null;

        var sections = new List<StringBuilder>();
        var total = 0;

        foreach (var block in blocks)
        {
            var byteCount = Encoding.UTF8.GetByteCount(block);

            // The first block that would exceed the byte budget stops processing, so later,
            // smaller blocks are dropped as well, and no block is ever cut in half.
            if (total + byteCount > AllegroDefaults.MaxDescriptionBytes)
                break;

            var startsParagraph = block.StartsWith("<p>", StringComparison.Ordinal);
            
            // A new section starts only at a paragraph block, once the current section has content
            // and the section cap has not been reached. Headings and lists join the current
            // section, and after the cap every further block goes into the last one. For example,
            // the blocks h1, p, ul, p give the sections [h1], [p ul], [p].
            if (!sections.Any() || (startsParagraph
                                    && sections[^1].Length > 0
                                    && sections.Count < AllegroDefaults.MaxDescriptionSections))
            {
                sections.Add(new StringBuilder());
            }

            sections[^1].Append(block);
            total += byteCount;
        }

        // Each section becomes a single TEXT item that holds its concatenated HTML.
        return new OfferDescription
        {
            Sections = sections
                .Where(section => section.Length > 0)
                .Select(section => new DescriptionSection
                {
                    Items = [new DescriptionItem { Type = "TEXT", Content = section.ToString() }]
                })
                .ToList()
        };
    }

    /// <summary>
    /// Rewrites arbitrary HTML into a small set of top-level blocks: p, h1, h2, and ul or ol with
    /// li items, with b as the only inline markup. It splits the input into tags and text runs and
    /// tracks the open block, list and bold state. Tags it does not handle, such as a, span or img,
    /// are dropped, but their text is kept.
    /// </summary>
    public static IList<string> ConvertHtmlToBlocks(string html)
    {
        var blocks = new List<string>();

        if (string.IsNullOrWhiteSpace(html))
            return blocks;

        // Script and style elements are removed together with their content, and comments are
        // removed too, before tokenizing, so their text never reaches a block.
        html = Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", string.Empty,
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        html = Regex.Replace(html, "<!--.*?-->", string.Empty, RegexOptions.Singleline);

        var current = new StringBuilder();
        string currentTag = null;
        var bold = false;
        string listTag = null;
        var listItems = new List<string>();

        // Finishes the text gathered since the last boundary: empty bold pairs are removed, an
        // open bold is closed, and the content is emitted as a heading, a list item or a
        // paragraph. It always resets the bold flag, the buffer and the current tag.
        void closeBlock()
        {
            var content = Regex.Replace(current.ToString(), "<br\\s*/?>", "\n").Trim();
            content = Regex.Replace(content, "(<b>\\s*</b>|<em>\\s*</em>)", string.Empty).Trim();
            
            if (bold && content.Length > 0)
                content += "</b>";
            
            bold = false;
            current.Clear();

            // Nothing is emitted for empty content, and the pending tag is cleared so the next
            // text starts as a plain paragraph.
            if (content.Length == 0 || content == "</b>")
            {
                currentTag = null;
                return;
            }

            // Inside a list, both li text and loose text directly in the list become items, while
            // an li outside any list becomes a paragraph. A heading cannot be open inside a list,
            // because opening a heading closes the list first.
            if (listTag != null && currentTag == "li")
            {
                listItems.Add($"<li>{content}</li>");
            }
            else if (currentTag is "h1" or "h2")
            {
                blocks.Add($"<{currentTag}>{Regex.Replace(content, "<h1[^>]*>|</h1>", string.Empty)}</{currentTag}>");
            }
            else if (listTag != null)
            {
                listItems.Add($"<li>{content}</li>");
            }
            else
            {
                blocks.Add($"<p>{content}</p>");
            }

            currentTag = null;
        }

        // Flushes the pending block first so a trailing item is not lost, then emits the gathered
        // items as one ul or ol block if there are any. With no list open, it only flushes the
        // current block.
        void closeList()
        {
            closeBlock();
            if (listTag != null && listItems.Any())
                blocks.Add($"<{listTag}>{string.Join(string.Empty, listItems)}</{listTag}>");
            
            listTag = null;
            listItems.Clear();
        }

        // Each match is either a tag, with group 1 holding the optional slash and group 2 the
        // name, or a run of text up to the next angle bracket. A lone '<' that does not start a
        // tag matches neither and is skipped.
        foreach (Match token in Regex.Matches(html, "<(/?)([a-zA-Z][a-zA-Z0-9]*)[^>]*>|[^<]+", RegexOptions.Singleline))
        {
            if (!token.Groups[2].Success)
            {
                // Text is decoded and then re-encoded, so entities come out in one consistent form
                // and literal angle brackets in text stay escaped in the output.
                var text = WebUtility.HtmlEncode(WebUtility.HtmlDecode(token.Value));
                // Whitespace-only runs are dropped at the start of a block but kept between words,
                // so indentation between tags does not create empty blocks.
                if (!string.IsNullOrWhiteSpace(text) || current.Length > 0)
                    current.Append(text);
                continue;
            }

            var closing = token.Groups[1].Value == "/";
            var tag = token.Groups[2].Value.ToLowerInvariant();

            switch (tag)
            {
                // Any heading tag, opening or closing, ends the current block; h3 to h6 are all
                // reduced to h2.
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    closeBlock();
                    if (closing)
                        break;
                    if (listTag != null)
                        closeList();
                    currentTag = tag == "h1" ? "h1" : "h2";
                    break;
                // Opening and closing list tags both flush any open list, so nested lists are
                // flattened. An inner ul emits the outer items gathered so far as their own list,
                // and outer items that follow the inner list become paragraphs.
                case "ul" or "ol":
                    if (closing)
                        closeList();
                    else
                    {
                        closeList();
                        listTag = tag;
                    }

                    break;
                case "li":
                    closeBlock();
                    if (!closing)
                        currentTag = "li";
                    break;
                // Bold changes only when its state changes, so nested or repeated b and strong
                // tags cannot produce unbalanced markup; closeBlock also closes an open bold at
                // every block boundary.
                case "b" or "strong" when closing & bold:
                    current.Append("</b>");
                    bold = false;
                    break;
                case "b" or "strong" when !closing && !bold:
                    current.Append("<b>");
                    bold = true;
                    break;
                // These structural tags act only as boundaries. td is not among them, so the cells
                // of one table row run together into one paragraph.
                case "p" or "div" or "br" or "hr" or "tr" or "table" or "section" or "article" or "blockquote":
                    closeBlock();
                    break;
            }
        }

        // A final flush emits whatever block or list is still open at the end of the input.
        closeList();

        return blocks;
    }

    /// <summary>
    /// Serializes the request with the HTTP client's settings, removes the publication, sellingMode
    /// and stock properties, and hashes the compact JSON with SHA-256 as uppercase hex. Changes to
    /// price, stock or activation therefore leave the hash unchanged, while any other change alters
    /// it. The removed keys are matched by exact name, so they must match the property names those
    /// settings produce.
    /// </summary>
    public static string ComputeDataHash(ProductOfferRequest request)
    {
        var token = JObject.FromObject(request, JsonSerializer.Create(AllegroHttpClient.SerializerSettings));
        token.Remove("publication");
        token.Remove("sellingMode");
        token.Remove("stock");

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.ToString(Formatting.None))));
    }

    /// <summary>
    /// Builds a request that holds only the parts ComputeDataHash ignores; a null price or stock,
    /// or a false activate, leaves the matching part null. The amount always has two decimals in
    /// invariant culture, so 19.9 becomes "19.90".
    /// </summary>
    public static ProductOfferRequest BuildPriceStockPatch(decimal? price, string currencyCode, int? stock, bool activate)
    {
        return new ProductOfferRequest
        {
            SellingMode = price is null ? null : new SellingMode
            {
                Price = new Money
                {
                    Amount = price.Value.ToString("0.00", CultureInfo.InvariantCulture),
                    Currency = currencyCode
                }
            },
            Stock = stock is null ? null : new OfferStock { Available = stock.Value },
            Publication = activate ? new OfferPublication { Status = AllegroDefaults.PublicationActive } : null
        };
    }

    #endregion

    #region Methods

    /// <summary>
    /// Builds the external offer identifier from the trimmed account prefix and a key value. For a
    /// combination, its own key value is tried first, and if that is empty, the product key value,
    /// a dash and the combination id are used; for example, prefix "AB", SKU "X1" and combination
    /// 42 give "ABX1-42". An empty string means no identifier could be formed, even when a prefix
    /// is set.
    /// </summary>
    public virtual string GetSku(AllegroAccount account, Product product, ProductAttributeCombination combination = null)
    {
        var prefix = account.SkuPrefix?.Trim() ?? string.Empty;
        var productKeyValue = GetProductKeyValue(account.ProductKey, product);

        if (combination == null)
        {
            return !string.IsNullOrEmpty(productKeyValue)
                ? $"{prefix}{productKeyValue}"
                : string.Empty;
        }

        var combinationKeyValue = GetCombinationKeyValue(account.ProductKey, combination);

        if (!string.IsNullOrEmpty(combinationKeyValue))
            return $"{prefix}{combinationKeyValue}";

        if (!string.IsNullOrEmpty(productKeyValue))
            return $"{prefix}{productKeyValue}-{combination.Id}";

        return string.Empty;
    }

    /// <summary>
    /// The combination's GTIN is used only when it normalizes to a valid code; otherwise the
    /// product's GTIN is tried, and null is returned when neither is valid.
    /// </summary>
    public virtual string GetGtin(Product product, ProductAttributeCombination combination)
    {
        return NormalizeGtin(combination?.Gtin) ?? NormalizeGtin(product.Gtin);
    }

    /// <summary>
    /// A product counts as sellable only if it exists, is not deleted, is published, does not have
    /// its buy button disabled, and the current UTC time falls within its optional availability
    /// window.
    /// </summary>
    public virtual bool IsAvailable(Product product)
    {
        if (product == null || product.Deleted || !product.Published || product.DisableBuyButton)
            return false;

        var now = DateTime.UtcNow;

        if (product.AvailableStartDateTimeUtc is { } availableStart && availableStart > now)
            return false;

        if (product.AvailableEndDateTimeUtc is { } availableEnd && availableEnd < now)
            return false;

        return true;
    }

    /// <summary>
    /// An overridden combination price replaces the base price; otherwise the attribute adjustments
    /// are added to it. The account markup, tax via the background task customer, conversion from
    /// the primary store currency and rounding to two decimals then follow in that order. For
    /// example, a base price of 100 with a 10% adjustment and a +5 adjustment gives 115 before the
    /// markup. An error message is returned instead of a price when the currency is missing or the
    /// result is not positive.
    /// </summary>
    public virtual async Task<(decimal? Price, string Error)> GetPriceAsync(AllegroAccount account, Product product,
        ProductAttributeCombination combination)
    {
        var price = product.Price;
        
        if (combination is { OverriddenPrice: not null })
        {
            price = combination.OverriddenPrice.Value;
        }
        else if (!string.IsNullOrEmpty(combination?.AttributesXml))
        {
            foreach (var attributeValue in await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml))
            {
                // Percentage adjustments are always taken from the base product price rather than
                // the running total, so several percentages do not compound.
                price += attributeValue.PriceAdjustmentUsePercentage
                    ? product.Price * attributeValue.PriceAdjustment / 100
                    : attributeValue.PriceAdjustment;
            }
        }

        // The account markup is applied as a percentage after the attribute adjustments and before
        // tax.
        price *= 1 + account.PriceMarkupPercent / 100;
        
        var customer = await _customerService.GetOrCreateBackgroundTaskUserAsync();
        // The price is requested including tax for the background task user, so the result does
        // not depend on any shopper's own tax settings.
        price = (await _taxService.GetProductPriceAsync(product, price, true, customer)).price;

        var currencyCode = AllegroAccountService.GetCurrencyCode(account);
        var currency = await _currencyService.GetCurrencyByCodeAsync(currencyCode);
        
        // A currency code that is not configured in the store produces an error result instead of
        // an exception.
        if (currency == null)
            return (null, $"Allegro currency {currencyCode} is not available in nopCommerce.");
 
        price = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, currency);

        // Rounding comes after conversion, so the amount matches the two-decimal format used in
        // the request.
        price = Math.Round(price, 2, MidpointRounding.AwayFromZero);

        return price <= 0
            ? (null, "The calculated Allegro price is equal to or less than zero.")
            : (price, null);
    }

    /// <summary>
    /// Returns the stock to publish. It is zero for an unavailable product, or for a combination
    /// row whose combination is missing. Otherwise it is the tracked stock, the combination's stock
    /// or the account default, minus the reserve, capped by the maximum and never below zero. For
    /// example, stock 10, reserve 3 and maximum 5 give 5, while stock 2 with reserve 3 gives 0.
    /// </summary>
    public virtual async Task<int> GetQuantityAsync(AllegroAccount account, Product product, 
        ProductAttributeCombination combination, bool isCombinationRow)
    {
        if (!IsAvailable(product) || (isCombinationRow && combination == null))
            return 0;

        var quantity = product.ManageInventoryMethod switch
        {
            ManageInventoryMethod.ManageStock =>
                await _productService.GetTotalStockQuantityAsync(product),
            ManageInventoryMethod.ManageStockByAttributes =>
                combination?.StockQuantity ?? 0,
            _ => account.DefaultQuantity
        };

        // A negative reserve is treated as zero, so it can never raise the quantity.
        quantity -= Math.Max(0, account.QuantityReserve);

        // A maximum of zero or less means there is no cap.
        if (account.MaxQuantity > 0)
            quantity = Math.Min(quantity, account.MaxQuantity);

        return Math.Max(0, quantity);
    }

    /// <summary>
    /// Resolves each attribute value in the combination's attribute XML to an (attribute name,
    /// value name) pair. Values whose mapping or attribute is missing, or whose name is blank, are
    /// skipped; a null combination or empty XML gives an empty list.
    /// </summary>
    public virtual async Task<IList<(string Name, string Value)>> GetCombinationValuesAsync(ProductAttributeCombination combination)
    {
        var values = new List<(string Name, string Value)>();

        if (string.IsNullOrWhiteSpace(combination?.AttributesXml))
            return values;

        foreach (var attributeValue in await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml))
        {
            var mapping = await _productAttributeService.GetProductAttributeMappingByIdAsync(attributeValue.ProductAttributeMappingId);
            var attribute = mapping == null ? null : await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId);

            if (attribute != null && !string.IsNullOrWhiteSpace(attributeValue.Name))
            {
                values.Add((attribute.Name, attributeValue.Name.Trim()));
            }
        }

        return values;
    }

    /// <summary>
    /// Collects (specification name, value) pairs. Option-type entries use the option name, and
    /// other types use the custom value with its HTML removed. The attribute is found through the
    /// option, so any entry whose option or attribute cannot be loaded is skipped.
    /// </summary>
    public virtual async Task<IList<(string Name, string Value)>> GetSpecificationValuesAsync(Product product)
    {
        var values = new List<(string Name, string Value)>();
        var productAttributes = await _specificationAttributeService.GetProductSpecificationAttributesAsync(
            product.Id);

        foreach (var productAttribute in productAttributes)
        {
            var option = await _specificationAttributeService
                .GetSpecificationAttributeOptionByIdAsync(productAttribute.SpecificationAttributeOptionId);
            
            var attribute = option == null
                ? null
                :
                await _specificationAttributeService.GetSpecificationAttributeByIdAsync(option.SpecificationAttributeId);
            
            if (attribute == null)
                continue;

            var value = productAttribute.AttributeType == SpecificationAttributeType.Option
                ? option.Name
                : StripHtml(productAttribute.CustomValue);

            if (!string.IsNullOrWhiteSpace(value))
                values.Add((attribute.Name, value.Trim()));
        }

        return values;
    }

    /// <summary>
    /// Uses the manufacturer with the lowest display order among the product's mappings, including
    /// hidden ones, and returns an empty string when none is found.
    /// </summary>
    public virtual async Task<string> GetBrandAsync(Product product)
    {
        var productManufacturer = (await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id, true))
            .OrderBy(item => item.DisplayOrder).FirstOrDefault();
        
        if (productManufacturer == null)
            return string.Empty;

        var manufacturer = await _manufacturerService.GetManufacturerByIdAsync(productManufacturer.ManufacturerId);
        return manufacturer?.Name ?? string.Empty;
    }

    /// <summary>
    /// Combination pictures come first, then product pictures; duplicates keep their first
    /// position, and the list is cut to the image limit. The store URL, given a single trailing
    /// slash, is passed as the picture location. Pictures without a URL are skipped, so fewer than
    /// the limit may be returned.
    /// </summary>
    public virtual async Task<IList<string>> GetImageUrlsAsync(Product product, ProductAttributeCombination combination,Store store)
    {
        var storeLocation = string.IsNullOrWhiteSpace(store?.Url) ? null : store.Url.TrimEnd('/') + "/";
        var pictureIds = new List<int>();

        if (combination != null)
        {
            foreach (var picture in await _productAttributeService.GetProductAttributeCombinationPicturesAsync(combination.Id))
            {
                pictureIds.Add(picture.PictureId);
            }
        }

        foreach (var picture in await _pictureService.GetPicturesByProductIdAsync(product.Id, AllegroDefaults.MaxImages))
        {
            pictureIds.Add(picture.Id);
        }

        var urls = new List<string>();
        
        foreach (var pictureId in pictureIds.Distinct().Take(AllegroDefaults.MaxImages))
        {
            var url = await _pictureService.GetPictureUrlAsync(pictureId, showDefaultPicture: false, storeLocation: storeLocation);
            
            if (!string.IsNullOrWhiteSpace(url))
                urls.Add(url);
        }

        return urls;
    }

    /// <summary>
    /// Fills each category parameter from product data and sorts the results. Parameters that
    /// describe the product go to the product list, the rest go to the offer list, and required
    /// parameters that got no value are named in the missing list. Values are looked up in priority
    /// order: GTIN, brand or MPN for parameters with those known names, then specification values
    /// with the same name, then combination values.
    /// </summary>
    public virtual async Task<(List<OfferParameter> OfferParameters, List<OfferParameter> ProductParameters,
        List<string> MissingParameters)> MatchParametersAsync(AllegroListingContext context)
    {
        var offerParameters = new List<OfferParameter>();
        var productParameters = new List<OfferParameter>();
        var missingParameters = new List<string>();

        if (context.CategoryParameters == null)
            return (offerParameters, productParameters, missingParameters);

        var product = context.Product;
        var specificationValues = await GetSpecificationValuesAsync(product);
        // A null list means there are no combination values.
        var combinationValues = context.CombinationValues ?? new List<(string Name, string Value)>();
        var brand = await GetBrandAsync(product);
        // A non-blank combination part number overrides the product's part number.
        var mpn = string.IsNullOrWhiteSpace(context.Combination?.ManufacturerPartNumber)
            ? product.ManufacturerPartNumber
            : context.Combination.ManufacturerPartNumber;
        mpn = mpn?.Trim();

        // Ids of the parameters that identify the linked catalog product; offer-level parameters
        // in this set are skipped below.
        var identifierParameters = context.CatalogProduct?.Parameters?
            .Where(parameter => parameter.Options?.IdentifiesProduct ?? false)
            .Select(parameter => parameter.Id)
            .ToHashSet(StringComparer.InvariantCultureIgnoreCase) ?? new HashSet<string>();

        foreach (var parameter in context.CategoryParameters)
        {
            // The condition parameter is never filled here.
            if (string.Equals(parameter.Id, AllegroDefaults.ConditionParameterId, StringComparison.InvariantCultureIgnoreCase))
                continue;

            var describesProduct = (parameter.Options?.DescribesProduct ?? false) || parameter.RequiredForProduct;
            
            // Product-describing parameters are used only when a new catalog product is being
            // created. When the offer links to an existing product they are skipped entirely, so
            // they are never reported as missing.
            if (describesProduct && !context.CreateProduct)
                continue;

            if (!describesProduct && identifierParameters.Contains(parameter.Id))
                continue;

            // For product parameters either required flag makes a value mandatory; offer
            // parameters use only Required.
            var required = describesProduct
                ? (parameter.RequiredForProduct || parameter.Required)
                : parameter.Required;

            var texts = new List<string>();
            
            // When the dedicated GTIN, brand or MPN value is empty, the lookup falls through to
            // specification values with the same name.
            if (AllegroDefaults.GtinParameterNames.Any(name => IsSameName(name, parameter.Name)))
            {
                if (!string.IsNullOrEmpty(context.Gtin))
                    texts.Add(context.Gtin);
            }
            else if (AllegroDefaults.BrandParameterNames.Any(name => IsSameName(name, parameter.Name)))
            {
                if (!string.IsNullOrWhiteSpace(brand))
                    texts.Add(brand);
            }
            else if (AllegroDefaults.MpnParameterNames.Any(name => IsSameName(name, parameter.Name)) && !string.IsNullOrWhiteSpace(mpn))
            {
                texts.Add(mpn);
            }

            if (!texts.Any())
            {
                texts.AddRange(specificationValues
                    .Where(item => IsSameName(item.Name, parameter.Name))
                    .Select(item => item.Value));
            }

            // Combination values are used only when no specification value matched, so
            // specifications take precedence over attribute choices.
            if (!texts.Any())
            {
                texts.AddRange(combinationValues
                    .Where(item => IsSameName(item.Name, parameter.Name))
                    .Select(item => item.Value));
            }

            // Range parameters are never filled, so a required range parameter is always reported
            // as missing.
            var offerParameter = texts.Any() && parameter.Restrictions?.Range != true
                ? ConvertParameterValue(parameter, texts)
                : null;

            if (offerParameter == null)
            {
                if (required)
                    missingParameters.Add(parameter.Name);
                
                continue;
            }

            if (describesProduct)
                productParameters.Add(offerParameter);
            else
                offerParameters.Add(offerParameter);
        }

        return (offerParameters, productParameters, missingParameters);
    }

    /// <summary>
    /// Converts the candidate texts into a value for the parameter's type, or returns null when
    /// none of them fits.
    /// </summary>
    public virtual OfferParameter ConvertParameterValue(CategoryParameter parameter, IList<string> texts)
    {
        var multiple = parameter.Restrictions?.MultipleChoices ?? false;

        switch (parameter.Type?.ToLowerInvariant())
        {
            case "dictionary":
            {
                // Each text is matched to a dictionary entry by trimmed, case-insensitive value.
                // Unmatched texts are dropped, duplicate ids are kept once, and only the first id
                // is used unless the parameter allows multiple choices.
                var ids = texts.Select(text => parameter.Dictionary?
                                .FirstOrDefault(item => IsSameName(item.Value, text))?.Id)
                    .Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();

                if (ids.Any())
                    return new OfferParameter { Id = parameter.Id, ValuesIds = multiple ? ids : ids.Take(1).ToList() };

                // When no text matches the dictionary, the first raw text is sent as a custom
                // value, but only if the parameter allows custom values.
                return parameter.Options?.CustomValuesEnabled != true
                    ? null
                    : new OfferParameter { Id = parameter.Id, Values = texts.Take(1).ToList() };
            }
            case "integer" or "float":
            {
                // The first text that converts to a valid number is used, and later texts are
                // ignored.
                var value = texts.Select(text => ConvertNumber(text, parameter)).FirstOrDefault(item => item != null);
                return value == null ? null : new OfferParameter { Id = parameter.Id, Values = [value] };
            }
            default:
            {
                // Other types cut each text to the maximum length, drop blanks and
                // case-insensitive duplicates, and keep no more than the allowed number of values,
                // with at least one allowed.
                var maxLength = parameter.Restrictions?.MaxLength ?? int.MaxValue;
                var allowedValues = Math.Max(1, parameter.Restrictions?.AllowedNumberOfValues ?? 1);
                var values = texts.Select(text => text.Length > maxLength ? text[..maxLength] : text)
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .Distinct(StringComparer.InvariantCultureIgnoreCase)
                    .Take(allowedValues)
                    .ToList();

                return values.Any() ? new OfferParameter { Id = parameter.Id, Values = values } : null;
            }
        }
    }

    /// <summary>
    /// Builds the offer payload from a prepared context and the account settings. With forUpdate
    /// true it returns after the common parts, leaving out the product set, category and
    /// publication, and it includes price and stock only when the account uploads them. Optional
    /// sections are left null rather than empty when there is nothing to send.
    /// </summary>
    public virtual ProductOfferRequest BuildRequest(AllegroListingContext context, bool forUpdate)
    {
        var account = context.Account;
        
        var request = new ProductOfferRequest
        {
            Name = context.Name,
            Parameters = context.OfferParameters?.Any() == true ? context.OfferParameters : null,
            Images = account.IncludeImages && context.ImageUrls?.Any() == true ? context.ImageUrls.ToList() : null,
            Description = account.IncludeDescription ? context.Description : null,
            External = new IdReference(context.Listing.Sku),
            Delivery = new OfferDelivery
            {
                ShippingRates = new IdReference(account.ShippingRatesId),
                HandlingTime = string.IsNullOrWhiteSpace(account.HandlingTime) ? AllegroDefaults.DefaultHandlingTime : account.HandlingTime
            },
            Payments = new OfferPayments
            {
                Invoice = string.IsNullOrWhiteSpace(account.InvoiceType) ? AllegroDefaults.DefaultInvoiceType : account.InvoiceType
            },
            Language = AllegroAccountService.GetLanguage(account)
        };

        // After-sales services are added only when at least one policy id is set; each unset
        // policy stays null.
        if (!string.IsNullOrWhiteSpace(account.ImpliedWarrantyId) || !string.IsNullOrWhiteSpace(account.ReturnPolicyId)
                                                                  || !string.IsNullOrWhiteSpace(account.WarrantyId))
        {
            request.AfterSalesServices = new AfterSalesServices
            {
                ImpliedWarranty = string.IsNullOrWhiteSpace(account.ImpliedWarrantyId) ? null : new IdReference(account.ImpliedWarrantyId),
                ReturnPolicy = string.IsNullOrWhiteSpace(account.ReturnPolicyId) ? null : new IdReference(account.ReturnPolicyId),
                Warranty = string.IsNullOrWhiteSpace(account.WarrantyId) ? null : new IdReference(account.WarrantyId)
            };
        }

        // The fallback country code is shared by the tax rate and the location.
        var locationCountryCode = string.IsNullOrWhiteSpace(account.LocationCountryCode)
            ? AllegroDefaults.DefaultLocationCountryCode
            : account.LocationCountryCode;
        
        if (account.VatRate != null)
        {
            request.TaxSettings = new OfferTaxSettings
            {
                Subject = "PRODUCT", Rates = new List<OfferTaxRate>
                {
                    new()
                    {
                        // The rate is written with two decimals, so 5.5 becomes "5.50".
                        Rate = account.VatRate.Value.ToString("0.00", CultureInfo.InvariantCulture),
                        CountryCode = locationCountryCode
                    }
                }
            };
        }

        // A location is sent only when a city is set. The province is kept only for the default
        // country and dropped for any other.
        if (!string.IsNullOrWhiteSpace(account.LocationCity))
        {
            request.Location = new OfferLocation
            {
                City = account.LocationCity,
                CountryCode = locationCountryCode,
                PostCode = account.LocationPostCode,
                Province = string.Equals(locationCountryCode, AllegroDefaults.DefaultLocationCountryCode,
                    StringComparison.InvariantCultureIgnoreCase) ? account.LocationProvince : null
            };
        }

        if (!forUpdate || account.UploadPrices)
        {
            // A null context price still produces a selling mode, with the format but no price.
            request.SellingMode = new SellingMode
            {
                Format = "BUY_NOW",
                Price = context.Price == null ? null : new Money
                {
                    Amount = context.Price.Value.ToString("0.00", CultureInfo.InvariantCulture),
                    Currency = AllegroAccountService.GetCurrencyCode(account)
                }
            };
        }

        if (!forUpdate || account.UploadQuantities)
        {
            // The unit is sent only on creation; updates change only the available count.
            request.Stock = new OfferStock
            {
                Available = context.Quantity,
                Unit = forUpdate ? null : "UNIT"
            };
        }

        if (forUpdate)
            return request;

        // The product set always holds one product with quantity 1. Safety information falls back
        // to a no-information marker when the account text is blank.
        var productSet = new ProductSetItem
        {
            Quantity = new ProductSetQuantity { Value = 1 },
            ResponsibleProducer = string.IsNullOrWhiteSpace(account.ResponsibleProducerId)
                ? null
                : new ResponsibleProducerReference
                {
                    Type = "ID",
                    Id = account.ResponsibleProducerId
                },
            ResponsiblePerson = string.IsNullOrWhiteSpace(account.ResponsiblePersonId)
                ? null
                : new IdReference(account.ResponsiblePersonId),
            SafetyInformation = string.IsNullOrWhiteSpace(account.SafetyInformation)
                ? new SafetyInformation { Type = "NO_SAFETY_INFORMATION" }
                : new SafetyInformation
                {
                    Type = "TEXT", Description = account.SafetyInformation.Trim()
                }
        };
        
        // Creating a product sends the name, category, product parameters and images, even when
        // the account leaves images out of the offer. Linking sends only the catalog product id,
        // which is null when the context has no catalog product.
        if (context.CreateProduct)
        {
            productSet.Product = new ProductSetProduct
            {
                Name = context.Name,
                Category = new IdReference(context.CategoryId),
                Parameters = context.ProductParameters?.Any() == true ? context.ProductParameters : null,
                Images = context.ImageUrls?.Any() == true ? context.ImageUrls.ToList() : null
            };
        }
        else
        {
            productSet.Product = new ProductSetProduct { Id = context.CatalogProduct?.Id };
        }

        request.ProductSet = [productSet];
        request.Category = string.IsNullOrWhiteSpace(context.CategoryId) ? null : new IdReference(context.CategoryId);
        // New offers are published as active or inactive according to the account setting; this
        // method never sets a publication status on updates.
        request.Publication = new OfferPublication
        {
            Status = account.ActivateOffers ? AllegroDefaults.PublicationActive : AllegroDefaults.PublicationInactive
        };

        return request;
    }

    #endregion
}
