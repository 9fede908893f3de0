using System.Globalization;

namespace DorlaZo.Mobile.Converters;

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => value is bool b && !b;

    public object ConvertBack(object value, Type t, object? p, CultureInfo c)
        => value is bool b && !b;
}

public class NotEmptyConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => !string.IsNullOrEmpty(value as string);

    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>Picks one of two strings from a "a|b" ConverterParameter by a bool value.</summary>
public class BoolToStringConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
    {
        // Without a parameter this splits "|" into two empty parts, so both outcomes give an empty
        // string; a parameter with no bar gives an empty string when false.
        var parts = (p as string ?? "|").Split('|');
        bool truthy = value is bool b && b;
        // Any non-bool value, including null, counts as false.
        return truthy ? parts[0] : (parts.Length > 1 ? parts[1] : "");
    }

    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>Colours the trade card's order-side controls from the bool bound as value.</summary>
public class SideColorConverter : IValueConverter
{
    private static Color Sell     => Tok.Get("Down",     "#FF5D6C");
    private static readonly Color OnSell = Colors.White;
    private static readonly Color Idle = Colors.Transparent;
    private static Color Buy      => Tok.Get("Up",       "#26D0A5");
    private static Color IdleText => Tok.Get("Muted",    "#8F9DB2");
    // Foreground on the filled accent buttons.
    private static Color OnBuy    => Tok.Get("OnAccent", "#04241A");

    public object Convert(object value, Type t, object? p, CultureInfo c)
    {
        // A null or non-bool value reads as false, so buy is the side shown filled by default.
        bool v = value is bool b && b;
        // A true value fills the sell controls and leaves buy idle, and the reverse for false; an
        // unknown or missing parameter yields transparent.
        return (p as string) switch
        {
            "sellbg"   => v ? Sell    : Idle,
            "sellfg"   => v ? OnSell  : IdleText,
            "buybg"    => v ? Idle    : Buy,
            "buyfg"    => v ? IdleText: OnBuy,
            "actionbg" => v ? Sell    : Buy,
            "actionfg" => v ? OnSell  : OnBuy,
            _          => Idle,
        };
    }

    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>
/// Symbol parsing shared by the pair-tile converters.
/// </summary>
internal static class SymbolParts
{
    static readonly HashSet<string> Currencies = new(StringComparer.OrdinalIgnoreCase)
    { "USD","EUR","GBP","JPY","CHF","AUD","NZD","CAD","SEK","NOK","DKK","PLN","CZK","HUF","TRY","ZAR","MXN","SGD",
      "HKD","CNH","RUB","ILS","THB","XAU","XAG","XPT","XPD" };

    /// <summary>
    /// Drops any suffix after the first '.', '_' or '-' and uppercases, so "eurusd.m" gives
    /// "EURUSD"; null gives an empty string.
    /// </summary>
    public static string Bare(string? symbol)
        => (symbol ?? "").Split(new[] { '.', '_', '-' })[0].ToUpperInvariant();

    // The tile shows BASE over QUOTE for a six-character symbol whose last three characters are a
    // currency code; anything else gets one line of at most four characters.
    public static (string Label, string? Quote) Split(string? symbol)
    {
        var s = Bare(symbol);
        // Only the quote half is checked against the list, so any six-character symbol with a
        // listed quote splits, e.g. "BTCUSD" into "BTC" over "USD".
        if (s.Length == 6 && Currencies.Contains(s[3..])) return (s[..3], s[3..]);
        // Longer non-pairs are cut to four characters, e.g. "US30CASH" to "US30"; an empty symbol
        // shows a dash.
        return (s.Length > 4 ? s[..4] : (s.Length > 0 ? s : "—"), null);
    }
}

public class SymbolTileLabelConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => SymbolParts.Split(value as string).Label;

    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}

public class SymbolTileQuoteConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => SymbolParts.Split(value as string).Quote ?? "";

    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>Lets XAML show or hide the two-line FX glyph against the bare-label one.</summary>
public class SymbolIsPairConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
    {
        bool pair = SymbolParts.Split(value as string).Quote is not null;
        // The parameter "not" inverts the result so the other glyph can bind to the same value;
        // matching is case-sensitive.
        return string.Equals(p as string, "not", StringComparison.Ordinal) ? !pair : pair;
    }

    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}

