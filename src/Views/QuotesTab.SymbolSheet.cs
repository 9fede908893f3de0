/*
 * Builds, in code, the quote page's status line and a bottom sheet with details for one symbol.
 * Every binding is a string path resolved against the page's inherited binding context: top-level
 * names come from DashboardViewModel, and paths starting with SheetItem read from its currently
 * selected item. The sheet is a full-page Grid overlay whose visibility follows IsSheetOpen, so
 * the view model opens and closes it by setting that flag.
 */
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class QuotesTab : ContentPage
{
    View BuildStatusLabel()
    {
        var status = new Label { FontSize = 12, Opacity = 0.7, Margin = new Thickness(12, 4) };
        status.SetBinding(Label.TextProperty, nameof(DashboardViewModel.StatusText));
        return status;
    }

    View BuildSymbolSheet()
    {
        var overlay = new Grid();
        // A Grid with no row or column definitions stacks all its children in one cell, so the
        // backdrop fills the page and the sheet is drawn over it.
        overlay.SetBinding(VisualElement.IsVisibleProperty, nameof(DashboardViewModel.IsSheetOpen));

        var backdrop = new BoxView { Color = Colors.Black, Opacity = 0.5 };
        var backdropTap = new TapGestureRecognizer();
        // Tapping the dimmed area runs the same close command as the ✕ button.
        backdropTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(DashboardViewModel.CloseSheetCommand));
        backdrop.GestureRecognizers.Add(backdropTap);
        overlay.Children.Add(backdrop);

        var close = new Button { Text = "✕", HorizontalOptions = LayoutOptions.End, BackgroundColor = Colors.Transparent };
        close.SetBinding(Button.CommandProperty, nameof(DashboardViewModel.CloseSheetCommand));

        var symbol = new Label { FontSize = 20, FontAttributes = FontAttributes.Bold };
        symbol.SetBinding(Label.TextProperty, "SheetItem.Symbol");

        var description = new Label { FontSize = 13, Opacity = 0.7 };
        description.SetBinding(Label.TextProperty, "SheetItem.Description");

        var chart = new Button { Text = "Chart" };
        chart.SetBinding(Button.CommandProperty, nameof(DashboardViewModel.OpenChartFromSheetCommand));

        var swapLong = StatRow("Swap long", "SheetItem.SwapLong");
        // Both swap rows bind to the same flag, so they show or hide together.
        swapLong.SetBinding(VisualElement.IsVisibleProperty, "SheetItem.HasSwapData");
        var swapShort = StatRow("Swap short", "SheetItem.SwapShort");
        swapShort.SetBinding(VisualElement.IsVisibleProperty, "SheetItem.HasSwapData");

        var sellCaps = new Label { FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };
        sellCaps.SetBinding(Label.TextProperty, nameof(DashboardViewModel.SellCapsLabel));
        var bidLead = new Label { HorizontalOptions = LayoutOptions.Center };
        bidLead.SetBinding(Label.TextProperty, "SheetItem.BidLead");

        var sell = new Border
        {
            Padding = new Thickness(12, 8),
            Content = new VerticalStackLayout { Children = { sellCaps, bidLead } }
        };
        // The fixed parameter "sell" is passed to TradeFromSheetCommand, so that command receives
        // the trade side as a string.
        var sellTap = new TapGestureRecognizer { CommandParameter = "sell" };
        sellTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(DashboardViewModel.TradeFromSheetCommand));
        sell.GestureRecognizers.Add(sellTap);

        // Because the sheet is added after the backdrop it is drawn on top, and End alignment pins
        // it to the bottom of the overlay.
        var sheet = new Border
        {
            VerticalOptions = LayoutOptions.End,
            Padding = new Thickness(16),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    close,
                    symbol,
                    description,
                    chart,
                    SheetSparkHost,
                    StatRow("Low", "SheetItem.LowStr"),
                    StatRow("High", "SheetItem.HighStr"),
                    StatRow("Spread", "SheetItem.Spread"),
                    swapLong,
                    swapShort,
                    sell,
                    BuildSheetPriceSection()
                }
            }
        };
        overlay.Children.Add(sheet);

        return overlay;
    }

    static Grid StatRow(string caption, string path)
    {
        // The caption takes the remaining width (Star) and the value only the width it needs
        // (Auto), which keeps values against the right edge.
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        var value = new Label();
        value.SetBinding(Label.TextProperty, path);
        row.Add(new Label { Text = caption, Opacity = 0.7 }, 0, 0);
        row.Add(value, 1, 0);
        return row;
    }
}
