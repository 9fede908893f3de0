using System.Globalization;

namespace DorlaZo.Mobile.Converters;

/// <summary>Segmented toggle: the active segment's fill (Surface), transparent otherwise.</summary>
public class BoolToActiveBgConverter : IValueConverter
{
    public object Convert(object? value, Type t, object? p, CultureInfo c)
        => value is true ? Tok.Get("Surface", "#0E1526") : Colors.Transparent;

    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Segmented toggle: the active segment's text colour (Txt), Muted otherwise.</summary>
public class BoolToActiveFgConverter : IValueConverter
{
    public object Convert(object? value, Type t, object? p, CultureInfo c)
        => value is true ? Tok.Get("Txt", "#EEF3F9") : Tok.Get("Muted", "#8F9DB2");

    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}
