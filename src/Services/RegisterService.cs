using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace DorlaZo.Mobile.Services;

/// A consent checkbox: the `input_name` it maps to and an HTML-stripped label.
public sealed class ConsentField
{
    public string InputName { get; init; } = "";
    public string Text { get; init; } = "";
    public bool Required { get; init; } = true;
    // The exact `value` the portal's own HTML checkboxes submit — only this ZA form's lists
    // (e.g. the marketing-emails "Yes") carry it; Saphyte's form checkboxes submit the
    // literal string "true", which is what every `single_option` consent still gets.
    public string Value { get; init; } = "true";
}

/// The ZA form's live definition, fetched from Saphyte rather than hardcoded: its account
/// types (they differ per country — e.g. a UK form offers Standard-only while ZA has two)
/// and its consent questions both move if CRM staff edit the form.
public sealed class FormSpec
{
    public string FormId { get; init; } = "";
    public string[] AccountTypes { get; init; } = Array.Empty<string>();
    public ConsentField[] Consents { get; init; } = Array.Empty<ConsentField>();
}

/// Talks to the MT5 CRM's Saphyte backend — the multi-tenant backend behind the MT5 CRM
/// front-end (its registration form and country list are both public, no login needed).
public class SaphyteService
{
    private static readonly string Api = Environment.GetEnvironmentVariable("DORLAZO_REGISTER_API") ?? "https://quaroto.saphyteapi.com";
    private const string Slug = "YOUR_FORM_SLUG";
    private const string FormOrigin = "https://quaroto.hosted-form.com";

    private FormSpec? _spec;
    private Country[]? _countries;

    private static HttpClient Client() => new()
    {
        Timeout = TimeSpan.FromSeconds(40),
        DefaultRequestHeaders =
        {
            { "Accept", "application/json" },
            { "Origin", FormOrigin },
            { "Referer", FormOrigin + "/" },
        },
    };

    public async Task<Country[]> CountriesAsync()
    {
        // A non-empty cached list is reused; an empty result is never cached, so the next call
        // fetches again.
        if (_countries is { Length: > 0 }) return _countries;
        using var http = Client();
        var body = await http.GetStringAsync($"{Api}/countries/all");
        using var doc = JsonDocument.Parse(body);
        // The list may come as a bare array or wrapped in an object; in the latter case the first
        // array-valued property is taken.
        var arr = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement : FirstArray(doc.RootElement);
        var list = new List<Country>();
        if (arr.ValueKind == JsonValueKind.Array)
            foreach (var o in arr.EnumerateArray())
                list.Add(new Country(Str(o, "_id"), Str(o, "name"), Str(o, "phone_code")));
        // Entries lacking an id or a name are dropped, so every returned country has both.
        return _countries = list.Where(c => c.Id.Length > 0 && c.Name.Length > 0).ToArray();
    }

