using Microsoft.Maui.Controls.Shapes;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class HubTab : ContentPage
{
    /// <summary>
    /// Binding context is not set here, so bindings resolve only once one is assigned elsewhere.
    /// </summary>
    public HubTab()
    {
        InitializeComponent();
        // Each explore row is the event template of HubTab.2.
        BindableLayout.SetItemTemplate(ExploreList, new DataTemplate(() => new ExplorePreviewTemplate().LoadDataTemplate()));
    }

    public HubTab(HubViewModel vm) : this() { BindingContext = vm; }

    /// <summary>The previews load on every visit; pull-to-refresh reloads them too.</summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is HubViewModel vm) _ = vm.LoadPreviewsAsync();
    }
}
