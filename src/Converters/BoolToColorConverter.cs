using System.Globalization;

namespace DorlaZo.Mobile.Converters;

/// <summary>"BoolToColor": true → the palette's Up colour, false → Down (e.g. the connection dot).</summary>
public class BoolToColorConverter : IValueConverter
{
    public object Convert(object? value, Type t, object? p, CultureInfo c)
        => value is true ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C");

    public object ConvertBack(object? value, Type t, object? p, CultureInfo c) => throw new NotImplementedException();
}
