namespace DorlaZo.Mobile.Services;

/// <summary>
/// <c>{svc:Tr Key=...}</c>: a binding to the translated text of <see cref="Key"/> that follows
/// the language switch (Loc raises Language when it changes).
/// </summary>
[ContentProperty(nameof(Key))]
[AcceptEmptyServiceProvider]
public sealed class TrExtension : IMarkupExtension<BindingBase>
{
    public string Key { get; set; } = "";

    public BindingBase ProvideValue(IServiceProvider? serviceProvider)
        => new Binding(nameof(Loc.Language), source: Loc.Instance, converter: new KeyText(Key));

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);

    private sealed class KeyText(string key) : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => Loc.T(key);

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
