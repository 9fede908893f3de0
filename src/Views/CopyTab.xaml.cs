using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
#if ANDROID
using Android.Content;
using Android.Provider;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
#endif

namespace DorlaZo.Mobile.Views;

public partial class CopyTab : ContentPage
{
    private readonly CopyViewModel _vm;

    public CopyTab(CopyViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
    }

    /// <summary>
    /// Parameterless path for XAML or Shell creation; it resolves the view model from the app's
    /// service provider and throws if the app, handler or MauiContext is not yet set or
    /// CopyViewModel is unregistered.
    /// </summary>
    public CopyTab() : this(
        Application.Current!.Handler!.MauiContext!.Services
                   .GetRequiredService<CopyViewModel>()) { }

    /// <summary>
    /// Runs on every appearance, so data reloads each time the tab is shown.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.RefreshAsync();
    }

    /// <summary>
    /// Each tap flips the bound flag; the sheet reflects it through binding.
    /// </summary>
    private void OnSheetRisk1(object sender, EventArgs e) => _vm.SheetRisk1 = !_vm.SheetRisk1;
    private void OnSheetRisk2(object sender, EventArgs e) => _vm.SheetRisk2 = !_vm.SheetRisk2;
    private void OnSheetRisk3(object sender, EventArgs e) => _vm.SheetRisk3 = !_vm.SheetRisk3;
    private void OnSheetRisk4(object sender, EventArgs e) => _vm.SheetRisk4 = !_vm.SheetRisk4;
    private void OnSheetRisk5(object sender, EventArgs e) => _vm.SheetRisk5 = !_vm.SheetRisk5;
}
