// Stands in for Allegro's API: a small working replacement of the Allegro REST API and its OAuth server,
// with in-memory state, serving only the endpoints the plug-in's client calls, plus two test endpoints of its own
// (POST /test/buy places a buyer's order on an existing offer, POST /test/faults makes the next requests to a path fail).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using AllegroApi;
using static AllegroApi.State;

var builder = WebApplication.CreateBuilder(args);
var state = new State
{
    Applications = builder.Configuration.GetSection("Applications").GetChildren()
        .Select(section => new Application(section["ClientId"], section["ClientSecret"])).ToList(),
    AccessTokenSeconds = builder.Configuration.GetValue("AccessTokenLifetimeSeconds", 43200),
    OperationSeconds = builder.Configuration.GetValue("OperationSeconds", 2),
    Data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
        documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsObject()
};
var sellerId = Str(state.Data["seller"], "id");
var app = builder.Build();

#region Plumbing

static Task Send(HttpContext ctx, int status, JsonNode body = null, string contentType = MediaType)
{
    ctx.Response.StatusCode = status;
    if (body is null)
        return Task.CompletedTask;
    ctx.Response.ContentType = contentType;
    return ctx.Response.WriteAsync(body.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
}

static Task Fail(HttpContext ctx, int status, params JsonObject[] errors) =>
    Send(ctx, status, new JsonObject { ["errors"] = new JsonArray(errors) });

static Task OAuthFail(HttpContext ctx, int status, string error, string description) =>
    Send(ctx, status, new JsonObject { ["error"] = error, ["error_description"] = description }, "application/json");

static async Task<JsonObject> ReadBody(HttpContext ctx)
{
    try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; }
    catch (JsonException) { return null; }
}

static bool IsUser(HttpContext ctx) => ctx.Items["user"] is string;

static Task Forbidden(HttpContext ctx) => Fail(ctx, 403, Error("AccessDenied", "This resource needs a token granted by a user"));

app.Use(async (ctx, next) =>
{
    ctx.Response.Headers["Trace-Id"] = Guid.NewGuid().ToString("N");
    var path = ctx.Request.Path.Value ?? string.Empty;

    Fault fault = null;
    lock (state)
    {
        if (state.Faults.TryGetValue(path, out var found) && found.Remaining > 0)
            state.Faults[path] = (fault = found) with { Remaining = found.Remaining - 1 };
    }
    if (fault is not null)
    {
        ctx.Response.Headers.RetryAfter = "0";
        await Fail(ctx, fault.Status, Error("ServiceUnavailable", $"Injected failure ({fault.Status})"));
        return;
    }

    if (path.StartsWith("/auth/", StringComparison.Ordinal) || path.StartsWith("/test/", StringComparison.Ordinal))
    {
        await next();
        return;
    }

    if (!ctx.Request.Headers.Accept.ToString().Contains(MediaType, StringComparison.OrdinalIgnoreCase))
    {
        await Fail(ctx, 406, Error("NotAcceptable", $"The Accept header must be {MediaType}"));
        return;
    }

    if ((ctx.Request.ContentLength ?? 0) > 0 && !(ctx.Request.ContentType ?? string.Empty).Contains(MediaType, StringComparison.OrdinalIgnoreCase))
    {
        await Fail(ctx, 415, Error("UnsupportedMediaType", $"The Content-Type header must be {MediaType}"));
        return;
    }

    var authorization = ctx.Request.Headers.Authorization.ToString();
    AccessToken token = null;
    lock (state)
    {
        if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            state.AccessTokens.TryGetValue(authorization[7..].Trim(), out token);
    }
    if (token is null || token.ExpiresAt <= DateTime.UtcNow)
    {
        await OAuthFail(ctx, 401, "invalid_token", token is null ? "Invalid access token" : "Access token expired");
        return;
    }

    ctx.Items["user"] = token.UserId;
    await next();
});

#endregion

#region OAuth

// A known client may use any absolute http or https redirect_uri here. Allegro accepts only a
// redirect address registered for the application.
string CheckAuthorizeRequest(string clientId, string redirectUri)
{
    if (!state.Applications.Any(application => application.ClientId == clientId))
        return "Unknown client_id";
    return Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
        ? null
        : "redirect_uri must be an absolute http(s) address";
}

static string AddQuery(string uri, string query) => uri + (uri.Contains('?') ? "&" : "?") + query;

// Nobody logs in here: the page always offers the seller account from data.json. Allegro first
// asks the user to sign in and grants access to the account that signed in.
app.MapGet("/auth/oauth/authorize", (HttpContext ctx) =>
{
    var query = ctx.Request.Query;
    var error = CheckAuthorizeRequest(query["client_id"], query["redirect_uri"]);
    if (error is not null)
        return Send(ctx, 400, JsonValue.Create(error), "application/json");
    if (query["response_type"] != "code")
    {
        ctx.Response.Redirect(AddQuery(query["redirect_uri"], $"error=unsupported_response_type&state={Uri.EscapeDataString(query["state"].ToString())}"));
        return Task.CompletedTask;
    }

    var hidden = string.Concat(query.Select(pair =>
        $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(pair.Key)}\" value=\"{WebUtility.HtmlEncode(pair.Value.ToString())}\">"));
    var html = $"""
        <!DOCTYPE html><html><head><meta charset="utf-8"><title>Allegro replacement - authorization</title></head>
        <body style="font-family:sans-serif;max-width:40em;margin:3em auto">
        <h1>Authorize application</h1>
        <p>The application <b>{WebUtility.HtmlEncode(query["client_id"])}</b> asks for access to the account
        <b>{WebUtility.HtmlEncode(Str(state.Data["seller"], "login"))}</b>.</p>
        <form method="post" action="/auth/oauth/authorize">{hidden}
        <button type="submit" name="decision" value="allow" id="allow">Allow</button>
        <button type="submit" name="decision" value="deny" id="deny">Deny</button></form></body></html>
        """;
    ctx.Response.ContentType = "text/html; charset=utf-8";
    return ctx.Response.WriteAsync(html);
});

