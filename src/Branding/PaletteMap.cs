using System.Globalization;

namespace DorlaZo.Mobile.Branding;

/// <summary>
/// The branding document's <c>colors</c> map → the named XAML palette
/// tokens. Fields are independent (absent = stock). Pure, no UI
/// references: unit-testable.
///
/// The colour model is DUAL-PALETTE: a document may carry
/// <c>lightColors</c> (an overrides layer for the LIGHT palette); the
/// effective light set is <see cref="EffectiveLightTokens"/>'s overlay.
///
/// accent2 is the brand's constant second accent; its light-palette stock
/// value is deliberately not the dark hex.
/// </summary>
public static class PaletteMap
{
    /// <summary>Every named palette token with its stock dark and light value.</summary>
    public static readonly (string Name, string TermDark, string LightFallback)[] Defaults =
    [
        ("Bg",       "#FF0B1020", "#FFEEF1F6"),
        ("Canvas",   "#FF070C17", "#FFFFFFFF"),
        ("Surface",  "#FF0E1526", "#FFFFFFFF"),
        ("Surface2", "#FF131C30", "#FFF4F6FA"),
        ("Surface3", "#FF1D2740", "#FFE6EAF2"),
        ("Field",    "#FF151E34", "#FFF1F4F9"),
        ("Line",     "#11FFFFFF", "#1A101828"),
        ("Line2",    "#21FFFFFF", "#2B101828"),
        ("Txt",      "#FFEEF3F9", "#FF101828"),
        ("Muted",    "#FF8F9DB2", "#FF546070"),
        ("Muted2",   "#FF606E86", "#FF6E7889"),
        ("Accent",   "#FF20F0FF", "#FF0A7F92"),
        ("Accent2",  "#FFFF4D00", "#FFE04600"),  // constant second accent
        ("AccentDim","#1F20F0FF", "#1A0A7F92"),
        ("OnAccent", "#FF04121A", "#FFFFFFFF"),
        ("Up",       "#FF26D0A5", "#FF00875A"),
        ("UpDim",    "#2226D0A5", "#1C00875A"),
        ("OnUp",     "#FF04241A", "#FFFFFFFF"),
        ("Down",     "#FFFF5D6C", "#FFD1263C"),
        ("DownDim",  "#22FF5D6C", "#1AD1263C"),
        ("OnDown",   "#FFFFFFFF", "#FFFFFFFF"),
        ("Warn",     "#FFF5B84B", "#FFB26A00"),
        ("Gold",     "#FFE8B866", "#FF9A6B12"),
    ];

    /// <summary>The accent/price tokens whose dark colours serve as the
    /// light palette's base when the document has no light override.</summary>
    private static readonly string[] Carry = ["accent", "accent2", "up", "down", "warn", "gold"];

    /// <summary>
    /// The EFFECTIVE light token set: the document's accent/price colours as
    /// the baseline, then the document's own <c>lightColors</c> over them.
    /// </summary>
    public static Dictionary<string, string> EffectiveLightTokens(Branding.BrandingDocument? b)
    {
        var effective = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null document yields an empty map, so the light palette then shows only stock values.
        if (b is null) return effective;
        // The pre-split accent/price tokens, carried over so a light-less
        // document still reads its dark colours as the base.
        foreach (var t in Carry)
            if (b.Colors.TryGetValue(t, out var hex)) effective[t] = hex;
        // The operator's lightColors overrides layer.
        foreach (var (name, value) in b.LightColors) effective[name] = value;
        return effective;
    }

    /// <summary>
    /// The named-palette override map for one effective mode: valid colours
    /// only; a few dependent tokens are recomputed from the resolved values:
    /// Canvas = Bg lerped 35% toward black (60% toward white in LIGHT mode);
    /// Line2 doubles Line's alpha; Muted2 lerps Muted 30% toward Bg; the Dim
    /// tokens are translucent copies; OnAccent/OnUp/OnDown are the
    /// luminance-picked ink. <c>light = false</c> is the dark palette;
    /// <c>true</c> the light one, fed from <see cref="EffectiveLightTokens"/>.
    /// </summary>
    public static Dictionary<string, string> Resolve(Branding.BrandingDocument? b, bool light) =>
        Resolve(light ? EffectiveLightTokens(b) : (IReadOnlyDictionary<string, string>?)b?.Colors ?? new Dictionary<string, string>(), light);

