using DorlaZo.Mobile.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DorlaZo.Mobile.Views;

/// <summary>The More sheet: account summary, badges, language and theme, links to the other screens.</summary>
public partial class MoreTab : ContentPage
{
    private readonly MoreViewModel _vm;

    public MoreTab(MoreViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
    }

    public MoreTab() : this(Application.Current!.Handler.MauiContext!.Services.GetRequiredService<MoreViewModel>()) { }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _ = _vm.LoadAllAsync();
    }
}
