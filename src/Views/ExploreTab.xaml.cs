/*
 * Shows a page bound to an ExploreViewModel and asks that view model to load each time the page
 * appears.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class ExploreTab : ContentPage
{
    private readonly ExploreViewModel _vm;

    public ExploreTab(ExploreViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    /// <summary>
    /// Resolves the view model from the running app's service container, so it needs
    /// Application.Current and its handler to exist already.
    /// </summary>
    public ExploreTab() : this(Application.Current!.Handler.MauiContext!.Services.GetRequiredService<ExploreViewModel>()) { }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, not just the first.
        _vm.LoadAsync();
    }
}
