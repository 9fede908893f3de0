namespace DorlaZo.Mobile.Branding;

/// <summary>
/// <c>clientFeatures</c> — which vertical pages/surfaces this broker runs.
/// Absent document ⇒ every flag false (a broker that has never been
/// configured runs no verticals); a missing or false key is off. Only the
/// names in <see cref="Names"/> are read; the raw JSON is kept alongside.
/// </summary>
public sealed class ClientFeaturesDocument
{
    /// <summary>Every feature name this terminal knows how to gate a surface on.</summary>
    public static readonly string[] Names = ["pamm", "mam", "prop", "campaigns", "tournaments", "bonuses", "islamic", "payments"];

    /// <summary>The absent-document value: every flag off.</summary>
    public static readonly ClientFeaturesDocument None = new();

    /// <summary>
    /// Lookups ignore case, but only the exact lower-case names in Names are ever added.
    /// </summary>
    private readonly HashSet<string> _on = new(StringComparer.OrdinalIgnoreCase);
    public bool Has(string feature) => _on.Contains(feature);
    public bool Pamm => Has("pamm");
    public bool Mam => Has("mam");
    public bool Prop => Has("prop");
    public bool Campaigns => Has("campaigns");
    public bool Tournaments => Has("tournaments");
    public bool Bonuses => Has("bonuses");
    public bool Islamic => Has("islamic");
    public bool Payments => Has("payments");

    /// <summary>The known feature names that are switched on, in
    /// <see cref="Names"/> order.</summary>
    public IEnumerable<string> Enabled => Names.Where(Has);

    /// <summary>The raw config the backend returned.</summary>
    public string Raw { get; private set; } = "";

    /// <summary>links.propStorefront from the same response — the entry
    /// point to the operator's external prop-firm storefront (empty when
    /// not sent).</summary>
    public string PropStorefront { get; private set; } = "";

    public static ClientFeaturesDocument Parse(string json)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var r = doc.RootElement;
        var m = new ClientFeaturesDocument { Raw = json };
        foreach (var f in Names)
            if (Json.Bool(r, f) == true) m._on.Add(f);
        if (Json.Obj(r, "links") is { } links)
            m.PropStorefront = Json.Url(links, "propStorefront") ?? "";
        return m;
    }
}