    /// <summary>The raw-tokens overload: resolves one effective TOKEN map.</summary>
    public static Dictionary<string, string> Resolve(IReadOnlyDictionary<string, string> tokens, bool light)
    {
        // A token that's absent or invalid contributes no override (stock shows) — never an exception.
        Rgba? C(string name) => tokens.TryGetValue(name, out var v) && TryParse(v, out var c) ? c : null;
        var set = new Dictionary<string, string>();
        // Every token starts at its stock value for the mode, so the result always holds all the
        // names in Defaults.
        foreach (var (name, term, lightIn) in Defaults) set[name] = light ? lightIn : term;
        if (C("bg") is { } bg)
        {
            set["Bg"] = bg.Hex;
            // Example: a bg of #000000 in light mode gives a Canvas of #FF999999, which is 60% of
            // the way to white.
            set["Canvas"] = (light ? bg.Lerp(Rgba.White, 0.6) : bg.Lerp(Rgba.Black, 0.35)).Hex;
        }
        if (C("surface") is { } surface) set["Surface"] = surface.Hex;
        // Field has no key of its own and always follows surface2.
        if (C("surface2") is { } surface2) { set["Surface2"] = surface2.Hex; set["Field"] = surface2.Hex; }
        if (C("surface3") is { } surface3) set["Surface3"] = surface3.Hex;
        // Line2 doubles Line's alpha, capped at 1. Example: alpha 0x11 becomes 0x22.
        if (C("line") is { } line) { set["Line"] = line.Hex; set["Line2"] = (line.A < 1 ? line.WithAlpha(Math.Min(1, line.A * 2)) : line).Hex; }
        if (C("text") is { } text) set["Txt"] = text.Hex;
        // This reads the Bg already resolved above, brand or stock, so bg must be processed before
        // muted.
        if (C("muted") is { } muted) { set["Muted"] = muted.Hex; TryParse(set["Bg"], out var bgRead); var resolvedBg = new Rgba(bgRead.G, bgRead.B, bgRead.A, bgRead.R); set["Muted2"] = muted.Lerp(resolvedBg, 0.30).Hex; }
        if (C("accent") is { } accent) { set["Accent"] = accent.Hex; set["AccentDim"] = accent.WithAlpha(.12).Hex; set["OnAccent"] = OnColor(accent, "#FF04121A"); }
        if (C("accent2") is { } accent2) set["Accent2"] = accent2.Hex;
        if (C("up") is { } up) { set["Up"] = up.Hex; set["UpDim"] = up.WithAlpha(.13).Hex; set["OnUp"] = OnColor(up, "#FF04241A"); }
        // The dark ink passed for OnDown differs from its stock value, which is white.
        if (C("down") is { } down) { set["Down"] = down.Hex; set["DownDim"] = down.WithAlpha(.13).Hex; set["OnDown"] = OnColor(down, "#FF2A0409"); }
        if (C("warn") is { } warn) set["Warn"] = warn.Hex;
        if (C("gold") is { } gold) set["Gold"] = gold.Hex;
        return set;
    }

    /// <summary>Dark ink on bright fills (weighted luminance above 0.55),
    /// white elsewhere.</summary>
    private static string OnColor(Rgba c, string darkInk) =>
        0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B > 0.55 ? darkInk : "#FFFFFFFF";

    public static bool IsColor(string? s) => TryParse(s, out _);

    public static bool TryParse(string? s, out Rgba color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        if (s.StartsWith('#'))
        {
            var hex = s[1..];
            // This rejects non-hex characters; the switch below then rejects any length other than
            // 3, 4, 6 or 8.
            if (!hex.All(Uri.IsHexDigit)) return false;
            double H1(char c) => Convert.ToInt32(new string(c, 2), 16) / 255.0;
            double H2(string h, int i) => Convert.ToInt32(h.Substring(i, 2), 16) / 255.0;
            switch (hex.Length)
            {
                // Short forms double each digit, so #F80 reads as #FF8800.
                case 3: color = new Rgba(H1(hex[0]), H1(hex[1]), H1(hex[2]), 1); return true;
                case 4: color = new Rgba(H1(hex[0]), H1(hex[1]), H1(hex[2]), H1(hex[3])); return true;
                case 6: color = new Rgba(H2(hex, 0), H2(hex, 2), H2(hex, 4), 1); return true;
                // Eight-digit input is read as RRGGBBAA, while Hex writes AARRGGBB.
                case 8: color = new Rgba(H2(hex, 0), H2(hex, 2), H2(hex, 4), H2(hex, 6)); return true;
                default: return false;
            }
        }
        if (s.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
        {
            // Browser-native rgb()/rgba(). Comma or whitespace separated, inclusive of
            // the modern "rgb(r g b / a)"; channels accept 0-255 or N%.
            var open = s.IndexOf('('); var close = s.IndexOf(')');
            if (open < 0 || close < open) return false;
            // Commas, spaces and the slash are all separators, so the modern "rgb(r g b / a)"
            // splits like the legacy form.
            var parts = s[(open + 1)..close].Split([',', ' ', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length < 3) return false;
            double Ch(string v) => v.EndsWith('%') ? double.Parse(v[..^1], CultureInfo.InvariantCulture) / 100 : double.Parse(v, CultureInfo.InvariantCulture) / 255;
            // Alpha is already 0-1 when unitless; it is not divided by 255.
            double A(string v) => v.EndsWith('%') ? double.Parse(v[..^1], CultureInfo.InvariantCulture) / 100 : double.Parse(v, CultureInfo.InvariantCulture);
            // Parse failures become false; out-of-range channels are kept as given and only
            // clamped when written as hex.
            try { color = new Rgba(Ch(parts[0]), Ch(parts[1]), Ch(parts[2]), parts.Length > 3 ? A(parts[3]) : 1); return true; }
            catch { return false; }
        }
        return false;
    }

    /// <summary>Straight-alpha RGBA with channels in 0-1; never a framework Color.</summary>
    public readonly record struct Rgba(double R, double G, double B, double A)
    {
        public static readonly Rgba White = new(1, 1, 1, 1);
        public static readonly Rgba Black = new(0, 0, 0, 1);

        /// <summary>
        /// The output is always eight digits in AARRGGBB order, the form the stock Defaults use.
        /// </summary>
        public string Hex => "#" + B8(A) + B8(R) + B8(G) + B8(B);
        public Rgba WithAlpha(double a) => this with { A = Math.Clamp(a, 0, 1) };
        /// <summary>
        /// Alpha is kept from the source colour, not interpolated.
        /// </summary>
        public Rgba Lerp(Rgba to, double t) => new(R + (to.R - R) * t, G + (to.G - G) * t, B + (to.B - B) * t, A);
        private static string B8(double v) => ((int)Math.Round(Math.Clamp(v, 0, 1) * 255)).ToString("X2");
    }
}
