// Stands in for Allegro's API: the in-memory state of the replacement (applications, codes, tokens, seed data,
// offers and their operations, checkout forms and shipments) and small JSON helpers.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AllegroApi;

public record Application(string ClientId, string ClientSecret);
public record AuthCode(string ClientId, string RedirectUri, string Challenge, string ChallengeMethod, string UserId, DateTime ExpiresAt);
public record AccessToken(string ClientId, string UserId, DateTime ExpiresAt);
public record RefreshToken(string ClientId, string UserId);
public record Operation(string Id, string OfferId, DateTime StartedAt, DateTime CompleteAt, string TargetStatus);
public record Fault(int Status, int Remaining);

public class State
{
    public const string MediaType = "application/vnd.allegro.public.v1+json";

    public List<Application> Applications { get; init; } = new();
    public int AccessTokenSeconds { get; init; } = 43200;
    public int OperationSeconds { get; init; } = 2;
    public JsonObject Data { get; init; }

    public Dictionary<string, AuthCode> Codes { get; } = new();
    public Dictionary<string, AccessToken> AccessTokens { get; } = new();
    public Dictionary<string, RefreshToken> RefreshTokens { get; } = new();
    public Dictionary<string, JsonObject> Offers { get; } = new();
    public Dictionary<string, Operation> Operations { get; } = new();
    public Dictionary<string, JsonObject> Forms { get; } = new();
    public Dictionary<string, JsonArray> Shipments { get; } = new();
    public Dictionary<string, Fault> Faults { get; } = new();
    public long NextOfferId { get; set; } = 7700000001;

    public JsonArray List(string name) => Data[name] as JsonArray ?? new JsonArray();

    public IEnumerable<JsonObject> Objects(string name) => List(name).OfType<JsonObject>();

    public JsonObject Category(string id) => Objects("categories").FirstOrDefault(c => Str(c, "id") == id);

    public JsonObject Parameter(string id) => Objects("parameters").FirstOrDefault(p => Str(p, "id") == id);

    public IEnumerable<JsonObject> CategoryParameters(JsonObject category) =>
        (category?["parameters"] as JsonArray ?? new JsonArray()).Select(id => Parameter(id?.ToString())).Where(p => p != null);

    /// <summary>
    /// Every category gets the same fixed options here (advertisement off, publication with a
    /// product on), whereas Allegro reports these per category and lists more options than these
    /// two.
    /// </summary>
    public JsonObject CategoryOut(JsonObject c)
    {
        var parentId = Str(c, "parentId");
        return new JsonObject
        {
            ["id"] = Str(c, "id"),
            ["name"] = Str(c, "name"),
            ["leaf"] = c["leaf"]?.GetValue<bool>() ?? false,
            ["parent"] = parentId == null ? null : new JsonObject { ["id"] = parentId },
            ["options"] = new JsonObject { ["advertisement"] = false, ["offersWithProductPublicationEnabled"] = true }
        };
    }

    /// <summary>
    /// The product's publication status is always LISTED here, while Allegro can also report a
    /// product as not listed.
    /// </summary>
    public JsonObject ProductOut(JsonObject p) => new()
    {
        ["id"] = Str(p, "id"),
        ["name"] = Str(p, "name"),
        ["category"] = new JsonObject { ["id"] = Str(p, "categoryId") },
        ["parameters"] = p["parameters"]?.DeepClone(),
        ["images"] = p["images"]?.DeepClone() ?? new JsonArray(),
        ["publication"] = new JsonObject { ["status"] = "LISTED" }
    };

    /// <summary>Finishes the asynchronous offer operations whose time has come.</summary>
    public void CompleteOperations()
    {
        foreach (var operation in Operations.Values.Where(o => o.CompleteAt <= DateTime.UtcNow && o.TargetStatus != null).ToList())
        {
            if (Offers.TryGetValue(operation.OfferId, out var offer))
                SetPublication(offer, operation.TargetStatus, null);
            Operations[operation.Id] = operation with { TargetStatus = null };
        }
    }

    public bool HasPendingOperation(string offerId) =>
        Operations.Values.Any(o => o.OfferId == offerId && o.CompleteAt > DateTime.UtcNow);

    public static void SetPublication(JsonObject offer, string status, string endedBy)
    {
        var available = offer["stock"]?["available"]?.GetValue<int>() ?? 0;
        if (status == "ACTIVE" && available <= 0)
            (status, endedBy) = ("ENDED", "OUT_OF_STOCK");
        offer["publication"] = new JsonObject { ["status"] = status, ["endedBy"] = status == "ENDED" ? endedBy ?? "USER" : null };
    }

    #region Helpers

    public static string Str(JsonNode node, string name)
    {
        try { return node?[name]?.GetValue<string>(); } catch (InvalidOperationException) { return node?[name]?.ToString(); }
    }

    public static string Get(JsonNode node, params string[] names)
    {
        foreach (var name in names.SkipLast(1))
            node = node is JsonArray array ? array.FirstOrDefault()?[name] : node?[name];
        return Str(node is JsonArray a ? a.FirstOrDefault() : node, names[^1]);
    }

    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static string S256(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static bool TryAmount(JsonNode money, out decimal amount) =>
        decimal.TryParse(Str(money, "amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);

    public static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Merges a JSON patch into a document: objects are merged, everything else is replaced.</summary>
    public static void Merge(JsonObject target, JsonObject patch)
    {
        foreach (var (key, value) in patch.ToList())
        {
            if (value is JsonObject child && target[key] is JsonObject existing)
                Merge(existing, child);
            else
                target[key] = value?.DeepClone();
        }
    }

    /// <summary>
    /// Here userMessage repeats message and details is always null, while Allegro's errors can
    /// carry a separate text meant for the end user.
    /// </summary>
    public static JsonObject Error(string code, string message, string path = null, JsonObject metadata = null) => new()
    {
        ["code"] = code,
        ["message"] = message,
        ["details"] = null,
        ["path"] = path,
        ["userMessage"] = message,
        ["metadata"] = metadata ?? new JsonObject()
    };

    #endregion
}
