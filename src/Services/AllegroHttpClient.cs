/*
 * Wraps HTTP access to the marketplace REST API and its OAuth token endpoint. Every API call goes
 * through SendAsync: it gets an access token from GetAccessTokenAsync, builds the request and
 * hands a request factory to SendCoreAsync for retries. ReadResponse then fills an AllegroResponse
 * with status, body, data or errors. Access tokens live in a static cache keyed per account and
 * shared by all instances, and renewals from the stored refresh token run one at a time behind one
 * static lock. The authorization code flow runs in order: StartAuthorizationAsync builds the page
 * address and PKCE verifier without any network call, then ExchangeAuthorizationCodeAsync trades
 * the returned code for tokens and saves them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Typed HTTP client of the Allegro REST API and its OAuth server
/// </summary>
public class AllegroHttpClient
{
    #region Fields

    /// <summary>
    /// Cached access tokens keyed by GetTokenKey. The stored client id lets a lookup reject an
    /// entry once the account's client id changes. Because the field is static, every instance in
    /// the process shares the cache.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string ClientId, string Token, DateTime ExpiresAt)> _accessTokens = new();
    /// <summary>
    /// A single lock for all accounts, so within this process only one token renewal runs at a time
    /// and concurrent requests do not renew with the same refresh token at once.
    /// </summary>
    private static readonly SemaphoreSlim _tokenLock = new(1, 1);
    /// <summary>
    /// Static so the static URL helpers can read it; each constructor call replaces it with the
    /// configuration it was given.
    /// </summary>
    private static IConfiguration _staticConfiguration;

    protected readonly AllegroAccountService _accountService;
    protected readonly HttpClient _httpClient;

    #endregion

    #region Ctor

    public AllegroHttpClient(HttpClient httpClient, IConfiguration configuration, AllegroAccountService accountService)
    {
        _httpClient = httpClient;
        // The timeout is set on the injected client itself, so it applies to every request sent
        // through it. A timeout surfaces as TaskCanceledException, which SendCoreAsync handles
        // like a network failure and retries.
        _httpClient.Timeout = TimeSpan.FromSeconds(AllegroDefaults.RequestTimeoutSeconds);
        _accountService = accountService;
        _staticConfiguration = configuration;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Serializer settings of the Allegro API (camel case names, no null values, dates kept as text)
    /// </summary>
    public static JsonSerializerSettings SerializerSettings { get; } = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None
    };

    #endregion

    #region Utilities

    /// <summary>
    /// Returns null for a missing or blank setting so callers can fall back with ??. A trailing '/'
    /// is dropped so that paths starting with '/' can be appended directly.
    /// </summary>
    protected static string GetConfiguredUrl(string key)
    {
        var url = _staticConfiguration?[key];
        return string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/');
    }

    /// <summary>
    /// A configured Allegro:ApiUrl wins over the sandbox flag. Without it, UseSandbox picks the
    /// sandbox or production default, and a null account gets production.
    /// </summary>
    protected static string GetApiUrl(AllegroAccount account)
    {
        return GetConfiguredUrl("Allegro:ApiUrl")
            ?? (account?.UseSandbox == true ? AllegroDefaults.SandboxApiUrl : AllegroDefaults.ApiUrl);
    }

    /// <summary>
    /// Same precedence as GetApiUrl, applied to the OAuth server: the configured Allegro:AuthUrl
    /// first, then the sandbox or production default.
    /// </summary>
    protected static string GetAuthUrl(AllegroAccount account)
    {
        return GetConfiguredUrl("Allegro:AuthUrl")
            ?? (account?.UseSandbox == true ? AllegroDefaults.SandboxAuthUrl : AllegroDefaults.AuthUrl);
    }

    /// <summary>
    /// Saved accounts are keyed by Id, so Id 7 gives "7". An account with Id 0 is keyed by
    /// "client:" plus its client id, so a not-yet-saved account still gets its own cache entry.
    /// </summary>
    protected static string GetTokenKey(AllegroAccount account)
    {
        return account.Id > 0 ? account.Id.ToString(CultureInfo.InvariantCulture) : "client:" + account.ClientId;
    }

    /// <summary>
    /// Null becomes an empty string, so a missing id yields an empty path segment or query value
    /// instead of an exception.
    /// </summary>
    protected static string Escape(string value)
    {
        return Uri.EscapeDataString(value ?? string.Empty);
    }

    /// <summary>
    /// Base64url without padding, as PKCE uses it: '+' and '/' become '-' and '_' and trailing '='
    /// is removed. 32 bytes give 44 base64 characters ending in one '=', so 43 remain here.
    /// </summary>
    protected static string Base64Url(byte[] data)
    {
        return System.Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// A token counts as usable only until AccessTokenRenewalMargin before its expiry, so no
    /// request starts with a token about to lapse. A cached entry stored under a different client
    /// id is ignored.
    /// </summary>
    protected static bool TryGetCachedToken(AllegroAccount account, out string token)
    {
        token = null;
        if (!_accessTokens.TryGetValue(GetTokenKey(account), out var cached) || cached.ClientId != account.ClientId)
            return false;

        if (cached.ExpiresAt - AllegroDefaults.AccessTokenRenewalMargin <= DateTime.UtcNow)
            return false;

        token = cached.Token;
        return true;
    }

    /// <summary>
    /// A non-negative Retry-After wins. Otherwise the wait doubles per attempt: attempt 1 waits 1
    /// s, attempt 2 waits 2 s, attempt 3 waits 4 s. Either way the wait is capped at MaxRetryDelay.
    /// A Retry-After date already in the past gives a negative span and falls back to the doubling.
    /// </summary>
    protected static TimeSpan GetRetryDelay(int attempt, TimeSpan? retryAfter)
    {
        var delay = retryAfter is { } after && after >= TimeSpan.Zero
            ? after
            : TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));

        return delay > AllegroDefaults.MaxRetryDelay ? AllegroDefaults.MaxRetryDelay : delay;
    }

    /// <summary>
    /// Server errors (500 and above), 429 and 408 are retried; any other status is returned after
    /// the first answer.
    /// </summary>
    protected static bool IsTransient(int statusCode)
    {
        return statusCode >= 500 || statusCode == 429 || statusCode == 408;
    }

    /// <summary>
    /// Reads the answer: status, body, headers, data or errors
    /// </summary>
    protected static void ReadResponse<T>(AllegroResponse<T> result, HttpResponseMessage response)
    {
        // A success status whose body cannot be deserialized is turned into a failure. An empty
        // successful body leaves Data at its default.
        result.IsSuccess = response.IsSuccessStatusCode;

        if (result.IsSuccess)
        {
            if (!string.IsNullOrWhiteSpace(result.Body))
            {
                try
                {
                    result.Data = JsonConvert.DeserializeObject<T>(result.Body, SerializerSettings);
                }
                catch (JsonException exception)
                {
                    result.IsSuccess = false;
                    result.Error = $"Invalid Allegro API response: {exception.Message}";
                }
            }

            return;
        }

        // An error body may not be JSON at all, so a parse failure is swallowed and the fallback
        // text below is used.
        JObject body = null;
        try
        {
            body = string.IsNullOrWhiteSpace(result.Body) ? null : JObject.Parse(result.Body);
        }
        catch (JsonException)
        {
        }

        // REST errors arrive as an errors array: the first entry's code becomes ErrorCode, and all
        // entries, formatted by FormatError, are joined with "; ".
        if (body?["errors"] is JArray errors)
        {
            result.Errors = errors.ToObject<List<ApiError>>(JsonSerializer.Create(SerializerSettings)) ?? new();
            result.ErrorCode = result.Errors.FirstOrDefault()?.Code;
            result.Error = string.Join("; ", result.Errors.Select(FormatError));
        }
        else if (body?["error"] is JToken oauthError)
        {
            // OAuth errors arrive as an error field with an optional description, giving "code:
            // description" or the bare code.
            var error = body.ToObject<OAuthErrorResponse>(JsonSerializer.Create(SerializerSettings));
            result.ErrorCode = oauthError.ToString();
            result.Error = string.IsNullOrWhiteSpace(error?.ErrorDescription)
                ? result.ErrorCode
                : $"{result.ErrorCode}: {error.ErrorDescription}";
        }

        // Fallback when the body gave no text, e.g. "HTTP 503 Service Unavailable". Trim drops the
        // trailing space when there is no reason phrase.
        if (string.IsNullOrWhiteSpace(result.Error))
            result.Error = $"HTTP {result.StatusCode} {response.ReasonPhrase}".Trim();
    }

    /// <summary>
    /// Sends a request, repeating it on a network error, 5xx or 429 answer
    /// </summary>
    protected virtual async Task<AllegroResponse<T>> SendCoreAsync<T>(string method, string url, string requestBody,
        Func<HttpRequestMessage> createRequest)
    {
        // The same result object is reused across attempts. Each attempt overwrites status, body
        // and headers, so only the last attempt's values remain.
        var result = new AllegroResponse<T> { Method = method, Url = url, RequestBody = requestBody };
        // The stopwatch spans every attempt and every retry wait, so DurationMs is the total time,
        // not a single round trip.
        var stopwatch = Stopwatch.StartNew();

        // The loop has no bound of its own: it ends on a non-transient answer, or once attempt
        // reaches MaxAttemptsPerRequest in either branch.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // The factory builds a new request on each attempt, because an HttpRequestMessage
                // cannot be sent twice.
                using var request = createRequest();
                using var response = await _httpClient.SendAsync(request);

                result.StatusCode = (int)response.StatusCode;
                result.Body = await response.Content.ReadAsStringAsync();
                result.TraceId = response.Headers.TryGetValues(AllegroDefaults.TraceIdHeader, out var traceIds)
                    ? traceIds.FirstOrDefault()
                    : null;
                result.Location = response.Headers.Location?.ToString();

                // On the last attempt a transient status is not retried. It is read like any other
                // answer, so the caller still gets its status and errors.
                if (IsTransient(result.StatusCode) && attempt < AllegroDefaults.MaxAttemptsPerRequest)
                {
                    // Retry-After may carry a delay or an absolute date; a date is turned into a
                    // span measured from now.
                    var retryAfter = response.Headers.RetryAfter?.Delta
                        ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
                    await Task.Delay(GetRetryDelay(attempt, retryAfter));
                    continue;
                }

                ReadResponse(result, response);
                break;
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                // A failed send leaves no status or body, so StatusCode 0 and the Error text mark
                // an unreachable server. IsSuccess is not set in this branch.
                result.StatusCode = 0;
                result.Body = null;
                result.Error = $"Allegro API cannot be reached: {exception.Message}";

                // When the last attempt fails this way, the loop ends and returns this error
                // result instead of throwing.
                if (attempt >= AllegroDefaults.MaxAttemptsPerRequest)
                    break;

                await Task.Delay(GetRetryDelay(attempt, null));
            }
        }

        result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

        return result;
    }

    /// <summary>
    /// Sends an authorized request to the Allegro REST API
    /// </summary>
    protected virtual async Task<AllegroResponse<T>> SendAsync<T>(AllegroAccount account, HttpMethod method, string path,
        object body = null, bool tokenRenewed = false)
    {
        // The path must start with '/', because the base URL has its trailing slash removed.
        var url = GetApiUrl(account) + path;
        // The body is serialized once with the camel case, null-skipping settings. The same text
        // is sent on every retry and kept on the result as RequestBody.
        var requestBody = body is null ? null : JsonConvert.SerializeObject(body, SerializerSettings);

        // Without a token no HTTP call is made. TokenError marks the failure as an authorization
        // problem rather than an API answer.
        var (token, error) = await GetAccessTokenAsync(account);
        if (string.IsNullOrEmpty(token))
            return new AllegroResponse<T> { Method = method.Method, Url = url, RequestBody = requestBody, Error = error, TokenError = true };

        // The lambda captures token and requestBody, so every retry inside SendCoreAsync reuses
        // the same token and body.
        var result = await SendCoreAsync<T>(method.Method, url, requestBody, () =>
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.Accept.ParseAdd(AllegroDefaults.MediaType);
            request.Headers.AcceptLanguage.ParseAdd(AllegroDefaults.AcceptLanguage);
            request.Headers.TryAddWithoutValidation("User-Agent", AllegroDefaults.UserAgent);
            if (requestBody is not null)
            {
                request.Content = new StringContent(requestBody, Encoding.UTF8);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(AllegroDefaults.MediaType);
            }

            return request;
        });

        // On 401 the cached token is dropped and the whole call repeats once with tokenRenewed
        // set, so GetAccessTokenAsync must renew from the refresh token. A second 401 stops the
        // repetition and flags TokenError.
        if (result.StatusCode == (int)HttpStatusCode.Unauthorized)
        {
            //the access token was revoked or expired: renew it once
            ClearAccessToken(account);
            if (!tokenRenewed)
                return await SendAsync<T>(account, method, path, body, true);

            result.TokenError = true;
        }

        return result;
    }

    /// <summary>
    /// Asks the OAuth server for tokens
    /// </summary>
    protected virtual async Task<AllegroResponse<TokenResponse>> RequestTokenAsync(AllegroAccount account,
        IDictionary<string, string> form)
    {
        // Only grant_type and redirect_uri go into the text kept as RequestBody. The refresh
        // token, code and code verifier travel in the form but stay out of that text.
        var url = GetAuthUrl(account) + "/auth/oauth/token";
        var requestBody = string.Join("&", form.Where(pair => pair.Key is "grant_type" or "redirect_uri")
            .Select(pair => $"{pair.Key}={Escape(pair.Value)}"));
        // Client credentials go as HTTP Basic: the base64 of "clientId:clientSecret", with both
        // parts trimmed.
        var credentials = System.Convert.ToBase64String(Encoding.UTF8.GetBytes($"{account.ClientId?.Trim()}:{account.ClientSecret?.Trim()}"));

        var result = await SendCoreAsync<TokenResponse>(HttpMethod.Post.Method, url, requestBody, () =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(form)
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.TryAddWithoutValidation("User-Agent", AllegroDefaults.UserAgent);

            return request;
        });

        //tokens are not kept in logs
        result.Body = result.IsSuccess ? null : result.Body;

        // A 2xx answer without an access token is treated as a failure, so when IsSuccess is true
        // Data.AccessToken is set.
        if (result.IsSuccess && string.IsNullOrEmpty(result.Data?.AccessToken))
        {
            result.IsSuccess = false;
            result.Error = "Allegro authorization server returned no access token";
        }

        if (!result.IsSuccess)
        {
            result.TokenError = true;
            return result;
        }

        // Expiry is measured from the local clock when the answer arrived: an ExpiresIn of 43200
        // gives a time 12 hours after now.
        result.Data.ExpiresAt = DateTime.UtcNow.AddSeconds(result.Data.ExpiresIn);

        return result;
    }

    /// <summary>
    /// Keeps the access token and saves a new refresh token
    /// </summary>
    protected virtual async Task SaveTokensAsync(AllegroAccount account, TokenResponse tokens)
    {
        // The access token is always cached. The refresh token is written to the account and the
        // store only when the server returned a new, non-empty one that differs from the current
        // value.
        _accessTokens[GetTokenKey(account)] = (account.ClientId, tokens.AccessToken, tokens.ExpiresAt);

        if (string.IsNullOrWhiteSpace(tokens.RefreshToken) || tokens.RefreshToken == account.RefreshToken)
            return;

        account.RefreshToken = tokens.RefreshToken;
        await _accountService.UpdateRefreshTokenAsync(account.Id, tokens.RefreshToken);
    }

    /// <summary>
    /// Copies every response field onto a result with another data type. Wrappers such as
    /// GetPaymentMethodsAsync use it to return unwrapped data with the original status, errors and
    /// timing.
    /// </summary>
    protected static AllegroResponse<TTo> ConvertResponse<TFrom, TTo>(AllegroResponse<TFrom> response, TTo data)
    {
        return new AllegroResponse<TTo>
        {
            IsSuccess = response.IsSuccess,
            StatusCode = response.StatusCode,
            Method = response.Method,
            Url = response.Url,
            RequestBody = response.RequestBody,
            Body = response.Body,
            Data = data,
            Error = response.Error,
            ErrorCode = response.ErrorCode,
            Errors = response.Errors,
            TokenError = response.TokenError,
            TraceId = response.TraceId,
            Location = response.Location,
            DurationMs = response.DurationMs
        };
    }

    #endregion

    #region Methods

    #region Static

    /// <summary>
    /// Forgets the access token of the account
    /// </summary>
    public static void ClearAccessToken(AllegroAccount account)
    {
        // A null account is ignored. After removal, the next GetAccessTokenAsync call for the
        // account has to renew from the refresh token.
        if (account is not null)
            _accessTokens.TryRemove(GetTokenKey(account), out _);
    }

    /// <summary>
    /// Gets the UTC expiration time of the kept access token of the account (null when none is kept)
    /// </summary>
    public static DateTime? GetAccessTokenExpiresAt(AllegroAccount account)
    {
        // Returns null when the cached entry belongs to a different client id, the same rule
        // TryGetCachedToken applies.
        return account is not null && _accessTokens.TryGetValue(GetTokenKey(account), out var cached) && cached.ClientId == account.ClientId
            ? cached.ExpiresAt
            : null;
    }

    /// <summary>
    /// Converts an API error to a readable text
    /// </summary>
    public static string FormatError(ApiError error)
    {
        if (error is null)
            return null;

        // Prefers the user message, then the technical message, then the code. A path is appended
        // in brackets, e.g. "Invalid value (parameters[0])".
        var text = !string.IsNullOrWhiteSpace(error.UserMessage) ? error.UserMessage
            : !string.IsNullOrWhiteSpace(error.Message) ? error.Message
            : error.Code;

        return string.IsNullOrWhiteSpace(error.Path) ? text : $"{text} ({error.Path})";
    }

    /// <summary>
    /// Gets the address of the authorization page (authorization code flow)
    /// </summary>
    public static string GetAuthorizeUrl(AllegroAccount account, string redirectUri, string state)
    {
        // Client id and redirect URI are percent-escaped, and state is appended only when given.
        // StartAuthorizationAsync adds the PKCE parameters to this address.
        var url = $"{GetAuthUrl(account)}/auth/oauth/authorize?response_type=code&client_id={Escape(account.ClientId?.Trim())}&redirect_uri={Escape(redirectUri)}";

        return string.IsNullOrEmpty(state) ? url : $"{url}&state={Escape(state)}";
    }

    /// <summary>
    /// Reads the offer and operation identifiers from the Location header of an asynchronous offer operation
    /// </summary>
    public static (string OfferId, string OperationId) ParseOperationLocation(string location)
    {
        // Takes the segments after product-offers and operations, each ending at '/', '?' or '#'.
        // For example, ".../product-offers/123/operations/abc?x=1" gives ("123", "abc"), and no
        // match gives (null, null).
        var match = Regex.Match(location ?? string.Empty, "product-offers/([^/?#]+)/operations/([^/?#]+)");

        return match.Success
            ? (Uri.UnescapeDataString(match.Groups[1].Value), Uri.UnescapeDataString(match.Groups[2].Value))
            : (null, null);
    }

    #endregion

    #region Authorization

    /// <summary>
    /// Gets a valid access token of the account, renewing it from the refresh token when needed
    /// </summary>
    public virtual async Task<(string token, string error)> GetAccessTokenAsync(AllegroAccount account)
    {
        if (account is null)
            return (null, "Allegro account is not set");

        if (string.IsNullOrWhiteSpace(account.ClientId) || string.IsNullOrWhiteSpace(account.ClientSecret))
            return (null, "Client ID and Client Secret are required");

        // Fast path without the lock when a usable token is already cached.
        if (TryGetCachedToken(account, out var token))
            return (token, null);

        await _tokenLock.WaitAsync();
        try
        {
            // Checked again under the lock, because a request that waited here may find a token
            // that another request has just renewed.
            if (TryGetCachedToken(account, out token))
                return (token, null);

            //another request may have renewed (and so replaced) the refresh token already
            var refreshToken = account.Id > 0 ? await _accountService.GetRefreshTokenAsync(account.Id) : null;
            // A stored refresh token takes precedence and is copied onto the account. The
            // account's own value is used only when nothing is stored, as with an account whose Id
            // is 0.
            if (string.IsNullOrWhiteSpace(refreshToken))
                refreshToken = account.RefreshToken;
            else
                account.RefreshToken = refreshToken;

            if (string.IsNullOrWhiteSpace(refreshToken))
                return (null, "The account is not connected to Allegro");

            // The refresh token goes only into the form; RequestTokenAsync keeps it out of the
            // logged request body.
            var response = await RequestTokenAsync(account, new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken
            });
            if (!response.IsSuccess)
                return (null, response.Error);

            // Saving happens while the lock is still held, so the next waiter finds the new access
            // token cached and any rotated refresh token stored.
            await SaveTokensAsync(account, response.Data);

            return (response.Data.AccessToken, null);
        }
        finally
        {
            // Released in finally, so a failed or throwing renewal does not block later token
            // requests.
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Checks the application access data (client id and secret) against the authorization server
    /// </summary>
    public virtual async Task<(bool success, string error)> CheckAccessDataAsync(AllegroAccount account)
    {
        if (account is null || string.IsNullOrWhiteSpace(account.ClientId) || string.IsNullOrWhiteSpace(account.ClientSecret))
            return (false, "Client ID and Client Secret are required");

        // A client_credentials grant proves the client id and secret. The token it returns is
        // neither cached nor saved.
        var response = await RequestTokenAsync(account, new Dictionary<string, string> { ["grant_type"] = "client_credentials" });

        return response.IsSuccess ? (true, null) : (false, response.Error);
    }

    /// <summary>
    /// Starts the authorization code flow with PKCE: the address of the authorization page and the code verifier
    /// </summary>
    public virtual Task<AllegroResponse<AuthorizationStart>> StartAuthorizationAsync(AllegroAccount account,
        string redirectUri, string state)
    {
        var result = new AllegroResponse<AuthorizationStart> { Method = HttpMethod.Get.Method };
        if (string.IsNullOrWhiteSpace(account?.ClientId))
        {
            result.Error = "Client ID is required";
            return Task.FromResult(result);
        }

        if (string.IsNullOrWhiteSpace(redirectUri))
        {
            result.Error = "Redirect URI is required";
            return Task.FromResult(result);
        }

        // 32 random bytes give a 43-character verifier. The challenge is the base64url SHA-256 of
        // the verifier's ASCII text, which matches the S256 method named in the address.
        var codeVerifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var codeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));

        // No network call is made here. The caller must keep CodeVerifier and State to pass to
        // ExchangeAuthorizationCodeAsync after the redirect.
        result.Url = $"{GetAuthorizeUrl(account, redirectUri, state)}&code_challenge_method=S256&code_challenge={codeChallenge}";
        result.IsSuccess = true;
        result.Data = new AuthorizationStart { AuthorizationUrl = result.Url, CodeVerifier = codeVerifier, State = state };

        return Task.FromResult(result);
    }

    /// <summary>
    /// Exchanges the authorization code for tokens; the refresh token is saved with the account
    /// </summary>
    public virtual async Task<AllegroResponse<TokenResponse>> ExchangeAuthorizationCodeAsync(AllegroAccount account,
        string code, string redirectUri, string codeVerifier)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri
        };
        // A null or empty verifier leaves code_verifier out of the form entirely.
        if (!string.IsNullOrEmpty(codeVerifier))
            form["code_verifier"] = codeVerifier;

        var response = await RequestTokenAsync(account, form);
        // Tokens are cached and saved only on success, so a failed exchange leaves the account's
        // refresh token untouched.
        if (response.IsSuccess)
            await SaveTokensAsync(account, response.Data);

        return response;
    }

    #endregion

    #region Seller

    public virtual Task<AllegroResponse<MeResponse>> GetMeAsync(AllegroAccount account) =>
        SendAsync<MeResponse>(account, HttpMethod.Get, "/me");

    public virtual Task<AllegroResponse<MarketplacesResponse>> GetMarketplacesAsync(AllegroAccount account) =>
        SendAsync<MarketplacesResponse>(account, HttpMethod.Get, "/marketplaces");

    public virtual async Task<AllegroResponse<List<NamedItem>>> GetPaymentMethodsAsync(AllegroAccount account)
    {
        var response = await SendAsync<PaymentMethodsResponse>(account, HttpMethod.Get, "/sale/payment-methods");
        // Unwraps the list. A failed call yields an empty list, with the failure's status and
        // error copied over.
        return ConvertResponse(response, response.Data?.PaymentMethods ?? new List<NamedItem>());
    }

    public virtual Task<AllegroResponse<CarriersResponse>> GetCarriersAsync(AllegroAccount account) =>
        SendAsync<CarriersResponse>(account, HttpMethod.Get, "/order/carriers");

    public virtual Task<AllegroResponse<ShippingRatesResponse>> GetShippingRatesAsync(AllegroAccount account) =>
        SendAsync<ShippingRatesResponse>(account, HttpMethod.Get, "/sale/shipping-rates");

    public virtual Task<AllegroResponse<ReturnPoliciesResponse>> GetReturnPoliciesAsync(AllegroAccount account) =>
        SendAsync<ReturnPoliciesResponse>(account, HttpMethod.Get, "/after-sales-service-conditions/return-policies");

    public virtual Task<AllegroResponse<ImpliedWarrantiesResponse>> GetImpliedWarrantiesAsync(AllegroAccount account) =>
        SendAsync<ImpliedWarrantiesResponse>(account, HttpMethod.Get, "/after-sales-service-conditions/implied-warranties");

    public virtual Task<AllegroResponse<WarrantiesResponse>> GetWarrantiesAsync(AllegroAccount account) =>
        SendAsync<WarrantiesResponse>(account, HttpMethod.Get, "/after-sales-service-conditions/warranties");

    public virtual Task<AllegroResponse<ResponsibleProducersResponse>> GetResponsibleProducersAsync(AllegroAccount account) =>
        SendAsync<ResponsibleProducersResponse>(account, HttpMethod.Get, "/sale/responsible-producers");

    public virtual Task<AllegroResponse<ResponsiblePersonsResponse>> GetResponsiblePersonsAsync(AllegroAccount account) =>
        SendAsync<ResponsiblePersonsResponse>(account, HttpMethod.Get, "/sale/responsible-persons");

    #endregion

    #region Categories and catalogue

    /// <summary>
    /// Without a parent id the root categories are requested; otherwise the children of the
    /// trimmed, escaped parent id.
    /// </summary>
    public virtual Task<AllegroResponse<CategoriesResponse>> GetCategoriesAsync(AllegroAccount account, string parentId) =>
        SendAsync<CategoriesResponse>(account, HttpMethod.Get,
            string.IsNullOrWhiteSpace(parentId) ? "/sale/categories" : $"/sale/categories?parent.id={Escape(parentId.Trim())}");

    public virtual Task<AllegroResponse<CategoryItem>> GetCategoryAsync(AllegroAccount account, string categoryId) =>
        SendAsync<CategoryItem>(account, HttpMethod.Get, $"/sale/categories/{Escape(categoryId?.Trim())}");

    public virtual Task<AllegroResponse<CategoryParametersResponse>> GetCategoryParametersAsync(AllegroAccount account, string categoryId) =>
        SendAsync<CategoryParametersResponse>(account, HttpMethod.Get, $"/sale/categories/{Escape(categoryId?.Trim())}/parameters");

    public virtual Task<AllegroResponse<MatchingCategoriesResponse>> GetMatchingCategoriesAsync(AllegroAccount account, string name) =>
        SendAsync<MatchingCategoriesResponse>(account, HttpMethod.Get, $"/sale/matching-categories?name={Escape(name?.Trim())}");

    /// <summary>
    /// Gets the leaf categories of the whole category tree with their full paths
    /// </summary>
    public virtual async Task<AllegroResponse<List<CategoryItem>>> GetAccountCategoriesAsync(AllegroAccount account)
    {
        // Breadth-first walk: the queue starts with the root (null id, null path), and each
        // non-leaf category is queued with its full path.
        var leaves = new List<CategoryItem>();
        var queue = new Queue<(string Id, string Path)>();
        queue.Enqueue((null, null));
        AllegroResponse<CategoriesResponse> response = null;

        // At most 500 category requests are made. When the cap is reached, categories still in the
        // queue are not visited, and the result holds only the leaves found so far.
        for (var requests = 0; queue.Any() && requests < 500; requests++)
        {
            var (parentId, parentPath) = queue.Dequeue();
            response = await GetCategoriesAsync(account, parentId);
            // Any failed page aborts the walk and returns that failure with null data.
            if (!response.IsSuccess)
                return ConvertResponse(response, (List<CategoryItem>)null);

            foreach (var category in response.Data?.Categories ?? new List<CategoryItem>())
            {
                // Paths join names with " / ", so a leaf Phones under Electronics becomes
                // "Electronics / Phones".
                category.Path = string.IsNullOrEmpty(parentPath) ? category.Name : $"{parentPath} / {category.Name}";
                if (category.Leaf)
                    leaves.Add(category);
                else
                    queue.Enqueue((category.Id, category.Path));
            }
        }

        // Status, trace and timing fields come from the last request made, not from the whole
        // walk.
        return ConvertResponse(response, leaves);
    }

    public virtual Task<AllegroResponse<CatalogProductsResponse>> SearchProductsByGtinAsync(AllegroAccount account, string gtin) =>
        SendAsync<CatalogProductsResponse>(account, HttpMethod.Get, $"/sale/products?mode=GTIN&phrase={Escape(gtin?.Trim())}");

    #endregion

    #region Offers

    public virtual Task<AllegroResponse<ProductOfferResponse>> CreateProductOfferAsync(AllegroAccount account, ProductOfferRequest request) =>
        SendAsync<ProductOfferResponse>(account, HttpMethod.Post, "/sale/product-offers", request);

    public virtual Task<AllegroResponse<ProductOfferResponse>> UpdateProductOfferAsync(AllegroAccount account, string offerId, ProductOfferRequest request) =>
        SendAsync<ProductOfferResponse>(account, HttpMethod.Patch, $"/sale/product-offers/{Escape(offerId)}", request);

    public virtual Task<AllegroResponse<ProductOfferResponse>> GetProductOfferAsync(AllegroAccount account, string offerId) =>
        SendAsync<ProductOfferResponse>(account, HttpMethod.Get, $"/sale/product-offers/{Escape(offerId)}");

    public virtual Task<AllegroResponse<OfferOperationResponse>> GetOperationAsync(AllegroAccount account, string offerId, string operationId) =>
        SendAsync<OfferOperationResponse>(account, HttpMethod.Get, $"/sale/product-offers/{Escape(offerId)}/operations/{Escape(operationId)}");

    /// <summary>
    /// The invariant culture keeps offset and limit as plain digits.
    /// </summary>
    public virtual Task<AllegroResponse<OfferListResponse>> GetOffersAsync(AllegroAccount account, int offset, int limit) =>
        SendAsync<OfferListResponse>(account, HttpMethod.Get,
            string.Format(CultureInfo.InvariantCulture, "/sale/offers?offset={0}&limit={1}", offset, limit));

    /// <summary>
    /// Deletes a draft (inactive) offer
    /// </summary>
    public virtual Task<AllegroResponse<object>> DeleteOfferAsync(AllegroAccount account, string offerId) =>
        SendAsync<object>(account, HttpMethod.Delete, $"/sale/offers/{Escape(offerId)}");

    #endregion

    #region Orders

    public virtual Task<AllegroResponse<CheckoutFormsResponse>> GetCheckoutFormsAsync(AllegroAccount account, DateTime? since, int offset)
    {
        // Pages use the fixed OrdersPageSize, and the caller moves through pages by offset.
        var path = string.Format(CultureInfo.InvariantCulture, "/order/checkout-forms?offset={0}&limit={1}", offset, AllegroDefaults.OrdersPageSize);
        // SpecifyKind only relabels the value as UTC without converting it, so since must already
        // hold UTC. The value is formatted with milliseconds and a Z suffix, then escaped.
        if (since.HasValue)
            path += "&updatedAt.gte=" + Escape(DateTime.SpecifyKind(since.Value, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));

        return SendAsync<CheckoutFormsResponse>(account, HttpMethod.Get, path);
    }

    public virtual Task<AllegroResponse<CheckoutForm>> GetCheckoutFormAsync(AllegroAccount account, string checkoutFormId) =>
        SendAsync<CheckoutForm>(account, HttpMethod.Get, $"/order/checkout-forms/{Escape(checkoutFormId)}");

    public virtual Task<AllegroResponse<object>> SetFulfillmentStatusAsync(AllegroAccount account, string checkoutFormId, string revision, string status)
    {
        var path = $"/order/checkout-forms/{Escape(checkoutFormId)}/fulfillment";
        // The revision is sent as a checkoutForm.revision query parameter only when it is known.
        if (!string.IsNullOrEmpty(revision))
            path += $"?checkoutForm.revision={Escape(revision)}";

        // With the camel case settings, the anonymous body serializes as a single status property.
        return SendAsync<object>(account, HttpMethod.Put, path, new { status });
    }

    public virtual Task<AllegroResponse<ShipmentResponse>> AddShipmentAsync(AllegroAccount account, string checkoutFormId, ShipmentRequest request) =>
        SendAsync<ShipmentResponse>(account, HttpMethod.Post, $"/order/checkout-forms/{Escape(checkoutFormId)}/shipments", request);

    #endregion

    #endregion
}
