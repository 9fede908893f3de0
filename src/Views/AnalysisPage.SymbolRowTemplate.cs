using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;
using Microsoft.Maui.Graphics;

namespace DorlaZo.Mobile.Views;

public partial class AnalysisPage : ContentPage
{
    /// <summary>
    /// Builds its own view model over the given backend connection. Private, so DI only ever
    /// sees the view-model constructor.
    /// </summary>
    private AnalysisPage(ApiService api)
    {
        InitializeComponent();
        _vm = new AnalysisViewModel(api);
        BindingContext = _vm;
    }

    /// <summary>
    /// Reloads the statistics on every visit. Not called: the page's OnAppearing loads only when
    /// there are no trades yet. Being async void, an exception from the load command is not
    /// returned to any caller.
    /// </summary>
    private async void ReloadOnEveryVisit()
    {
        await _vm.LoadCommand.ExecuteAsync(null);
    }

    // Row layout for the per-symbol list: symbol, trade count and coloured net result.
    private static DataTemplate CreateSymbolRowTemplate()
    {
        // The factory runs once per row, so each row gets its own grid and labels.
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            var symbolLabel = new Label();
            symbolLabel.SetBinding(Label.TextProperty, new Binding(nameof(SymbolRow.Symbol)));

            var countLabel = new Label();
            countLabel.SetBinding(Label.TextProperty, new Binding(nameof(SymbolRow.Count)));

            var netLabel = new Label();
            netLabel.SetBinding(Label.TextProperty, new Binding(nameof(SymbolRow.NetStr)));
            // Text and colour both bind to the row, so the net result and its colour change
            // together.
            netLabel.SetBinding(Label.TextColorProperty, new Binding(nameof(SymbolRow.NetColor)));

            grid.Add(symbolLabel, 0, 0);
            grid.Add(countLabel, 1, 0);
            grid.Add(netLabel, 2, 0);

            return grid;
        });
    }
}
