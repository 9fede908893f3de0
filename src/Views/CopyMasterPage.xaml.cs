/*
 * Shows a copy-master view model on a MAUI page and loads it from the numeric "login" query
 * parameter when the page appears. It draws the model's equity values as a sparkline polyline
 * inside a host view. The sparkline is redrawn when the host resizes, and when the model reports a
 * change to Loaded or to all properties.
 */
using Microsoft.Extensions.DependencyInjection;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

[QueryProperty(nameof(LoginParam), "login")]
public partial class CopyMasterPage : ContentPage
{
    private readonly CopyMasterViewModel _vm;

    public string? LoginParam { get; set; }

    public CopyMasterPage(CopyMasterViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;
        _vm.PropertyChanged += OnVmChanged;
        SparkHost.SizeChanged += (_, _) => RedrawSpark();
    }

    /// <summary>Convenience — resolves the VM from DI.</summary>
    public CopyMasterPage()
        : this(Application.Current!.Handler!.MauiContext!.Services
            .GetRequiredService<CopyMasterViewModel>()) { }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loading happens at most once, and only if the query value parses as a long.
        if (!_vm.Loaded && long.TryParse(LoginParam, out var l))
            await _vm.LoadAsync(l);
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(CopyMasterViewModel.Loaded))
            RedrawSpark();
    }

    /// <summary>Polilinea normalizzata min→max sull'area dell'host.</summary>
    private void RedrawSpark()
    {
        var vals = _vm.EquityValues;
        double w = SparkHost.Width, h = SparkHost.HeightRequest > 0 ? SparkHost.HeightRequest : SparkHost.Height;
        // Two points are needed because x divides by Length - 1, and a laid-out host is needed to
        // have a size.
        if (vals.Length < 2 || w <= 0 || h <= 0) return;
        Spark.Stroke = new SolidColorBrush(DorlaZo.Mobile.Converters.Tok.Get("Accent", "#20F0FF"));
        double min = vals.Min(), range = vals.Max() - min;
        var pts = new PointCollection();
        for (int i = 0; i < vals.Length; i++)
        {
            double x = w * i / (vals.Length - 1);
            // A flat series has a range of zero, so it is drawn as a centred line.
            double y = range > 0 ? (vals[i] - min) / range : 0.5;
            // This keeps a 6-unit margin at top and bottom and flips y so that larger values sit
            // higher. With h = 112, the maximum maps to 6 and the minimum maps to 106.
            pts.Add(new Microsoft.Maui.Graphics.Point(x, 6 + (1 - y) * (h - 12)));
        }
        Spark.Points = pts;
    }
}
