using System.Net;
using System.Text.Json;

namespace DorlaZo.Mobile.Branding;

/// <summary>The gateway does not host the directory. The app asks the
/// directory to resolve a short broker code into the code-scoped gateway
/// URL — <c>GET {directoryBase}/api/public/brokers/{code}</c>. The gateway
/// stays the single owner of per-broker configuration, reached through a
/// URL the directory hands back.</summary>
public sealed class HttpBrokerDirectory : IBrokerDirectory
{
    /// <summary>The refusal for a malformed code, and for a directory 404
    /// that carries no detail of its own.</summary>
    public const string UnknownCodeMessage = "No broker answers to that code.";

    private readonly HttpClient _http;
    public string DirectoryBase { get; }

    public HttpBrokerDirectory(string directoryBase, HttpMessageHandler? handler = null)
    {
        // A trailing slash is dropped so the request path never carries a double slash.
        DirectoryBase = directoryBase.TrimEnd('/');
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Fifteen seconds bounds a lookup against a stalled directory; a timeout surfaces as an
        // exception, not a refusal.
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public async Task<BrokerResolution> ResolveAsync(string code, CancellationToken ct = default)
    {
        // A code that fails normalisation becomes empty and is refused here without a network
        // call.
        code = NormalizeCode(code);
        if (code.Length == 0) return BrokerResolution.Refused(UnknownCodeMessage);
        using var resp = await _http.GetAsync($"{DirectoryBase}/api/public/brokers/{Uri.EscapeDataString(code)}", ct);
        // The body is read before the status checks because a 404 may carry its own detail text.
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return BrokerResolution.Refused(Detail(body) ?? UnknownCodeMessage);
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // Retry-After as a delta is used as given; as a date it is converted to seconds from
            // now with a floor of 1; when absent the wait is 60 seconds. Example: a delta of 12.3
            // seconds reads as "13 seconds" after Math.Ceiling.
            var wait = resp.Headers.RetryAfter?.Delta?.TotalSeconds
                ?? (resp.Headers.RetryAfter?.Date is { } d ? Math.Max(1, (d - DateTimeOffset.UtcNow).TotalSeconds) : 60);
            return BrokerResolution.Refused($"Too many attempts from this connection. Try again in {Math.Ceiling(wait):0} seconds.");
        }
        // Any other non-success status throws here, so only 2xx bodies reach ParseEntry.
        resp.EnsureSuccessStatusCode();
        var entry = ParseEntry(body, code);
        return entry is null
            ? BrokerResolution.Refused("The directory's answer for that code has no usable gateway address.")
            : BrokerResolution.Of(entry);
    }

    /// <summary>The directory's BrokerPublicEntry document → the app's
    /// <see cref="BrokerEntry"/>. Null when the gateway URL is missing —
    /// there is nothing to switch the build to.</summary>
    public static BrokerEntry? ParseEntry(string json, string fallbackCode)
    {
        // Malformed JSON throws from here; only a missing gateway URL yields null.
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        var gateway = Json.Url(r, "gatewayUrl");
        if (gateway is null) return null;
        // The code and the name both fall back to the normalised code the caller asked for.
        return new BrokerEntry(Json.Str(r, "code") ?? fallbackCode, Json.Str(r, "name") ?? fallbackCode,
            gateway.TrimEnd('/'), Json.Str(r, "terminalName"), Json.Str(r, "accent"), Json.Str(r, "icon"));
    }

    /// <summary>The directory's {detail} from an ASP.NET problem body.</summary>
    private static string? Detail(string body)
    {
        // The problem body may be empty or not JSON; either case reads as no detail.
        try
        {
            using var doc = JsonDocument.Parse(body);
            return Json.Str(doc.RootElement, "detail");
        }
        catch { return null; }
    }

    /// <summary>Trim, lower-case, up to 64 letters/digits/dash/underscore; bad
    /// codes normalise to "" so the caller can answer UnknownCodeMessage without
    /// a round-trip.</summary>
    public static string NormalizeCode(string? raw)
    {
        var s = (raw ?? "").Trim().ToLowerInvariant();
        // Every character must pass and the length must be at most 64, or the whole code becomes
        // empty. Example: " Acme-FX " becomes "acme-fx", while "acme fx" becomes "".
        if (!s.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_') || s.Length > 64) return "";
        return s;
    }
}
