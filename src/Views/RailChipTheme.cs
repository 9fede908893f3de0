namespace DorlaZo.Mobile.Views;

/// <summary>The rail chips' colours per theme (the app palette's Gold, its dim tint, Line and Muted).</summary>
internal sealed record RailChipTheme(string AmberSoft, string Amber, string Line, string Ink2)
{
    public static readonly RailChipTheme Dark = new("#1FE8B866", "#FFE8B866", "#11FFFFFF", "#FF8F9DB2");
    public static readonly RailChipTheme Light = new("#1A9A6B12", "#FF9A6B12", "#1A101828", "#FF546070");
}