    /// Loads (and caches) the ZA form spec: which account types it offers plus the
    /// consent checkboxes — each `single_option` field becomes one consent, and each
    /// entry of a subscriptions list's `config.checkboxes[]` becomes an optional consent
    /// whose submitted value is its `uid`.
    public async Task<FormSpec> FormAsync()
    {
        // The spec is cached for the life of this instance, so CRM edits show up only in a new
        // instance.
        if (_spec != null) return _spec;
        // The GraphQL query travels Base64-encoded in the `q` query parameter, then URL-escaped
        // because Base64 can contain '+', '/' and '='.
        var q = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "{ shared_form(slug:\"" + Slug + "\"){ config form{ _id name steps { _id name fields { name description type options config input_name } } } } }"));
        using var http = Client();
        using var doc = JsonDocument.Parse(await http.GetStringAsync($"{Api}/graph?q={Uri.EscapeDataString(q)}"));
        // GetProperty throws if any of these levels is missing, so a malformed reply fails the
        // whole load and nothing is cached.
        var form = doc.RootElement.GetProperty("data").GetProperty("shared_form").GetProperty("form");

        var accountTypes = new List<string>();
        var consents = new List<ConsentField>();
        foreach (var step in form.GetProperty("steps").EnumerateArray())
        {
            foreach (var field in step.GetProperty("fields").EnumerateArray())
            {
                var type = Str(field, "type");
                var inputName = Str(field, "input_name");
                switch (type)
                {
                    // Options may be plain strings or objects with a `name`; empty names are
                    // skipped, and duplicates across steps are removed when the spec is built.
                    case "options" when inputName == "account_type":
                        if (field.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
                            accountTypes.AddRange(opts.EnumerateArray()
                                .Select(o => o.ValueKind == JsonValueKind.String ? o.GetString() ?? "" : Str(o, "name"))
                                .Where(x => x.Length > 0));
                        break;
                    case "single_option":
                        consents.Add(new ConsentField { InputName = inputName, Text = Plain(Str(field, "name")) });
                        break;
                    case "subscriptions_lists":
                        // One field can yield several consents, all sharing its input_name but
                        // each submitting its own uid; these are never required.
                        foreach (var (text, uid) in Checkboxes(Str(field, "config")))
                            consents.Add(new ConsentField { InputName = inputName, Text = Plain(text), Value = uid, Required = false });
                        break;
                }
            }
        }

        return _spec = new FormSpec
        {
            FormId = Str(form, "_id"),
            AccountTypes = accountTypes.Distinct().ToArray(),
            Consents = consents.ToArray(),
        };
    }

    /// returns null on success, otherwise a user-friendly reason
    public async Task<string?> SubmitAsync(Dictionary<string, string> answers)
    {
        var spec = await FormAsync();
        // The fixed `form` and `slug` keys are set after copying, so they overwrite any same-named
        // keys in the answers.
        var fields = new Dictionary<string, string>(answers)
        {
            ["form"] = spec.FormId,
            ["slug"] = Slug
        };
        using var http = Client();
        using var content = new FormUrlEncodedContent(fields);
        var resp = await http.PostAsync($"{Api}/form/submit", content);
        var body = await resp.Content.ReadAsStringAsync();
        // A failed status prefers the server's own message and falls back to the numeric code,
        // e.g. "Registration failed (422)".
        if (!resp.IsSuccessStatusCode) return Reason(body) ?? $"Registration failed ({(int)resp.StatusCode})";
        try
        {
            using var j = JsonDocument.Parse(body);
            if (string.Equals(Str(j.RootElement, "status"), "ok", StringComparison.OrdinalIgnoreCase)) return null;
            return Reason(body) ?? "Registration was not accepted";
        }
        catch { return null; }
    }

    /// Surfaces the reason behind an HTTP error status (e.g. Saphyte's
    /// `{"status":"error","message":"Email exists"}`).
    private static string? Reason(string body)
    {
        try
        {
            using var j = JsonDocument.Parse(body);
            // The first non-empty of these keys wins, checked in this order; numbers are returned
            // as their text.
            foreach (var k in new[] { "error", "message", "detail" })
            {
                var v = Str(j.RootElement, k);
                if (v.Length > 0) return v;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Yields "" for a missing property, a non-object element, or a value that is neither string
    /// nor number, so callers test Length rather than null.
    /// </summary>
    private static string Str(JsonElement e, string prop) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out var v)
            ? (v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") :
               v.ValueKind == JsonValueKind.Number ? v.ToString() : "")
            : "";

    private static JsonElement FirstArray(JsonElement obj)
    {
        // Returns a default element (kind Undefined) when nothing is found, which the caller's
        // array check rejects.
        if (obj.ValueKind != JsonValueKind.Object) return default;
        foreach (var p in obj.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.Array) return p.Value;
        return default;
    }

    private static IEnumerable<(string text, string uid)> Checkboxes(string configJson)
    {
        // Empty or unparsable config yields no checkboxes rather than failing the whole form load.
        if (string.IsNullOrWhiteSpace(configJson)) yield break;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(configJson); } catch { yield break; }
        using (doc)
        {
            if (!doc.RootElement.TryGetProperty("checkboxes", out var arr) || arr.ValueKind != JsonValueKind.Array)
                yield break;
            foreach (var o in arr.EnumerateArray())
            {
                var uid = Str(o, "uid");
                // Checkboxes without a uid are skipped, since the uid is the value submitted.
                if (uid.Length > 0) yield return (Str(o, "display_text"), uid);
            }
        }
    }

    private static string Plain(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        var sb = new StringBuilder(html.Length);
        bool tag = false;
        foreach (var c in html)
        {
            // Characters between '<' and '>' are dropped; only &amp; and &nbsp; are decoded, so
            // other entities stay as written.
            if (c == '<') { tag = true; continue; }
            if (c == '>') { tag = false; continue; }
            if (!tag) sb.Append(c);
        }
        return sb.Replace("&amp;", "&").Replace("&nbsp;", " ").ToString().Trim();
    }
}
