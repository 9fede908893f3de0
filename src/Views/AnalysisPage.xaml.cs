/*
 * Builds the analysis page in code: period buttons, verdict and statistics labels and a findings
 * list bind by name to AnalysisViewModel, inside a pull-to-refresh scroll view, and the curve area
 * redraws whenever its GraphicsView is resized.
 */
using System;
using Microsoft.Maui.Controls;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

public partial class AnalysisPage : ContentPage
{
    private GraphicsView CurveView = null!;
    private Grid CurveHost = null!;
    private Microsoft.Maui.Controls.Shapes.Polyline Curve = null!;
    private Border PeriodResultBar = null!;

    // Page layout: period selector, verdict bar, findings, performance curve and statistics.
    private void InitializeComponent()
    {
        var refresh = new RefreshView();
        refresh.SetBinding(RefreshView.CommandProperty, nameof(AnalysisViewModel.LoadCommand));
        refresh.SetBinding(RefreshView.IsRefreshingProperty, new Binding(nameof(AnalysisViewModel.IsLoading), BindingMode.TwoWay));

        var root = new VerticalStackLayout { Padding = 12, Spacing = 12 };

        var periods = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        periods.Add(PeriodButton("1M", nameof(AnalysisViewModel.Show1MCommand)), 0, 0);
        periods.Add(PeriodButton("3M", nameof(AnalysisViewModel.Show3MCommand)), 1, 0);
        periods.Add(PeriodButton("1Y", nameof(AnalysisViewModel.Show1YCommand)), 2, 0);
        periods.Add(PeriodButton("All", nameof(AnalysisViewModel.ShowAllCommand)), 3, 0);
        root.Add(periods);

        root.Add(BoundLabel(nameof(AnalysisViewModel.WindowLabel)));

        var emptyLabel = new Label { Text = "No trades in this period.", HorizontalTextAlignment = TextAlignment.Center };
        emptyLabel.SetBinding(IsVisibleProperty, nameof(AnalysisViewModel.IsEmpty));
        root.Add(emptyLabel);

        var results = new VerticalStackLayout { Spacing = 12 };
        results.SetBinding(IsVisibleProperty, nameof(AnalysisViewModel.HasTrades));

        var verdict = new VerticalStackLayout { Spacing = 4 };
        verdict.Add(BoundLabel(nameof(AnalysisViewModel.PeriodResultStr), nameof(AnalysisViewModel.PeriodResultColor)));
        verdict.Add(BoundLabel(nameof(AnalysisViewModel.ReturnStr), nameof(AnalysisViewModel.ReturnColor)));
        verdict.Add(BoundLabel(nameof(AnalysisViewModel.WinRateStr)));
        verdict.Add(BoundLabel(nameof(AnalysisViewModel.TradesStr)));
        verdict.Add(BoundLabel(nameof(AnalysisViewModel.VerdictDrawdownStr)));
        verdict.Add(BoundLabel(nameof(AnalysisViewModel.TradesPerWeekStr)));
        verdict.Add(BoundLabel(nameof(AnalysisViewModel.AvgHoldStr)));
        verdict.Add(BoundLabel(nameof(AnalysisViewModel.FeesStr), nameof(AnalysisViewModel.FeesColor)));
        PeriodResultBar = new Border { Padding = 12, Content = verdict };
        results.Add(PeriodResultBar);

        var findings = new VerticalStackLayout();
        findings.SetBinding(IsVisibleProperty, nameof(AnalysisViewModel.HasFindings));
        var findingsList = new CollectionView();
        findingsList.SetBinding(ItemsView.ItemsSourceProperty, nameof(AnalysisViewModel.Findings));
        findingsList.ItemTemplate = CreateFindingTemplate();
        findings.Add(findingsList);
        results.Add(findings);

        var noFindings = new Label { Text = "No findings." };
        noFindings.SetBinding(IsVisibleProperty, nameof(AnalysisViewModel.NoFindings));
        results.Add(noFindings);

        CurveView = new GraphicsView { HeightRequest = 200 };
        CurveView.SizeChanged += CurveView_SizeChanged;
        Curve = new Microsoft.Maui.Controls.Shapes.Polyline { StrokeThickness = 2 };
        CurveHost = new Grid { HeightRequest = 200, Children = { CurveView, Curve } };
        results.Add(CurveHost);

        var stats = new VerticalStackLayout { Spacing = 4 };
        stats.Add(BoundLabel(nameof(AnalysisViewModel.NetProfitStr), nameof(AnalysisViewModel.NetProfitColor)));
        stats.Add(BoundLabel(nameof(AnalysisViewModel.ReturnStr), nameof(AnalysisViewModel.ReturnColor)));
        stats.Add(BoundLabel(nameof(AnalysisViewModel.WinRateStr)));
        stats.Add(BoundLabel(nameof(AnalysisViewModel.ProfitFactorStr)));
        stats.Add(BoundLabel(nameof(AnalysisViewModel.MaxDrawdownStr)));
        stats.Add(BoundLabel(nameof(AnalysisViewModel.TradesStr)));
        stats.Add(BoundLabel(nameof(AnalysisViewModel.AvgTradeStr)));
        stats.Add(BoundLabel(nameof(AnalysisViewModel.GrossProfitStr)));
        stats.Add(BoundLabel(nameof(AnalysisViewModel.GrossLossStr)));
        stats.Add(BoundLabel(nameof(AnalysisViewModel.SwapsStr)));
        results.Add(stats);
        results.Add(CreateBreakdownSections());

        root.Add(results);

        refresh.Content = new ScrollView { Content = root };
        Content = refresh;
    }

    /// <summary>
    /// The command is bound by path, so the button runs whichever command the page's binding
    /// context exposes.
    /// </summary>
    private static Button PeriodButton(string text, string commandPath)
    {
        var button = new Button { Text = text };
        button.SetBinding(Button.CommandProperty, commandPath);
        return button;
    }

    private static Label BoundLabel(string textPath, string? colorPath = null)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, textPath);
        // Text color is bound only when a path is given; otherwise the label keeps its default
        // color.
        if (colorPath != null)
            label.SetBinding(Label.TextColorProperty, colorPath);
        return label;
    }

    private void CurveView_SizeChanged(object? sender, EventArgs e)
    {
        RedrawCurve();
    }
}
