using DorlaZo.Mobile.ViewModels;
using DorlaZo.Mobile.Converters;
using Microsoft.Extensions.DependencyInjection;

namespace DorlaZo.Mobile.Views;

public partial class QuotesTab : ContentPage
{
    private readonly DashboardViewModel _vm;
    public QuotesTab(DashboardViewModel vm)
    {
        InitializeComponent(); BindingContext = vm; _vm = vm; _vm.PropertyChanged += OnVmChanged; SheetSparkHost.SizeChanged += (_,_) => RedrawSheetSpark();
        // The sheet, the spec overlay and the status line are built in code; the sparkline host
        // moves from the page into the sheet.
        RootGrid.Remove(SheetSparkHost);
        TopBar.Add(BuildStatusLabel());
        RootGrid.Add(BuildSymbolSheet(), 0, 0); Grid.SetRowSpan((View)RootGrid[^1], 2);
        RootGrid.Add(BuildSpecOverlay(), 0, 0); Grid.SetRowSpan((View)RootGrid[^1], 2);
        InitThemeAndChips();
        RegisterGlobalRef();
    }
    public QuotesTab() : this(Application.Current!.Handler.MauiContext!.Services.GetRequiredService<DashboardViewModel>()) { }

    void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An empty property name means every property may have changed, so the line is redrawn.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(DashboardViewModel.SheetSparkline)) RedrawSheetSpark();
        if (e.PropertyName == nameof(DashboardViewModel.IsSearchOpen) && _vm.IsSearchOpen)
            Dispatcher.Dispatch(() => SearchEntry.Focus()); // O.04: open search = jump straight to typing
        // O.01: keep the selected filter chip in view when the rail mode changes
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(DashboardViewModel.RailMode))
        {
            ApplyTabTheme();
            ScrollStripToActiveChip(animate: true);
        }
    }

    void ScrollStripToActiveChip(bool animate)
    {
        int idx = System.Array.IndexOf(RailChipOrder, _vm.RailMode);
        if (idx <= 0) // "Watchlist" or unknown -> first chip
        {
            Dispatcher.Dispatch(async () => { try { await RailChipScroll.ScrollToAsync(0, 0, animate); } catch { } });
            return;
        }
        // This assumes the row's children follow the RailChipOrder order. If the chips aren't
        // built yet, or the index is past the end, no scroll happens.
        if (RailChipRow.Children.Count <= idx || RailChipRow.Children[idx] is not Element chip) return;
        Dispatcher.Dispatch(async () => { try { await RailChipScroll.ScrollToAsync(chip, ScrollToPosition.Center, animate); } catch { } });
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        StartQuoteStream();
        // Chips aren't laid out until the page appears; without this the strip starts
        // scrolled away and the active chip renders off-screen. Deferred so the scroller has a bounded size first.
        Dispatcher.DispatchDelayed(System.TimeSpan.FromMilliseconds(200), () => ScrollStripToActiveChip(animate: false));
    }

    void RedrawSheetSpark()
    {
        var sp = _vm.SheetSparkline;
        // A set HeightRequest is used first, so a height can be known before layout runs.
        double w = SheetSparkHost.Width, h = SheetSparkHost.HeightRequest>0?SheetSparkHost.HeightRequest:SheetSparkHost.Height;
        // Fewer than two points would divide by zero in the x step, so the line is cleared and the
        // dot hidden instead.
        if (sp == null || sp.Length < 2 || w <= 0 || h <= 0)
        { SheetSpark.Points = new PointCollection(); SheetLastDot.IsVisible = false; return; }
        SheetSpark.Stroke = new SolidColorBrush(Tok.Get("Accent","#20F0FF"));
        double min = System.Linq.Enumerable.Min(sp), max = System.Linq.Enumerable.Max(sp), range = max - min;
        var pts = new PointCollection();
        for (int i = 0; i < sp.Length; i++)
        { double x = w * i / (sp.Length - 1); double u = range > 0 ? (sp[i] - min) / range : 0.5; double y = 6 + (1 - u) * (h - 12); pts.Add(new Point(x, y)); }
        SheetSpark.Points = pts;
        var last = pts[^1];
        // Centres the 7×7 dot on the last point.
        AbsoluteLayout.SetLayoutBounds(SheetLastDot, new Rect(last.X - 3.5, last.Y - 3.5, 7, 7));
        SheetLastDot.IsVisible = true;
    }

    /// <summary>Page background and the chips' selected look for the current theme.</summary>
    void ApplyTabTheme()
    {
        SetDynamicResource(BackgroundColorProperty, "Bg");
        foreach (var chip in RailChipRow.Children.OfType<Border>())
            ApplyRailChipSelection(chip, chip.ClassId == _vm.RailMode);
    }

    /// <summary>One chip per RailChipOrder key, in that order; a tap selects (or clears) the chip.</summary>
    void BuildRailChips()
    {
        RailChipRow.Clear();
        foreach (var key in RailChipOrder)
        {
            var chip = new Border
            {
                ClassId = key,
                Padding = new Thickness(12, 6),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                Content = new Label { Text = DashboardViewModel.RailLabel(key), FontSize = 11 },
            };
            chip.GestureRecognizers.Add(new TapGestureRecognizer { Command = _vm.SelectRailCommand, CommandParameter = key });
            ApplyRailChipSelection(chip, key == _vm.RailMode);
            RailChipRow.Add(chip);
        }
    }
}
