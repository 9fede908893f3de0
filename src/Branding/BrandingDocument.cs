namespace DorlaZo.Mobile.Branding;

using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// Parsed view of the branding document served by <c>/api/branding/current</c>.
///
/// <para>
/// The document is camelCase JSON: identity fields at the top level, plus optional
/// <c>colors</c>, <c>typography</c>, <c>login</c>, <c>contact</c>, <c>legal</c>,
/// <c>links</c> and <c>social</c> sections.
/// </para>
///
/// <para>
/// Parsing is permissive by design. The app must never refuse to start because the broker
/// shipped a blank colour or a missing URL — anything malformed is dropped and the caller
/// falls back to stock for that field. Only known colour tokens carrying a valid colour
/// make it into the palettes.
/// </para>
/// </summary>
public sealed class BrandingDocument
{
    // ---- Identity ---------------------------------------------------------------------------
    public string? BrokerName { get; private set; }
    public string? ServerName { get; private set; }
    public string? LogoUrl { get; private set; }
    public string? LogoLightUrl { get; private set; }
    public string? FaviconUrl { get; private set; }

    // ---- Colour -----------------------------------------------------------------------------
    public string? PrimaryColor { get; private set; }
    public string? SecondaryColor { get; private set; }

    /// <summary>The FULL dark palette, keyed by token name. Only known tokens with valid colours made it in. Empty when the broker set none.</summary>
    public IReadOnlyDictionary<string, string> Colors { get; private set; } = Empty;

    /// <summary>The full LIGHT palette. Optional — empty when the broker omits it.</summary>
    public IReadOnlyDictionary<string, string> LightColors { get; private set; } = Empty;

    // ---- Locale / typography ----------------------------------------------------------------
    public string? DefaultLocale { get; private set; }
    public string? FontFamily { get; private set; }

    // ---- Login / contact / legal ------------------------------------------------------------
    public string? LoginHeadline { get; private set; }
    public string? LoginSubcopy { get; private set; }
    public string? LoginBackground { get; private set; }
    public string? SupportEmail { get; private set; }
    public string? Phone { get; private set; }
    public string? Company { get; private set; }

    public string? TermsUrl { get; private set; }
    public string? RiskUrl { get; private set; }
    public string? PrivacyUrl { get; private set; }

    // ---- Links ------------------------------------------------------------------------------
    public string? HelpUrl { get; private set; }
    public string? Website { get; private set; }
    public string? IosApp { get; private set; }
    public string? AndroidApp { get; private set; }

    /// <summary>Free-form social links keyed by network name. Only http(s) URLs are kept.</summary>
    public IReadOnlyDictionary<string, string> Social { get; private set; } = Empty;

    /// <summary>
    /// The exact JSON the server sent. Kept verbatim because <see cref="BrandSet.Fingerprint"/>
    /// hashes the raw text and a reserialisation round-trip could differ in key order or
    /// whitespace even when the document is semantically identical.
    /// </summary>
    public string Raw { get; private set; } = "";

    /// <summary>The colour tokens picked from the document. Anything else in a palette is ignored.</summary>
    public static readonly string[] Tokens =
    {
        "accent", "accent2", "bg", "surface", "surface2", "surface3",
        "line", "text", "muted", "up", "down", "warn", "gold",
    };

    private static readonly IReadOnlyDictionary<string, string> Empty =
        new Dictionary<string, string>();

    /// <summary>Parse the branding document JSON. Throws only when the input itself isn't JSON.</summary>
    public static BrandingDocument Parse(string json)
    {
        // Parse throws JsonException on text that isn't JSON; every accessor below returns null
        // instead of throwing, so malformed fields never abort the parse.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Raw holds the input text unchanged, so the fingerprint tracks exactly what the server
        // sent, whitespace and key order included.
        var b = new BrandingDocument { Raw = json };

        b.BrokerName     = Json.Str(root, "brokerName");
        b.ServerName     = Json.Str(root, "serverName");
        b.LogoUrl        = Json.Str(root, "logoUrl");
        b.LogoLightUrl   = Json.Str(root, "logoLightUrl");
        b.FaviconUrl     = Json.Str(root, "faviconUrl");
        b.PrimaryColor   = Json.Str(root, "primaryColor");
        b.SecondaryColor = Json.Str(root, "secondaryColor");
        b.DefaultLocale  = Json.Str(root, "defaultLocale");

        // colors carries the dark palette directly, colors.light the light one. Keys that
        // are not colour tokens are simply ignored here.
        if (Json.Obj(root, "colors") is { } colors)
        {
            b.Colors = PickTokens(colors);
            // The light palette is read only from inside colors; a top-level light section is
            // ignored, and a non-object colors leaves both palettes empty.
            if (Json.Obj(colors, "light") is { } light) b.LightColors = PickTokens(light);
        }
        // Fall back to primaryColor for the accent only when the document gave no accent
        // of its own.
        if (!b.Colors.ContainsKey("accent") && b.PrimaryColor is not null)
        {
            // Copying into a new case-insensitive dictionary keeps the palette lookup rules of
            // PickTokens and leaves the parsed palette unmodified.
            var withAccent = new Dictionary<string, string>(b.Colors, StringComparer.OrdinalIgnoreCase);
            // primaryColor is not passed through PaletteMap.IsColor, so this accent can carry a
            // value the token check would have dropped.
            withAccent["accent"] = b.PrimaryColor;
            b.Colors = withAccent;
        }

        if (Json.Obj(root, "typography") is { } typo)
            b.FontFamily = Json.Str(typo, "family");

        if (Json.Obj(root, "login") is { } login)
        {
            b.LoginHeadline   = Json.Str(login, "headline");
            b.LoginSubcopy    = Json.Str(login, "subcopy");
            b.LoginBackground = Json.Str(login, "background");
        }

        if (Json.Obj(root, "contact") is { } contact)
        {
            b.SupportEmail = Json.Str(contact, "supportEmail");
            b.Phone        = Json.Str(contact, "phone");
            b.Company      = Json.Str(contact, "company");
        }
        // Back-compat: a pre-migration row could carry supportEmail flat.
        b.SupportEmail ??= Json.Str(root, "supportEmail");

        if (Json.Obj(root, "legal") is { } legal)
        {
            b.TermsUrl   = Json.Url(legal, "termsUrl");
            b.RiskUrl    = Json.Url(legal, "riskUrl");
            b.PrivacyUrl = Json.Url(legal, "privacyUrl");
        }

        if (Json.Obj(root, "links") is { } links)
        {
            b.HelpUrl    = Json.Url(links, "helpUrl");
            b.Website    = Json.Url(links, "website");
            b.IosApp     = Json.Url(links, "iosApp");
            b.AndroidApp = Json.Url(links, "androidApp");
        }
        // Back-compat: a pre-migration row could carry the website flat.
        b.Website ??= Json.Url(root, "website");

        if (Json.Obj(root, "social") is { } social)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in social.EnumerateObject())
                if (Json.Url(social, prop.Name) is { } u) map[prop.Name] = u;
            b.Social = map;
        }

        return b;
    }

    // Picks the known tokens whose value is a valid colour; everything else is dropped.
    private static Dictionary<string, string> PickTokens(JsonElement el)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in Tokens)
        {
            // Lookup uses the token spelling exactly as listed, since TryGetProperty is
            // case-sensitive; a palette key "Accent" is not picked up.
            if (Json.Str(el, t) is { } v && PaletteMap.IsColor(v)) dict[t] = v;
        }
        return dict;
    }
}