public class SymbolTileColorConverter : IValueConverter
{
    // Curated hues for common bases, metals, oil and crypto.
    static readonly Dictionary<string, string> Known = new()
    {
        ["EUR"] = "#3B7DFF", ["GBP"] = "#E0466A", ["USD"] = "#2F7DE0", ["JPY"] = "#E0466A",
        ["AUD"] = "#2FAE6B", ["CAD"] = "#D16A3A", ["CHF"] = "#E05A5A", ["NZD"] = "#26D0A5",
        ["XAU"] = "#E8B866", ["XAG"] = "#9AA6BB", ["OIL"] = "#5A6B7F", ["BRT"] = "#5A6B7F", ["NG"] = "#5A6B7F",
        ["BTC"] = "#F7931A", ["ETH"] = "#7B8CF0", ["SOL"] = "#9945FF", ["XRP"] = "#7A8AA8", ["ADA"] = "#3B7DFF", ["DOT"] = "#E6007A",
    };

    static readonly string[] Palette = { "#3B7DFF", "#E0466A", "#E8B866", "#26D0A5", "#9945FF", "#F7931A", "#7A8AA8", "#D16A3A", "#7B8CF0" };

    public object Convert(object value, Type t, object? p, CultureInfo c)
    {
        var label = SymbolParts.Split(value as string).Label;
        // Lookup uses the tile label, so "EURUSD" takes the EUR hue and a cut label such as "BTCU"
        // misses the table.
        if (Known.TryGetValue(label, out var hex)) return Color.FromArgb(hex);

        // Unmapped symbols get a hue hashed off the symbol, stable across launches
        // (string.GetHashCode is randomised per process on .NET).
        int h = 0;
        // Hashes the whole bare symbol rather than the label, so two symbols sharing a label can
        // get different hues.
        foreach (char ch in SymbolParts.Bare(value as string))
            h = unchecked(h * 31 + ch);
        // Math.Abs overflows on int.MinValue, so a hash equal to it throws here.
        return Color.FromArgb(Palette[Math.Abs(h) % Palette.Length]);
    }

    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>
/// The Watchlist tile's resting glyph tint: the tile colour at low alpha.
/// </summary>
public class SymbolTileTintConverter : IValueConverter
{
    static readonly SymbolTileColorConverter Hue = new();

    /// <summary>
    /// 0.13333334 is 34/255, the alpha byte 0x22 as a float.
    /// </summary>
    public object Convert(object value, Type t, object? p, CultureInfo c)
        => ((Color)Hue.Convert(value, typeof(Color), p, c)).WithAlpha(0.13333334f);

    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>
/// Notification importance 1/2/3 → ●/○ dots.
/// </summary>
public class ImportanceDotsConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
    {
        int n = value is int i ? i : 0;
        // Anything outside 1–3, including a non-int or null, is clamped, so the result is always
        // three characters with at least one filled dot, e.g. 0 gives "●○○" and 7 gives "●●●".
        int filled = Math.Max(1, Math.Min(3, n));
        return new string('●', filled) + new string('○', 3 - filled);
    }

    public object ConvertBack(object v, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>
/// The dots' colour — red for high, gold for 2, muted otherwise. Read from the merged
/// resources, with #rrggbb fallbacks.
/// </summary>
public class ImportanceColorConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
    {
        int n = value is int i ? i : 0;
        // Values above 3 also take the high colour; 1, 0, negatives and non-ints take the muted
        // one.
        return n switch
        {
            >= 3 => Tok.Get("Down",  "#FF5D6C"),
            2    => Tok.Get("Gold",  "#E8B866"),
            _    => Tok.Get("Muted2","#606E86"),
        };
    }

    public object ConvertBack(object v, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>
/// The price↔TP/SL hairline as a two-column grid; the split is the clamped %,
/// 50 when the value is not a double.
/// </summary>
public class RangeMarkerColumnsConverter : IValueConverter
{
    public object Convert(object value, Type t, object? p, CultureInfo c)
    {
        // NaN passes through Max and Min as NaN, so it is not clamped; other doubles are held to
        // 0–100, e.g. 130 gives 100 and 0 stars.
        double pct = value is double d ? Math.Max(0, Math.Min(100, d)) : 50;
        return new ColumnDefinitionCollection
        {
            new ColumnDefinition(new GridLength(pct, GridUnitType.Star)),
            new ColumnDefinition(new GridLength(100 - pct, GridUnitType.Star)),
        };
    }

    public object ConvertBack(object value, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}

/// <summary>Resource lookup with the same token's hex as a fallback, so a missing
/// token can never render a control transparent.</summary>
internal static class Tok
{
    public static Color Get(string key, string fallback)
        => Application.Current?.Resources?.TryGetValue(key, out var o) == true && o is Color c
            ? c
            : Color.FromArgb(fallback);
}
