/*
 * Trades page bound to the dashboard view model, whose order list gets bottom padding so its last
 * rows stay clear of the bottom bar.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class TradesTab : ContentPage
{
    public TradesTab(DashboardViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;

        // Keep the list above the bottom bar.
        BottomBar.SizeChanged += (_, _) =>
        {
            // Padding is applied only once the bar has a real height; a 56-unit bar gives 64 units
            // of bottom padding.
            if (BottomBar.Height > 0)
                OrdersList.Padding = new Thickness(0, 0, 0, BottomBar.Height + 8);
        };
    }

    /// <summary>
    /// Resolves the view model from the app's service container and throws if no current
    /// application or handler exists yet.
    /// </summary>
    public TradesTab() : this(Application.Current!.Handler.MauiContext!.Services.GetRequiredService<DashboardViewModel>()) { }
}