app.MapPost("/auth/oauth/authorize", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    string redirectUri = form["redirect_uri"], clientId = form["client_id"], stateParam = form["state"];
    var error = CheckAuthorizeRequest(clientId, redirectUri);
    if (error is not null)
    {
        await Send(ctx, 400, JsonValue.Create(error), "application/json");
        return;
    }

    var suffix = string.IsNullOrEmpty(stateParam) ? string.Empty : $"&state={Uri.EscapeDataString(stateParam)}";
    if (form["decision"] != "allow")
    {
        ctx.Response.Redirect(AddQuery(redirectUri, "error=access_denied&error_description=The+user+denied+access" + suffix));
        return;
    }

    string challenge = form["code_challenge"], method = form["code_challenge_method"];
    var code = NewToken();
    lock (state)
        state.Codes[code] = new AuthCode(clientId, redirectUri, string.IsNullOrEmpty(challenge) ? null : challenge,
            string.IsNullOrEmpty(method) ? "plain" : method, sellerId, DateTime.UtcNow.AddMinutes(10));
    ctx.Response.Redirect(AddQuery(redirectUri, $"code={code}{suffix}"));
});

app.MapPost("/auth/oauth/token", async (HttpContext ctx) =>
{
    var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
    string Param(string name) => form?[name].FirstOrDefault() ?? ctx.Request.Query[name].FirstOrDefault();

    var authorization = ctx.Request.Headers.Authorization.ToString();
    string[] credentials = null;
    if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
    {
        try { credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim())).Split(':', 2); }
        catch (FormatException) { }
    }
    var client = credentials?.Length == 2
        ? state.Applications.FirstOrDefault(application => application.ClientId == credentials[0] && application.ClientSecret == credentials[1])
        : null;
    if (client is null)
    {
        await OAuthFail(ctx, 401, "invalid_client", "Bad client credentials");
        return;
    }

    // Tokens here are random strings looked up in memory. Allegro issues JWT access tokens that
    // carry claims, so code that reads a token's contents finds none here.
    JsonObject Issue(string userId, bool withRefreshToken)
    {
        var accessToken = NewToken();
        state.AccessTokens[accessToken] = new AccessToken(client.ClientId, userId, DateTime.UtcNow.AddSeconds(state.AccessTokenSeconds));
        var result = new JsonObject
        {
            ["access_token"] = accessToken, ["token_type"] = "bearer", ["expires_in"] = state.AccessTokenSeconds,
            ["scope"] = "allegro:api:sale:offers:read allegro:api:sale:offers:write allegro:api:orders:read allegro:api:orders:write",
            ["allegro_api"] = true, ["jti"] = Guid.NewGuid().ToString()
        };
        if (withRefreshToken)
        {
            var refreshToken = NewToken();
            state.RefreshTokens[refreshToken] = new RefreshToken(client.ClientId, userId);
            result["refresh_token"] = refreshToken;
        }
        return result;
    }

    (int Status, JsonObject Body) outcome;
    lock (state)
    {
        switch (Param("grant_type"))
        {
            case "authorization_code":
                var code = Param("code") ?? string.Empty;
                if (!state.Codes.Remove(code, out var issued) || issued.ExpiresAt < DateTime.UtcNow || issued.ClientId != client.ClientId)
                    outcome = (400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid authorization code" });
                else if (issued.RedirectUri != Param("redirect_uri"))
                    outcome = (400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "redirect_uri does not match the authorization request" });
                else if (issued.Challenge is not null && (Param("code_verifier") is not { } verifier ||
                         (issued.ChallengeMethod == "S256" ? S256(verifier) : verifier) != issued.Challenge))
                    outcome = (400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "PKCE verification failed" });
                else
                    outcome = (200, Issue(issued.UserId, true));
                break;
            case "refresh_token":
                var refresh = Param("refresh_token") ?? string.Empty;
                if (!state.RefreshTokens.TryGetValue(refresh, out var granted) || granted.ClientId != client.ClientId)
                    outcome = (400, new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Invalid refresh token" });
                else
                {
                    state.RefreshTokens.Remove(refresh);
                    outcome = (200, Issue(granted.UserId, true));
                }
                break;
            case "client_credentials":
                outcome = (200, Issue(null, false));
                break;
            default:
                outcome = (400, new JsonObject { ["error"] = "unsupported_grant_type", ["error_description"] = "Unsupported grant_type" });
                break;
        }
    }
    await Send(ctx, outcome.Status, outcome.Body, "application/json");
});

#endregion

#region Seller, marketplaces and seller lists

app.MapGet("/me", (HttpContext ctx) => IsUser(ctx) ? Send(ctx, 200, state.Data["seller"].DeepClone()) : Forbidden(ctx));
app.MapGet("/marketplaces", (HttpContext ctx) => Send(ctx, 200, new JsonObject { ["marketplaces"] = state.List("marketplaces").DeepClone() }));

foreach (var (path, dataName) in new[]
         {
             ("/sale/shipping-rates", "shippingRates"), ("/after-sales-service-conditions/return-policies", "returnPolicies"),
             ("/after-sales-service-conditions/implied-warranties", "impliedWarranties"), ("/after-sales-service-conditions/warranties", "warranties"),
             ("/sale/responsible-producers", "responsibleProducers"), ("/sale/responsible-persons", "responsiblePersons"),
             ("/sale/payment-methods", "paymentMethods"), ("/order/carriers", "carriers")
         })
{
    app.MapGet(path, (HttpContext ctx) => IsUser(ctx)
        ? Send(ctx, 200, new JsonObject { [dataName] = state.List(dataName).DeepClone(), ["count"] = state.List(dataName).Count })
        : Forbidden(ctx));
}

