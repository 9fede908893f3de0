/*
 * Draws the view model's equity values as a polyline sized to CurveHost, redrawing whenever
 * EquityValues (or every property) is reported changed and whenever the host is resized; loading
 * starts on appearing if no trades are present.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Linq;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.ViewModels;
using Shape = Microsoft.Maui.Controls.Shapes.Shape;

namespace DorlaZo.Mobile.Views;

[XamlFilePath("Views/AnalysisPage.xaml")]
public partial class AnalysisPage : ContentPage
{
    readonly AnalysisViewModel _vm;

    public AnalysisPage(AnalysisViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
        _vm.PropertyChanged += OnVmChanged;
        CurveHost.SizeChanged += (_, __) => RedrawCurve();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The load runs without being awaited, so the page shows before data arrives.
        if (!_vm.HasTrades) _ = _vm.LoadAsync();
    }

    void OnVmChanged(object sender, PropertyChangedEventArgs e)
    {
        // A null property name signals that all properties changed.
        if (e.PropertyName is null or nameof(AnalysisViewModel.EquityValues)) RedrawCurve();
    }

    void RedrawCurve()
    {
        var eq = _vm.EquityValues;
        double w = CurveHost.Width;
        double h = CurveHost.HeightRequest > 0 ? CurveHost.HeightRequest : CurveHost.Height;
        // At least two points are needed, since x divides by Length - 1.
        if (eq.Length < 2 || w <= 0 || h <= 0) return;
        Curve.Stroke = new SolidColorBrush(Tok.Get("Accent", "#20F0FF"));
        // Here max holds the spread: values 100..150 give min 100 and max 50.
        double min = eq.Min(), max = eq.Max() - min;
        var pts = new PointCollection();
        for (int i = 0; i < eq.Length; i++)
        {
            double x = w * i / (eq.Length - 1);
            // A flat series has no spread and is drawn at mid-height.
            double y = max > 0 ? (eq[i] - min) / max : 0.5;
            // Y is inverted and padded 6 units top and bottom, so with h = 112, y = 1 maps to 6
            // and y = 0 maps to 106.
            pts.Add(new Microsoft.Maui.Graphics.Point(x, 6 + (1 - y) * (h - 12)));
        }
        Curve.Points = pts;
    }
}
