namespace DorlaZo.Mobile.Views;

/// <summary>The rail chips' colours per theme (the app palette's Gold, its dim tint, Line and Muted).</summary>
internal sealed record ZT5Theme(string AmberSoft, string Amber, string Line, string Ink2)
{
    public static readonly ZT5Theme Dark = new("#1FE8B866", "#FFE8B866", "#11FFFFFF", "#FF8F9DB2");
    public static readonly ZT5Theme Light = new("#1A9A6B12", "#FF9A6B12", "#1A101828", "#FF546070");
}
