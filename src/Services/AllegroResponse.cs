/*
 * Holds the outcome of one marketplace API call (status, request and response bodies, typed data,
 * errors, trace id and timing) and renders it as debug log text. FormatDetails writes the request
 * line and body, a blank line, a status line, the Location header, the response body and any
 * error. JSON bodies are re-indented through PrettyPrint, and the whole text is cut to a
 * configured maximum length.
 */
using System.Collections.Generic;
using System.Text;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public class AllegroResponse<TResult>
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string? Method { get; set; }
    public string? Url { get; set; }
    public string? RequestBody { get; set; }
    public string? Body { get; set; }
    public TResult? Data { get; set; }
    public string? Error { get; set; }
    public string? ErrorCode { get; set; }
    public List<ApiError> Errors { get; set; } = new();
    public bool TokenError { get; set; }

    public string? TraceId { get; set; }

    /// <summary>Adres zasobu zwrócony w nagłówku Location.</summary>
    public string? Location { get; set; }

    /// <summary>Czas odpowiedzi API w milisekundach.</summary>
    public int DurationMs { get; set; }

    /// <summary>Pełen opis operacji (żądanie + odpowiedź) do logu debugowania.</summary>
    public string FormatDetails()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{Method} {Url}");
        if (!string.IsNullOrEmpty(RequestBody))
            sb.AppendLine(PrettyPrint(RequestBody));

        sb.AppendLine();
        // A zero StatusCode prints only a dash; otherwise, for example, "HTTP 404 · 120 ms", with
        // " · trace-id …" appended only when TraceId is set.
        sb.AppendLine($"{(StatusCode > 0 ? $"HTTP {StatusCode} · {DurationMs} ms{(string.IsNullOrEmpty(TraceId) ? "" : " · trace-id " + TraceId)}" : "—")}");
        if (!string.IsNullOrEmpty(Location))
            sb.AppendLine($"Location: {Location}");
        if (!string.IsNullOrEmpty(Body))
            sb.AppendLine(PrettyPrint(Body));
        if (!string.IsNullOrEmpty(Error))
        {
            sb.AppendLine();
            sb.AppendLine($"Błąd: {Error}");
        }

        // TrimEnd drops the trailing newline left by the last AppendLine before truncation is
        // applied.
        return AllegroLogService.Truncate(sb.ToString().TrimEnd(), AllegroDefaults.MaxLoggedBodyLength);
    }

    private static string PrettyPrint(string json)
    {
        try
        {
            // Parsing into JToken accepts arrays and scalars as well as objects, so any valid JSON
            // gets indented.
            var token = JsonConvert.DeserializeObject<JToken>(json, AllegroHttpClient.SerializerSettings);
            return token?.ToString(Formatting.Indented) ?? json;
        }
        catch
        {
            // Text that is not valid JSON, such as plain-text or HTML error bodies, is logged
            // unchanged.
            return json;
        }
    }
}
