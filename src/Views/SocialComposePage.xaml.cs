using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Controls;

namespace DorlaZo.Mobile.Views;

[QueryProperty(nameof(SymbolParam), "symbol")]
[QueryProperty(nameof(TfParam), "tf")]
public partial class SocialComposePage : ContentPage
{
    private readonly SocialComposeViewModel _vm;

    public SocialComposePage()
        : this(Application.Current!.Handler!.MauiContext!.Services.GetRequiredService<SocialComposeViewModel>()) { }

    public SocialComposePage(SocialComposeViewModel vm)
    {
        // Builds the XAML-defined controls; named elements stay null until this runs.
        InitializeComponent();
        BindingContext = _vm = vm;
        vm.Posted += OnPosted;
    }

    /// <summary>Chart source handed over by the chart page (<c>socialcompose?symbol=&amp;tf=</c>).</summary>
    public string SymbolParam { set { if (!string.IsNullOrEmpty(value)) _vm.ChartSymbol = value; } }
    public string TfParam { set { if (!string.IsNullOrEmpty(value)) _vm.ChartTf = value; } }

    /// <summary>Published: back to the feed, which reloads from the top to show the new post.</summary>
    private async void OnPosted()
    {
        await Shell.Current.GoToAsync("..");
        if (Application.Current?.Handler?.MauiContext?.Services.GetService<SocialViewModel>() is { } feed)
            await feed.ReloadAsync();
    }
}
