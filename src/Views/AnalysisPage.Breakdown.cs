/*
 * Builds the analysis page's breakdown section in code as one vertical stack of labels, bar
 * charts, a symbol list and donut charts. Their content comes from bindings to AnalysisViewModel
 * properties named with nameof. No binding sets a source, so each one resolves against the binding
 * context that reaches these views from the page. Bars and Donut wrap each chart in a stack whose
 * visibility is bound to a flag property, so the chart and its caption show or hide together.
 */
using DorlaZo.Mobile.Controls;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;
public partial class AnalysisPage : ContentPage
{
    private View CreateBreakdownSections()
    {
        // The label binds both its text and its text colour, so the colour follows the view model
        // along with the value.
        var swaps = new Label();
        swaps.SetBinding(Label.TextProperty, nameof(AnalysisViewModel.SwapsStr));
        swaps.SetBinding(Label.TextColorProperty, nameof(AnalysisViewModel.SwapsColor));

        var curveNote = BoundLabel(nameof(AnalysisViewModel.CurveNote));
        // Wrapping the note in a stack gives HasCurve one element to show or hide as a whole.
        var curve = new VerticalStackLayout { Children = { curveNote } };
        curve.SetBinding(IsVisibleProperty, nameof(AnalysisViewModel.HasCurve));

        // Each item in SymbolRows is drawn with the template from CreateSymbolRowTemplate.
        var symbolList = new CollectionView();
        symbolList.SetBinding(ItemsView.ItemsSourceProperty, nameof(AnalysisViewModel.SymbolRows));
        symbolList.ItemTemplate = CreateSymbolRowTemplate();

        var rankings = new VerticalStackLayout();
        rankings.SetBinding(IsVisibleProperty, nameof(AnalysisViewModel.HasSymbolRankings));

        // Children appear top to bottom in the order listed here, so moving an entry moves its
        // section on screen.
        return new VerticalStackLayout
        {
            Children =
            {
                swaps,
                BoundLabel(nameof(AnalysisViewModel.CommissionsStr), nameof(AnalysisViewModel.CommissionsColor)),
                BoundLabel(nameof(AnalysisViewModel.SharpeStr)),
                BoundLabel(nameof(AnalysisViewModel.SharpeNoteStr)),
                BoundLabel(nameof(AnalysisViewModel.RecoveryFactorStr)),
                curve,
                Bars(nameof(AnalysisViewModel.HasMonthlyBars), nameof(AnalysisViewModel.MonthlyBars)),
                Bars(nameof(AnalysisViewModel.HasWeekdayBars), nameof(AnalysisViewModel.WeekdayBars)),
                Bars(nameof(AnalysisViewModel.HasHourBars), nameof(AnalysisViewModel.HourBars)),
                BoundLabel(nameof(AnalysisViewModel.LongNetStr), nameof(AnalysisViewModel.LongNetColor)),
                BoundLabel(nameof(AnalysisViewModel.LongCountStr)),
                BoundLabel(nameof(AnalysisViewModel.LongWinRateStr)),
                BoundLabel(nameof(AnalysisViewModel.ShortNetStr), nameof(AnalysisViewModel.ShortNetColor)),
                BoundLabel(nameof(AnalysisViewModel.ShortCountStr)),
                BoundLabel(nameof(AnalysisViewModel.ShortWinRateStr)),
                Bars(nameof(AnalysisViewModel.HasPerTradeBars), nameof(AnalysisViewModel.PerTradeBars)),
                symbolList,
                Donut(nameof(AnalysisViewModel.HasAssetClassChart), nameof(AnalysisViewModel.AssetClassSlices),
                      nameof(AnalysisViewModel.AssetClassCentre), nameof(AnalysisViewModel.AssetClassCaption),
                      nameof(AnalysisViewModel.AssetClassCentreColor)),
                Donut(nameof(AnalysisViewModel.HasSymbolChart), nameof(AnalysisViewModel.SymbolSlices),
                      nameof(AnalysisViewModel.SymbolChartCentre), nameof(AnalysisViewModel.SymbolChartCaption),
                      nameof(AnalysisViewModel.SymbolChartCentreColor)),
                rankings
            }
        };
    }

    /// <summary>
    /// Both arguments are view-model property names, not values. For example, the monthly call
    /// binds visibility to HasMonthlyBars and the chart's items to MonthlyBars.
    /// </summary>
    private static View Bars(string visible, string items)
    {
        // Every bar section asks for the same height of 160.
        var chart = new BarChart { HeightRequest = 160 };
        chart.SetBinding(BarChart.ItemsSourceProperty, items);
        var box = new VerticalStackLayout { Children = { chart } };
        box.SetBinding(IsVisibleProperty, visible);
        return box;
    }

    /// <summary>
    /// Every argument is a property name; slices, centre text and centre colour bind to the chart,
    /// and caption binds to a label below it.
    /// </summary>
    private static View Donut(string visible, string slices, string centre, string caption, string centreColor)
    {
        var chart = new DonutChartView();
        chart.SetBinding(DonutChartView.SlicesProperty, slices);
        chart.SetBinding(DonutChartView.CentreTextProperty, centre);
        chart.SetBinding(DonutChartView.CentreColorProperty, centreColor);
        // The caption shares the box with the chart, so the visibility flag hides both at once.
        var box = new VerticalStackLayout { Children = { chart, BoundLabel(caption) } };
        box.SetBinding(IsVisibleProperty, visible);
        return box;
    }
}