#endregion

#region Categories and catalogue

app.MapGet("/sale/categories", (HttpContext ctx) =>
{
    string parentId = ctx.Request.Query["parent.id"];
    if (!string.IsNullOrEmpty(parentId) && state.Category(parentId) is null)
        return Fail(ctx, 404, Error("NOT_FOUND", $"Category {parentId} not found", "parent.id"));
    var children = state.Objects("categories").Where(category => Str(category, "parentId") == (string.IsNullOrEmpty(parentId) ? null : parentId));
    return Send(ctx, 200, new JsonObject { ["categories"] = new JsonArray(children.Select(state.CategoryOut).ToArray<JsonNode>()) });
});

app.MapGet("/sale/categories/{id}", (HttpContext ctx, string id) => state.Category(id) is { } category
    ? Send(ctx, 200, state.CategoryOut(category))
    : Fail(ctx, 404, Error("NOT_FOUND", $"Category {id} not found")));

app.MapGet("/sale/categories/{id}/parameters", (HttpContext ctx, string id) => state.Category(id) is { } category
    ? Send(ctx, 200, new JsonObject { ["parameters"] = new JsonArray(state.CategoryParameters(category).Select(parameter => parameter.DeepClone()).ToArray()) })
    : Fail(ctx, 404, Error("NOT_FOUND", $"Category {id} not found")));

app.MapGet("/sale/matching-categories", (HttpContext ctx) =>
{
    var words = (ctx.Request.Query["name"].ToString() ?? string.Empty).ToLowerInvariant()
        .Split(new[] { ' ', ',', '.', '-', '/', '(', ')' }, StringSplitOptions.RemoveEmptyEntries).Where(word => word.Length >= 3).ToList();
    if (!words.Any())
        return Fail(ctx, 422, Error("VALIDATION_ERROR", "Parameter name must contain a word of at least 3 characters", "name"));

    JsonObject WithParents(JsonObject category) => category is null ? null : new JsonObject
    {
        ["id"] = Str(category, "id"), ["name"] = Str(category, "name"),
        ["parent"] = WithParents(state.Category(Str(category, "parentId")))
    };

    var matches = state.Objects("categories").Where(category => category["leaf"]?.GetValue<bool>() == true)
        .Select(category => (Category: category, Score: words.Count(word =>
            Str(category, "name").Contains(word, StringComparison.OrdinalIgnoreCase) ||
            (category["keywords"] as JsonArray ?? new JsonArray()).Any(keyword => word.StartsWith(keyword.ToString(), StringComparison.OrdinalIgnoreCase)))))
        .Where(match => match.Score > 0).OrderByDescending(match => match.Score)
        .Select(match => (JsonNode)WithParents(match.Category)).ToArray();
    return Send(ctx, 200, new JsonObject { ["matchingCategories"] = new JsonArray(matches) });
});

bool HasGtin(JsonObject product, string gtin) =>
    (product["parameters"] as JsonArray ?? new JsonArray()).Any(parameter => Str(parameter, "id") == "225693" &&
        (parameter["values"] as JsonArray ?? new JsonArray()).Any(value => value?.ToString().TrimStart('0') == gtin.TrimStart('0')));

app.MapGet("/sale/products", (HttpContext ctx) =>
{
    string phrase = ctx.Request.Query["phrase"], mode = ctx.Request.Query["mode"];
    if (string.IsNullOrWhiteSpace(phrase))
        return Fail(ctx, 422, Error("VALIDATION_ERROR", "Parameter phrase is required", "phrase"));
    var digits = new string(phrase.Where(char.IsDigit).ToArray());
    List<JsonObject> products;
    lock (state)
        products = state.Objects("products").Where(product => mode == "GTIN"
            ? digits.Length > 0 && HasGtin(product, digits)
            : Str(product, "name").Contains(phrase, StringComparison.OrdinalIgnoreCase)).ToList();
    return Send(ctx, 200, new JsonObject { ["products"] = new JsonArray(products.Select(state.ProductOut).ToArray<JsonNode>()) });
});

#endregion

#region Offers

void CheckParameter(List<JsonObject> errors, JsonObject given, JsonObject definition, string path)
{
    var id = Str(definition, "id");
    var ids = (given["valuesIds"] as JsonArray ?? new JsonArray()).Select(value => value?.ToString()).ToList();
    var values = (given["values"] as JsonArray ?? new JsonArray()).Select(value => value?.ToString()).ToList();
    var restrictions = definition["restrictions"];
    var metadata = new JsonObject { ["parameterId"] = id };
    if (!ids.Any() && !values.Any())
        errors.Add(Error("ParameterValueMissing", $"Parameter {Str(definition, "name")} has no value", path, metadata));
    switch (Str(definition, "type"))
    {
        case "dictionary":
            var dictionary = (definition["dictionary"] as JsonArray ?? new JsonArray()).Select(item => Str(item, "id")).ToHashSet();
            if (ids.Any(value => !dictionary.Contains(value)))
                errors.Add(Error("ParameterInvalidValue", $"Parameter {Str(definition, "name")} has a value outside its dictionary", path, metadata));
            if (values.Any() && definition["options"]?["customValuesEnabled"]?.GetValue<bool>() != true)
                errors.Add(Error("ParameterCustomValueNotAllowed", $"Parameter {Str(definition, "name")} takes dictionary values only", path, metadata));
            if (ids.Count + values.Count > 1 && restrictions?["multipleChoices"]?.GetValue<bool>() != true)
                errors.Add(Error("ParameterTooManyValues", $"Parameter {Str(definition, "name")} takes one value", path, metadata));
            break;
        case "integer" or "float":
            foreach (var value in values)
            {
                if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ||
                    (Str(definition, "type") == "integer" && number != decimal.Truncate(number)) ||
                    (restrictions?["min"] is { } min && number < min.GetValue<decimal>()) ||
                    (restrictions?["max"] is { } max && number > max.GetValue<decimal>()))
                    errors.Add(Error("ParameterInvalidValue", $"Parameter {Str(definition, "name")} has an invalid number {value}", path, metadata));
            }
            break;
        default:
            var maxLength = restrictions?["maxLength"]?.GetValue<int>() ?? int.MaxValue;
            if (values.Any(value => value?.Length > maxLength))
                errors.Add(Error("ParameterTooLong", $"Parameter {Str(definition, "name")} may have at most {maxLength} characters", path, metadata));
            if (values.Count > (restrictions?["allowedNumberOfValues"]?.GetValue<int>() ?? 1))
                errors.Add(Error("ParameterTooManyValues", $"Parameter {Str(definition, "name")} has too many values", path, metadata));
            break;
    }
}

