/*
 * Turns terminal-config JSON into a settings object whose properties start at their initializer
 * defaults. Only the sections present in the input overwrite those defaults. Parse reads the
 * root's watchlist and newsSources lists and the optional defaults, tabs, trading and links
 * objects through the Json helpers, and Allows checks order types against the resulting list.
 * Setters are private, so an instance cannot change once Parse returns.
 */
using System.Text.Json;

namespace DorlaZo.Mobile.Branding;

/// <summary>The terminal-config document with its defaults at every property — an unset field
/// reads as the default. <see cref="Stock"/> is the standard terminal. Parsing is lenient: wrong
/// types are ignored rather than thrown.</summary>
public sealed class TerminalConfigDocument
{
    /// <summary>The document text as it was parsed.</summary>
    public string Raw { get; private set; } = "";

    /// <summary>
    /// A single shared instance built without Parse, so it carries only the initializer defaults
    /// and an empty Raw.
    /// </summary>
    public static readonly TerminalConfigDocument Stock = new();

    public static TerminalConfigDocument Parse(string json)
    {
        // JsonDocument.Parse throws on malformed text. The document is disposed when Parse
        // returns, so root and its elements are read only inside this method.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var c = new TerminalConfigDocument
        {
            Raw = json,
            Watchlist = Json.Strings(root, "watchlist"),
        };
        if (Json.Obj(root, "defaults") is { } defaults)
        {
            var theme = Json.Str(defaults, "theme");
            // Only the exact, case-sensitive values are kept. For example, "Dark" or "blue" leaves
            // Theme null.
            c.Theme = theme is "dark" or "light" ? theme : null;
            c.Locale = Json.Str(defaults, "locale");
            c.DefaultLots = Json.Num(defaults, "defaultLots");
            // The cast truncates toward zero, so a slippage of 2.9 becomes 2.
            c.Slippage = Json.Num(defaults, "slippage") is { } slip ? (int)slip : null;
            c.OneClick = Json.Bool(defaults, "oneClick");
            c.ConfirmOrders = Json.Bool(defaults, "confirmOrders");
            c.AutoAttachSlTp = Json.Bool(defaults, "autoAttachSlTp");
            c.NumberFormat = Json.Str(defaults, "numberFormat");
            c.ChartTimezone = Json.Str(defaults, "chartTimezone");
            c.DefaultTimeframe = Json.Str(defaults, "defaultTimeframe");
        }

        if (Json.Obj(root, "tabs") is { } tabs)
        {
            // A missing or non-boolean key yields null, and null != false is true, so a tab is
            // hidden only by an explicit false.
            c.NewsTab = Json.Bool(tabs, "news") != false;
            c.AnalysisTab = Json.Bool(tabs, "analysis") != false;
            c.ExploreTab = Json.Bool(tabs, "explore") != false;
            c.DomTab = Json.Bool(tabs, "dom") != false;
        }

        if (Json.Obj(root, "trading") is { } trading)
        {
            var allowed = Json.Strings(trading, "allowedOrderTypes");
            // The list replaces the default only when the key really is an array. A missing key
            // keeps the four defaults, while an empty array makes Allows false for every type.
            if (trading.TryGetProperty("allowedOrderTypes", out var at) && at.ValueKind == JsonValueKind.Array)
                c.AllowedOrderTypes = allowed;
            c.LeverageDisplay = Json.Bool(trading, "leverageDisplay") != false;
            c.Decimals = Json.Num(trading, "decimals") is { } dec ? (int)dec : null;
        }

        if (root.TryGetProperty("links", out var linksEl) && linksEl.ValueKind == JsonValueKind.Array)
        {
            var links = new List<(string, string)>();
            foreach (var link in linksEl.EnumerateArray())
            {
                var label = Json.Str(link, "label");
                // Entries without a label or a usable url are dropped, and the remaining entries
                // keep their order.
                if (label is null) continue;
                var url = Json.Url(link, "url");
                if (url is not null) links.Add((label, url));
            }

            // Once links is an array it replaces the default, even if every entry was dropped.
            c.Links = links;
        }

        c.NewsSources = Json.Strings(root, "newsSources");
        return c;
    }

    /// <summary>
    /// The comparison is ordinal and ignores case, so "STOPLIMIT" matches "stopLimit".
    /// </summary>
    public bool Allows(string orderType) =>
        AllowedOrderTypes.Contains(orderType, StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> Watchlist { get; private set; } = Array.Empty<string>();
    public string? Theme { get; private set; }
    public string? Locale { get; private set; }
    public double? DefaultLots { get; private set; }
    public int? Slippage { get; private set; }
    public bool? OneClick { get; private set; }
    public bool? ConfirmOrders { get; private set; }
    public bool? AutoAttachSlTp { get; private set; }
    public string? NumberFormat { get; private set; }
    public string? ChartTimezone { get; private set; }
    public string? DefaultTimeframe { get; private set; }
    public bool NewsTab { get; private set; } = true;
    public bool AnalysisTab { get; private set; } = true;
    public bool ExploreTab { get; private set; } = true;
    public bool DomTab { get; private set; } = true;
    public IReadOnlyList<string> AllowedOrderTypes { get; private set; } =
        new[] { "market", "limit", "stop", "stopLimit" };
    public bool LeverageDisplay { get; private set; } = true;
    public int? Decimals { get; private set; }
    public IReadOnlyList<(string Label, string Url)> Links { get; private set; } = Array.Empty<(string, string)>();
    public IReadOnlyList<string> NewsSources { get; private set; } = Array.Empty<string>();
}
