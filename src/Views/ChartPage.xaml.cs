using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.ViewModels;

namespace DorlaZo.Mobile.Views;

[QueryProperty(nameof(SymbolParam), "symbol")]
public partial class ChartPage : ContentPage
{
    private readonly ChartViewModel _vm;

    public ChartPage(ChartViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        BindingContext = vm;

        // ReloadAsync touches page controls, so the reload callback queues it on the main thread
        // whatever thread the view model calls from.
        _vm.SetReloadAction(() => MainThread.BeginInvokeOnMainThread(ReloadAsync));
        _vm.SetTickAction(PushTickToWebView);
         _vm.SetJsEvaluator(async js => await ChartWebView.EvaluateJavaScriptAsync(js));

        ChartWebView.Navigating += OnChartNavigating;
        TemplatesList.ItemTemplate = new DataTemplate(() => new ChartTemplateRow().LoadDataTemplate());
    }

     private string? _symbolParam;
    public string? SymbolParam
    {
        get => _symbolParam;
        set
        {
            _symbolParam = value;
            // A null or empty query value keeps the view model's current symbol.
            if (!string.IsNullOrEmpty(value))
            {
                _vm.Symbol = value;
                ApplySymbolParam(value);
            }
        }
    }

    /// <summary>
    /// Resolves the view model from the app's service container and starts from the dashboard's
    /// selected symbol when there is one; a later symbol query value still replaces it.
    /// </summary>
    public ChartPage() : this(Application.Current?.Handler?.MauiContext?.Services.GetRequiredService<ChartViewModel>()!)
    {
        var dash = Application.Current?.Handler?.MauiContext?.Services.GetService<DashboardViewModel>();
        if (!string.IsNullOrEmpty(dash?.SelectedSymbol))
        {
            _vm.Symbol = dash.SelectedSymbol;
        }
    }

    private void OnSellClicked(object sender, EventArgs e) => OpenTicket("sell");
    private void OnBuyClicked(object sender, EventArgs e) => OpenTicket("buy");

    private async void OnShareChartTapped(object sender, EventArgs e)
    {
        var symbol = _vm.Symbol;
        var tf = _vm.Timeframe;
        if (string.IsNullOrWhiteSpace(symbol)) return;
        await Shell.Current.GoToAsync($"socialcompose?symbol={Uri.EscapeDataString(symbol)}&tf={Uri.EscapeDataString(tf)}");
    }

    private async void OpenTicket(string side)
    {
        var symbol = _vm.Symbol;
        if (string.IsNullOrWhiteSpace(symbol)) return;
        // The symbol is stored under selected_symbol before navigating, so it stays stored even if
        // opening the ticket fails.
        Preferences.Default.Set("selected_symbol", symbol);
        try
        {
            await Shell.Current.GoToAsync($"orderentry?symbol={Uri.EscapeDataString(symbol)}&side={side}");
        }
        catch (System.Exception ex)
        {
            await DisplayAlert("Order", $"Could not open the ticket: {ex.Message}", "OK");
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        DeviceDisplay.Current.MainDisplayInfoChanged += OnDisplayInfoChanged;
        _vm.Attach();
        // Yielding lets the appearing pass finish before the reload starts.
        await Task.Yield();
        ReloadAsync();
    }

    protected override void OnDisappearing()
    {
        DeviceDisplay.Current.MainDisplayInfoChanged -= OnDisplayInfoChanged;
        _vm.Detach();
        base.OnDisappearing();
    }

    private void OnDisplayInfoChanged(object? sender, DisplayInfoChangedEventArgs e)
        => MainThread.BeginInvokeOnMainThread(() =>
           _vm.IsFullscreen = e.DisplayInfo.Orientation == DisplayOrientation.Landscape);

    private async void ReloadAsync()
    {
        ChartBusy.IsVisible = true;
        try
        {
            var path = await _vm.PrepareChartAsync();
            // Environment.TickCount makes each load's URL distinct, e.g. ?v=5321047, so the
            // WebView treats every reload as a new page; the busy overlay stays up until
            // OnChartNavigated.
            ChartWebView.Source = new UrlWebViewSource
            {
                Url = $"file://{path}?v={Environment.TickCount}",
            };
        }
        catch (System.Exception ex)
        {
            // The overlay is hidden here because the error page does not depend on the navigated
            // handler.
            ChartBusy.IsVisible = false;
            ChartWebView.Source = new HtmlWebViewSource
            {
                Html = $"<body style='background:#070C17;color:#FF5D6C;font:13px sans-serif;padding:16px'>Chart failed to load: {System.Net.WebUtility.HtmlEncode(ex.Message)}</body>"
            };
        }
    }

    private void OnChartNavigated(object? sender, WebNavigatedEventArgs e)
    {
        ChartBusy.IsVisible = false;
    }

    private async void PushTickToWebView(double bid, double ask, DateTime time, int digits)
    {
        if (ChartWebView == null)
        {
            return;
        }

        var unix = DorlaZo.Mobile.Services.TimeUtil.ToUnixSeconds(time);
        var barSeconds = TimeframeSeconds(_vm.Timeframe);
        // Only the bid is sent, formatted with the invariant culture so 1.2345 never becomes
        // 1,2345; the window.pushTick check skips ticks that arrive before the page defines the
        // function.
        var js = $"if (window.pushTick) pushTick({bid.ToString(System.Globalization.CultureInfo.InvariantCulture)},{unix},{barSeconds},{digits});";
        // A failed call drops only this tick.
        try { await ChartWebView.EvaluateJavaScriptAsync(js); }
        catch { }
    }

    private async void OnChartNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (e.Url == null || !e.Url.StartsWith("app://drawsave", StringComparison.Ordinal)) return;
        e.Cancel = true; // never actually navigate — we just wanted the URL scheme.
        try
        {
            // When the page has nothing pending, the script yields '[]', which is still passed to
            // the save.
            var raw = UnwrapJsString(await ChartWebView.EvaluateJavaScriptAsync("window.__pendingDraw || '[]'"));
            if (!string.IsNullOrWhiteSpace(raw))
            {
                await _vm.SaveDrawingsAsync(raw);
            }
        }
        catch (System.Exception)
        {
        }
    }

    // WebView.EvaluateJavaScriptAsync returns the JS result JSON-encoded; strings
    // come back wrapped in quotes (and maybe escaped). This unwraps exactly that.
    // MAUI trims the wrapping quotes but leaves the escapes, so they are put back first.
    private static string? UnwrapJsString(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return raw;
        // An unquoted a\"b is wrapped to "a\"b" and decodes to a"b; input that is not valid JSON
        // is returned as it came.
        try { return System.Text.Json.JsonSerializer.Deserialize<string>(raw.StartsWith('"') ? raw : "\"" + raw + "\""); }
        catch { return raw; }
    }

    /// <summary>
    /// An unknown timeframe counts as one hour, and MN1 is taken as 30 days of 86400 seconds.
    /// </summary>
    private static int TimeframeSeconds(string tf) => tf switch
    {
        "M1" => 60, "M5" => 300, "M15" => 900, "M30" => 1800,
        "H1" => 3600, "H4" => 14400, "D1" => 86400, "W1" => 604800, "MN1" => 2592000,
        _ => 3600,
    };
}
