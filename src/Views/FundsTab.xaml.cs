/*
 * Binds the page to a FundsViewModel and loads its items on appearing while the list is empty.
 */
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

[XamlFilePath("Views/FundsTab.xaml")]
public partial class FundsTab : ContentPage
{
    private readonly FundsViewModel _vm;

    public FundsTab(FundsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    /// <summary>
    /// Resolves the view model from the app's services; GetRequiredService throws if none is
    /// registered.
    /// </summary>
    public FundsTab()
        : this(Application.Current!.Handler.MauiContext!.Services
            .GetRequiredService<FundsViewModel>())
    { }

    // 首次进入自动刷新
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_vm.Items.Count == 0)
            await _vm.RefreshAsync();
    }
}