// Validates an offer document (a new one, or a stored one with a patch merged in)
List<JsonObject> ValidateOffer(JsonObject offer, bool creating)
{
    var errors = new List<JsonObject>();
    var name = Str(offer, "name");
    if (string.IsNullOrWhiteSpace(name))
        errors.Add(Error("MissingName", "The offer name is required", "name"));
    else if (name.Length > 75)
        errors.Add(Error("NameTooLong", $"The offer name may have at most 75 characters, it has {name.Length}", "name"));

    if (!TryAmount(offer["sellingMode"]?["price"], out var price) || price <= 0)
        errors.Add(Error("InvalidPrice", "The price must be a number greater than zero", "sellingMode.price.amount"));
    else if (Get(offer, "sellingMode", "price", "currency") is { } currency && currency != "PLN")
        errors.Add(Error("InvalidCurrency", $"Currency {currency} is not the marketplace currency PLN", "sellingMode.price.currency"));

    if (offer["stock"]?["available"] is not JsonValue stock || !stock.TryGetValue<int>(out var available) || available < 0)
        errors.Add(Error("InvalidStock", "The available stock must be a whole number not below zero", "stock.available"));

    void CheckReference(string id, string list, string path)
    {
        if (id is not null && !state.Objects(list).Any(item => Str(item, "id") == id))
            errors.Add(Error("NotFound", $"{path} {id} does not exist", path));
    }

    var shippingRates = Get(offer, "delivery", "shippingRates", "id");
    if (shippingRates is null)
        errors.Add(Error("MissingShippingRates", "Shipping rates are required", "delivery.shippingRates.id"));
    CheckReference(shippingRates, "shippingRates", "delivery.shippingRates.id");
    CheckReference(Get(offer, "afterSalesServices", "returnPolicy", "id"), "returnPolicies", "afterSalesServices.returnPolicy.id");
    CheckReference(Get(offer, "afterSalesServices", "impliedWarranty", "id"), "impliedWarranties", "afterSalesServices.impliedWarranty.id");
    CheckReference(Get(offer, "afterSalesServices", "warranty", "id"), "warranties", "afterSalesServices.warranty.id");

    var item = (offer["productSet"] as JsonArray)?.FirstOrDefault();
    if (item is null)
    {
        errors.Add(Error("MissingProductSet", "The offer needs a product", "productSet"));
        return errors;
    }
    CheckReference(Get(item, "responsibleProducer", "id"), "responsibleProducers", "productSet[0].responsibleProducer.id");
    CheckReference(Get(item, "responsiblePerson", "id"), "responsiblePersons", "productSet[0].responsiblePerson.id");

    var productId = Get(item, "product", "id");
    var catalogProduct = productId is null ? null : state.Objects("products").FirstOrDefault(product => Str(product, "id") == productId);
    if (productId is not null && catalogProduct is null)
        errors.Add(Error("ProductNotFound", $"Product {productId} does not exist", "productSet[0].product.id"));

    var categoryId = Get(offer, "category", "id") ?? Get(item, "product", "category", "id") ?? Str(catalogProduct, "categoryId");
    var category = state.Category(categoryId);
    if (category is null)
    {
        errors.Add(Error("CategoryNotFound", $"Category {categoryId} does not exist", "category.id"));
        return errors;
    }
    if (category["leaf"]?.GetValue<bool>() != true)
        errors.Add(Error("CategoryNotLeaf", $"Category {categoryId} is not a leaf category", "category.id"));

    var definitions = state.CategoryParameters(category).ToDictionary(parameter => Str(parameter, "id"));
    var offerParameters = (offer["parameters"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
    var productParameters = (item["product"]?["parameters"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
    foreach (var (parameter, path) in offerParameters.Select(p => (p, "parameters")).Concat(productParameters.Select(p => (p, "productSet[0].product.parameters"))))
    {
        if (definitions.TryGetValue(Str(parameter, "id") ?? string.Empty, out var definition))
            CheckParameter(errors, parameter, definition, path);
        else
            errors.Add(Error("ParameterNotFound", $"Parameter {Str(parameter, "id")} is not defined in category {categoryId}", path));
    }

    var givenIds = offerParameters.Concat(productParameters).Select(parameter => Str(parameter, "id"))
        .Concat((catalogProduct?["parameters"] as JsonArray ?? new JsonArray()).Select(parameter => Str(parameter, "id"))).ToHashSet();
    foreach (var definition in definitions.Values.Where(definition => !givenIds.Contains(Str(definition, "id"))))
    {
        if (definition["required"]?.GetValue<bool>() == true ||
            (creating && productId is null && definition["requiredForProduct"]?.GetValue<bool>() == true))
            errors.Add(Error("MissingRequiredParameter", $"Required parameter {Str(definition, "name")} is missing", "parameters",
                new JsonObject { ["parameterId"] = Str(definition, "id") }));
    }

    if (creating && productId is null && (item["product"]?["images"] as JsonArray ?? new JsonArray()).Count == 0)
        errors.Add(Error("MissingImages", "A new product needs at least one image", "productSet[0].product.images"));

    return errors;
}

app.MapPost("/sale/product-offers", async (HttpContext ctx) =>
{
    if (!IsUser(ctx)) { await Forbidden(ctx); return; }
    if (await ReadBody(ctx) is not { } offer) { await Fail(ctx, 400, Error("InvalidJson", "The request body is not a JSON object")); return; }

    string id = null, operationId = null;
    List<JsonObject> errors;
    lock (state)
    {
        errors = ValidateOffer(offer, true);
        if (errors.Any())
            goto send;

        id = (state.NextOfferId++).ToString(CultureInfo.InvariantCulture);
        var item = offer["productSet"]![0]!.AsObject();
        var requestedStatus = Get(offer, "publication", "status") ?? "INACTIVE";
        var categoryId = Get(offer, "category", "id") ?? Get(item, "product", "category", "id")
            ?? Str(state.Objects("products").First(product => Str(product, "id") == Get(item, "product", "id")), "categoryId");
        if (Get(item, "product", "id") is null)
        {
            //a new product card goes into the catalogue; publishing such an offer is asynchronous
            var product = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["name"] = Get(item, "product", "name") ?? Str(offer, "name"), ["categoryId"] = categoryId,
                ["parameters"] = item["product"]?["parameters"]?.DeepClone() ?? new JsonArray(), ["images"] = item["product"]?["images"]?.DeepClone()
            };
            state.List("products").Add(product);
            item["product"] = new JsonObject { ["id"] = Str(product, "id") };
            operationId = Guid.NewGuid().ToString();
            state.Operations[operationId] = new Operation(operationId, id, DateTime.UtcNow, DateTime.UtcNow.AddSeconds(state.OperationSeconds), requestedStatus);
        }

        offer["id"] = id;
        offer["category"] = new JsonObject { ["id"] = categoryId };
        offer["createdAt"] = Now();
        offer["updatedAt"] = Now();
        offer["validation"] = new JsonObject { ["errors"] = new JsonArray(), ["warnings"] = new JsonArray(), ["validatedAt"] = Now() };
        SetPublication(offer, operationId is null ? requestedStatus : "INACTIVE", null);
        state.Offers[id] = offer;
    }

    send:
    if (errors.Any())
    {
        await Fail(ctx, 422, errors.ToArray());
        return;
    }
    if (operationId is not null)
        ctx.Response.Headers.Location = $"{ctx.Request.Scheme}://{ctx.Request.Host}/sale/product-offers/{id}/operations/{operationId}";
    await Send(ctx, operationId is null ? 201 : 202, offer.DeepClone());
});

app.MapMethods("/sale/product-offers/{id}", new[] { "PATCH" }, async (HttpContext ctx, string id) =>
{
    if (!IsUser(ctx)) { await Forbidden(ctx); return; }
    if (await ReadBody(ctx) is not { } patch) { await Fail(ctx, 400, Error("InvalidJson", "The request body is not a JSON object")); return; }

    (int Status, JsonNode Body) outcome;
    lock (state)
    {
        state.CompleteOperations();
        if (!state.Offers.TryGetValue(id, out var offer))
            outcome = (404, new JsonObject { ["errors"] = new JsonArray(Error("NOT_FOUND", $"Offer {id} not found")) });
        else if (state.HasPendingOperation(id))
            outcome = (409, new JsonObject { ["errors"] = new JsonArray(Error("CONFLICT", $"Another change of offer {id} is in progress")) });
        else
        {
            var updated = offer.DeepClone().AsObject();
            var requestedStatus = Get(patch, "publication", "status");
            patch.Remove("publication");
            Merge(updated, patch);
            var errors = ValidateOffer(updated, false);
            if (errors.Any())
                outcome = (422, new JsonObject { ["errors"] = new JsonArray(errors.ToArray<JsonNode>()) });
            else
            {
                SetPublication(updated, requestedStatus ?? Get(offer, "publication", "status"),
                    requestedStatus == "ENDED" ? "USER" : Get(offer, "publication", "endedBy"));
                updated["updatedAt"] = Now();
                state.Offers[id] = updated;
                outcome = (200, updated.DeepClone());
            }
        }
    }
    await Send(ctx, outcome.Status, outcome.Body);
});

app.MapGet("/sale/product-offers/{id}", (HttpContext ctx, string id) =>
{
    if (!IsUser(ctx)) return Forbidden(ctx);
    lock (state)
    {
        state.CompleteOperations();
        return state.Offers.TryGetValue(id, out var offer)
            ? Send(ctx, 200, offer.DeepClone())
            : Fail(ctx, 404, Error("NOT_FOUND", $"Offer {id} not found"));
    }
});

app.MapGet("/sale/product-offers/{id}/operations/{operationId}", (HttpContext ctx, string id, string operationId) =>
{
    if (!IsUser(ctx)) return Forbidden(ctx);
    lock (state)
    {
        state.CompleteOperations();
        if (!state.Operations.TryGetValue(operationId, out var operation) || operation.OfferId != id)
            return Fail(ctx, 404, Error("NOT_FOUND", $"Operation {operationId} of offer {id} not found"));

        var done = operation.CompleteAt <= DateTime.UtcNow;
        var body = new JsonObject
        {
            ["offer"] = new JsonObject { ["id"] = id },
            ["operation"] = new JsonObject { ["id"] = operationId, ["status"] = done ? "DONE" : "IN_PROGRESS", ["startedAt"] = operation.StartedAt.ToString("O") }
        };
        ctx.Response.Headers.Location = done
            ? $"{ctx.Request.Scheme}://{ctx.Request.Host}/sale/product-offers/{id}"
            : $"{ctx.Request.Scheme}://{ctx.Request.Host}/sale/product-offers/{id}/operations/{operationId}";
        if (!done)
            ctx.Response.Headers.RetryAfter = "1";
        return Send(ctx, done ? 303 : 202, body);
    }
});

// Only external.id filters this list. Other filters that Allegro's offer listing accepts, such as
// name or publication.status, are ignored here, so all offers are returned.
app.MapGet("/sale/offers", (HttpContext ctx) =>
{
    if (!IsUser(ctx)) return Forbidden(ctx);
    var offset = int.TryParse(ctx.Request.Query["offset"], out var o) ? o : 0;
    var limit = int.TryParse(ctx.Request.Query["limit"], out var l) ? l : 20;
    if (offset < 0 || limit < 1 || limit > 1000)
        return Fail(ctx, 422, Error("VALIDATION_ERROR", "offset must be >= 0 and limit between 1 and 1000", "limit"));
    string external = ctx.Request.Query["external.id"];
    lock (state)
    {
        state.CompleteOperations();
        var offers = state.Offers.Values.Where(offer => string.IsNullOrEmpty(external) || Get(offer, "external", "id") == external).ToList();
        var page = offers.Skip(offset).Take(limit).Select(offer => (JsonNode)new JsonObject
        {
            ["id"] = Str(offer, "id"), ["name"] = Str(offer, "name"), ["category"] = offer["category"]?.DeepClone(),
            ["external"] = offer["external"]?.DeepClone(), ["sellingMode"] = offer["sellingMode"]?.DeepClone(),
            ["stock"] = offer["stock"]?.DeepClone(), ["publication"] = offer["publication"]?.DeepClone()
        }).ToArray();
        return Send(ctx, 200, new JsonObject { ["offers"] = new JsonArray(page), ["count"] = page.Length, ["totalCount"] = offers.Count });
    }
});

app.MapDelete("/sale/offers/{id}", (HttpContext ctx, string id) =>
{
    if (!IsUser(ctx)) return Forbidden(ctx);
    lock (state)
    {
        state.CompleteOperations();
        if (!state.Offers.TryGetValue(id, out var offer))
            return Fail(ctx, 404, Error("NOT_FOUND", $"Offer {id} not found"));
        if (Get(offer, "publication", "status") != "INACTIVE")
            return Fail(ctx, 422, Error("OfferNotInactive", "Only inactive (draft) offers can be deleted"));
        state.Offers.Remove(id);
        return Send(ctx, 204);
    }
});

#endregion

#region Orders

// Only updatedAt.gte, updatedAt.lte and status filter the forms. Other filters that Allegro's
// checkout form listing accepts, such as fulfillment.status, are ignored here.
app.MapGet("/order/checkout-forms", (HttpContext ctx) =>
{
    if (!IsUser(ctx)) return Forbidden(ctx);
    var query = ctx.Request.Query;
    var offset = int.TryParse(query["offset"], out var o) ? o : 0;
    var limit = int.TryParse(query["limit"], out var l) ? l : 100;
    if (offset < 0 || limit < 1 || limit > 100)
        return Fail(ctx, 422, Error("VALIDATION_ERROR", "offset must be >= 0 and limit between 1 and 100", "limit"));
    DateTimeOffset? Date(string name) => DateTimeOffset.TryParse(query[name], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : null;
    DateTimeOffset? from = Date("updatedAt.gte"), to = Date("updatedAt.lte");
    string status = query["status"];
    lock (state)
    {
        var forms = state.Forms.Values
            .Select(form => (Form: form, UpdatedAt: DateTimeOffset.Parse(Str(form, "updatedAt"), CultureInfo.InvariantCulture)))
            .Where(item => (from is null || item.UpdatedAt >= from) && (to is null || item.UpdatedAt <= to) &&
                           (string.IsNullOrEmpty(status) || Str(item.Form, "status") == status))
            .OrderBy(item => item.UpdatedAt).Select(item => item.Form).ToList();
        var page = forms.Skip(offset).Take(limit).Select(form => form.DeepClone()).ToArray();
        return Send(ctx, 200, new JsonObject { ["checkoutForms"] = new JsonArray(page), ["count"] = page.Length, ["totalCount"] = forms.Count });
    }
});

app.MapGet("/order/checkout-forms/{id}", (HttpContext ctx, string id) =>
{
    if (!IsUser(ctx)) return Forbidden(ctx);
    lock (state)
        return state.Forms.TryGetValue(id, out var form)
            ? Send(ctx, 200, form.DeepClone())
            : Fail(ctx, 404, Error("NOT_FOUND", $"Checkout form {id} not found"));
});

app.MapPut("/order/checkout-forms/{id}/fulfillment", async (HttpContext ctx, string id) =>
{
    if (!IsUser(ctx)) { await Forbidden(ctx); return; }
    var body = await ReadBody(ctx);
    var status = Str(body, "status");
    string revision = ctx.Request.Query["checkoutForm.revision"];
    var statuses = new[] { "NEW", "PROCESSING", "READY_FOR_SHIPMENT", "READY_FOR_PICKUP", "SENT", "PICKED_UP", "CANCELLED", "SUSPENDED", "RETURNED" };
    (int Status, JsonObject Error) outcome = (204, null);
    lock (state)
    {
        if (!state.Forms.TryGetValue(id, out var form))
            outcome = (404, Error("NOT_FOUND", $"Checkout form {id} not found"));
        else if (!string.IsNullOrEmpty(revision) && revision != Str(form, "revision"))
            outcome = (409, Error("CONFLICT", $"Revision {revision} is not the current revision of the checkout form", "checkoutForm.revision"));
        else if (!statuses.Contains(status))
            outcome = (422, Error("VALIDATION_ERROR", $"Unknown fulfillment status {status}", "status"));
        else
        {
            form["fulfillment"]!["status"] = status;
            form["revision"] = NewToken()[..8];
            form["updatedAt"] = Now();
        }
    }
    await (outcome.Error is null ? Send(ctx, 204) : Fail(ctx, outcome.Status, outcome.Error));
});

app.MapPost("/order/checkout-forms/{id}/shipments", async (HttpContext ctx, string id) =>
{
    if (!IsUser(ctx)) { await Forbidden(ctx); return; }
    var body = await ReadBody(ctx) ?? new JsonObject();
    var errors = new List<JsonObject>();
    JsonObject shipment = null;
    lock (state)
    {
        if (!state.Forms.TryGetValue(id, out var form))
            goto send;

        var carrierId = Str(body, "carrierId");
        var waybill = Str(body, "waybill");
        if (!state.Objects("carriers").Any(carrier => Str(carrier, "id") == carrierId))
            errors.Add(Error("VALIDATION_ERROR", $"Unknown carrier {carrierId}", "carrierId"));
        if (carrierId == "OTHER" && string.IsNullOrWhiteSpace(Str(body, "carrierName")))
            errors.Add(Error("VALIDATION_ERROR", "carrierName is required for carrier OTHER", "carrierName"));
        if (string.IsNullOrWhiteSpace(waybill) || waybill.Length > 64)
            errors.Add(Error("VALIDATION_ERROR", "waybill is required and may have at most 64 characters", "waybill"));
        var formLineItems = (form["lineItems"] as JsonArray ?? new JsonArray()).Select(item => Str(item, "id")).ToHashSet();
        var lineItems = (body["lineItems"] as JsonArray ?? new JsonArray()).Select(item => Str(item, "id")).ToList();
        if (!lineItems.Any())
            errors.Add(Error("VALIDATION_ERROR", "lineItems are required", "lineItems"));
        foreach (var lineItem in lineItems.Where(lineItem => !formLineItems.Contains(lineItem)))
            errors.Add(Error("VALIDATION_ERROR", $"Line item {lineItem} does not belong to checkout form {id}", "lineItems"));
        if (errors.Any())
            goto send;

        shipment = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["carrierId"] = carrierId, ["carrierName"] = Str(body, "carrierName"), ["waybill"] = waybill,
            ["lineItems"] = new JsonArray(lineItems.Select(lineItem => (JsonNode)new JsonObject { ["id"] = lineItem }).ToArray()), ["createdAt"] = Now()
        };
        if (!state.Shipments.TryGetValue(id, out var shipments))
            state.Shipments[id] = shipments = new JsonArray();
        shipments.Add(shipment);
    }

    send:
    if (errors.Any())
        await Fail(ctx, 422, errors.ToArray());
    else if (shipment is null)
        await Fail(ctx, 404, Error("NOT_FOUND", $"Checkout form {id} not found"));
    else
        await Send(ctx, 201, new JsonObject { ["id"] = Str(shipment, "id"), ["createdAt"] = Str(shipment, "createdAt") });
});

app.MapGet("/order/checkout-forms/{id}/shipments", (HttpContext ctx, string id) =>
{
    if (!IsUser(ctx)) return Forbidden(ctx);
    lock (state)
        return state.Forms.ContainsKey(id)
            ? Send(ctx, 200, new JsonObject { ["shipments"] = state.Shipments.GetValueOrDefault(id)?.DeepClone() ?? new JsonArray() })
            : Fail(ctx, 404, Error("NOT_FOUND", $"Checkout form {id} not found"));
});

#endregion

#region Test endpoints of the replacement

// A buyer places an order on existing offers: {"offerId","quantity"} or {"lines":[{"offerId","quantity"}]},
// "buyer":{"email","login","firstName","lastName","companyName","phoneNumber","address":{"street","city","postCode","countryCode"}},
// optional "deliveryMethodId", "deliveryCost" (amount), "paymentType" (ONLINE or CASH_ON_DELIVERY), "messageToSeller"
app.MapPost("/test/buy", async (HttpContext ctx) =>
{
    var body = await ReadBody(ctx);
    if (body is null) { await Fail(ctx, 400, Error("InvalidJson", "The request body is not a JSON object")); return; }
    var lines = (body["lines"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject> { body };
    var buyer = body["buyer"] as JsonObject;
    var paymentType = Str(body, "paymentType") ?? "ONLINE";
    var deliveryMethod = state.Objects("deliveryMethods").FirstOrDefault(method => Str(method, "id") == (Str(body, "deliveryMethodId") ?? "dm-inpost-locker"));
    decimal deliveryCost = 0;
    var errors = new List<JsonObject>();
    if (string.IsNullOrWhiteSpace(Str(buyer, "email")) || string.IsNullOrWhiteSpace(Str(buyer, "login")))
        errors.Add(Error("VALIDATION_ERROR", "buyer.email and buyer.login are required", "buyer"));
    if (paymentType is not ("ONLINE" or "CASH_ON_DELIVERY"))
        errors.Add(Error("VALIDATION_ERROR", "paymentType must be ONLINE or CASH_ON_DELIVERY", "paymentType"));
    if (deliveryMethod is null)
        errors.Add(Error("VALIDATION_ERROR", "Unknown deliveryMethodId", "deliveryMethodId"));
    if (body["deliveryCost"] is { } cost && (!decimal.TryParse(cost.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out deliveryCost) || deliveryCost < 0))
        errors.Add(Error("VALIDATION_ERROR", "deliveryCost must be a number not below zero", "deliveryCost"));

    JsonObject form = null;
    lock (state)
    {
        state.CompleteOperations();
        var bought = new List<(JsonObject Offer, int Quantity)>();
        foreach (var line in lines)
        {
            var offerId = Str(line, "offerId");
            var quantity = line["quantity"] is JsonValue value && value.TryGetValue<int>(out var q) ? q : 1;
            if (offerId is null || !state.Offers.TryGetValue(offerId, out var offer))
                errors.Add(Error("NOT_FOUND", $"Offer {offerId} not found", "offerId"));
            else if (Get(offer, "publication", "status") != "ACTIVE")
                errors.Add(Error("OfferNotActive", $"Offer {offerId} is not active", "offerId"));
            else if (quantity < 1 || quantity > offer["stock"]!["available"]!.GetValue<int>() - bought.Where(b => b.Offer == offer).Sum(b => b.Quantity))
                errors.Add(Error("NotEnoughStock", $"Offer {offerId} has not enough stock for {quantity} pieces", "quantity"));
            else
                bought.Add((offer, quantity));
        }

        if (!errors.Any())
        {
            var now = Now();
            var total = deliveryCost;
            var lineItems = new JsonArray();
            foreach (var (offer, quantity) in bought)
            {
                var price = offer["sellingMode"]!["price"]!.DeepClone();
                total += (TryAmount(price, out var amount) ? amount : 0) * quantity;
                lineItems.Add(new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["offer"] = new JsonObject { ["id"] = Str(offer, "id"), ["name"] = Str(offer, "name"), ["external"] = offer["external"]?.DeepClone() },
                    ["quantity"] = quantity, ["originalPrice"] = price.DeepClone(), ["price"] = price,
                    ["tax"] = Get(offer, "taxSettings", "rates", "rate") is { } rate ? new JsonObject { ["rate"] = rate, ["subject"] = "PRODUCT" } : null,
                    ["selectedAdditionalServices"] = new JsonArray(), ["boughtAt"] = now
                });
                var available = offer["stock"]!["available"]!.GetValue<int>() - quantity;
                offer["stock"]!["available"] = available;
                if (available == 0)
                    SetPublication(offer, "ENDED", "OUT_OF_STOCK");
            }

            var address = buyer!["address"];
            var totalMoney = new JsonObject { ["amount"] = Amount(total), ["currency"] = "PLN" };
            form = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["messageToSeller"] = Str(body, "messageToSeller"),
                ["buyer"] = new JsonObject
                {
                    ["id"] = ((uint)Str(buyer, "login").GetHashCode() % 90000000 + 10000000).ToString(CultureInfo.InvariantCulture),
                    ["email"] = Str(buyer, "email"), ["login"] = Str(buyer, "login"), ["firstName"] = Str(buyer, "firstName"),
                    ["lastName"] = Str(buyer, "lastName"), ["companyName"] = Str(buyer, "companyName"), ["guest"] = false,
                    ["phoneNumber"] = Str(buyer, "phoneNumber"), ["address"] = address?.DeepClone(), ["preferences"] = new JsonObject { ["language"] = "pl-PL" }
                },
                ["payment"] = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["type"] = paymentType, ["provider"] = paymentType == "ONLINE" ? "P24" : null,
                    ["finishedAt"] = paymentType == "ONLINE" ? now : null, ["paidAmount"] = paymentType == "ONLINE" ? totalMoney.DeepClone() : null
                },
                ["status"] = "READY_FOR_PROCESSING",
                ["fulfillment"] = new JsonObject { ["status"] = "NEW", ["shipmentSummary"] = new JsonObject { ["lineItemsSent"] = "NONE" } },
                ["delivery"] = new JsonObject
                {
                    ["address"] = new JsonObject
                    {
                        ["firstName"] = Str(buyer, "firstName"), ["lastName"] = Str(buyer, "lastName"), ["street"] = Str(address, "street"),
                        ["city"] = Str(address, "city"), ["zipCode"] = Str(address, "postCode"), ["countryCode"] = Str(address, "countryCode") ?? "PL",
                        ["companyName"] = Str(buyer, "companyName"), ["phoneNumber"] = Str(buyer, "phoneNumber"), ["modifiedAt"] = null
                    },
                    ["method"] = deliveryMethod!.DeepClone(), ["pickupPoint"] = null,
                    ["cost"] = new JsonObject { ["amount"] = Amount(deliveryCost), ["currency"] = "PLN" }, ["smart"] = false
                },
                ["invoice"] = new JsonObject { ["required"] = false },
                ["lineItems"] = lineItems, ["surcharges"] = new JsonArray(), ["discounts"] = new JsonArray(), ["note"] = null,
                ["marketplace"] = new JsonObject { ["id"] = "allegro-pl" }, ["summary"] = new JsonObject { ["totalToPay"] = totalMoney },
                ["updatedAt"] = now, ["revision"] = NewToken()[..8]
            };
            state.Forms[Str(form, "id")] = form;
        }
    }

    if (errors.Any())
        await Fail(ctx, errors.Any(error => Str(error, "code") == "NOT_FOUND") ? 404 : 422, errors.ToArray());
    else
        await Send(ctx, 201, form.DeepClone(), "application/json");
});

// The next "times" requests to "path" answer with "status" (default 503), e.g. {"path":"/me","status":503,"times":1}
app.MapPost("/test/faults", async (HttpContext ctx) =>
{
    var body = await ReadBody(ctx) ?? new JsonObject();
    var path = Str(body, "path");
    if (string.IsNullOrEmpty(path) || !path.StartsWith('/'))
    {
        await Fail(ctx, 422, Error("VALIDATION_ERROR", "path must start with /", "path"));
        return;
    }
    var status = body["status"]?.GetValue<int>() ?? 503;
    var times = body["times"]?.GetValue<int>() ?? 1;
    lock (state)
        state.Faults[path] = new Fault(status, times);
    await Send(ctx, 204);
});

#endregion

app.Run();
