using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// The chart tab: one symbol in one timeframe, drawn by the bundled web chart. Bars, saved
/// drawings and the indicator set go to the page through boot.js; live quotes are handed to the
/// page (pushTick) as they arrive; drawings come back through the page and are saved per
/// symbol and timeframe. Templates (timeframe + indicators) are kept as a per-user setting.
/// </summary>
public partial class ChartViewModel : ObservableObject
{
    private const string TemplatesKey = "chart.templates";

    private readonly ApiService _api;
    private readonly SignalRService _signalR;
    private readonly DashboardViewModel _dashboard;

    private Action? _reload;
    private Action<double, double, DateTime, int>? _tick;
    private Func<string, Task>? _js;
    private bool _attached, _templatesLoaded;

    public ChartViewModel(ApiService api, SignalRService signalR, DashboardViewModel dashboard)
    {
        _api = api;
        _signalR = signalR;
        _dashboard = dashboard;
        _symbol = dashboard.SelectedSymbol;
    }

    [ObservableProperty] private string _symbol = "";
    [ObservableProperty] private string _timeframe = "H1";
    [ObservableProperty] private bool _isFullscreen;
    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] private string _newTemplateName = "";

    public IList<string> Timeframes { get; } = new[] { "M1", "M5", "M15", "M30", "H1", "H4", "D1", "W1", "MN1" };
    /// <summary>Indicator ids the web chart knows (indicators.js).</summary>
    public ObservableCollection<string> Indicators { get; } = new();
    public ObservableCollection<ChartTemplateItem> Templates { get; } = new();
    public bool HasNoTemplates => Templates.Count == 0;

    public void SetReloadAction(Action reload) => _reload = reload;
    public void SetTickAction(Action<double, double, DateTime, int> tick) => _tick = tick;
    public void SetJsEvaluator(Func<string, Task> js) => _js = js;

    public void Attach()
    {
        if (!_attached)
        {
            _attached = true;
            _signalR.QuoteReceived += OnQuote;
        }
        if (!string.IsNullOrEmpty(Symbol)) _ = _signalR.SubscribeAsync(Symbol);
        if (!_templatesLoaded) _ = LoadTemplatesAsync();
    }

    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _signalR.QuoteReceived -= OnQuote;
    }

    private void OnQuote(Quote q)
    {
        if (q.Symbol != Symbol || _tick == null) return;
        MainThread.BeginInvokeOnMainThread(() => _tick?.Invoke(q.Bid, q.Ask, q.Time, q.Digits));
    }

    /// <summary>
    /// Mirrors the web assets, writes boot.js (symbol, timeframe, digits, bars, saved drawings,
    /// indicators) and returns the chart page's path.
    /// </summary>
    public async Task<string> PrepareChartAsync()
    {
        var path = await ChartAssets.EnsureAsync();
        var bars = await _api.GetBarsRawAsync(Symbol, Timeframe);
        var saved = await _api.GetDrawingsAsync(Symbol, Timeframe);
        using var barsDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(bars) ? "[]" : bars);
        using var drawDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(saved?.DrawingsJson) ? "[]" : saved!.DrawingsJson!);
        var digits = _dashboard.AllQuotes.FirstOrDefault(q => q.Symbol == Symbol)?.Digits ?? 5;
        await ChartAssets.WriteBootAsync(JsonSerializer.Serialize(new
        {
            symbol = Symbol,
            tf = Timeframe,
            digits,
            bars = barsDoc.RootElement,
            drawings = drawDoc.RootElement,
            indicators = Indicators.ToArray(),
        }));
        IsLoaded = true;
        return path;
    }

    /// <summary>Reloads the chart, and with it the bars, for the current symbol and timeframe.</summary>
    public Task LoadBarsAsync()
    {
        _reload?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>The drawings JSON the page handed back (app://drawsave).</summary>
    public Task SaveDrawingsAsync(string json) => _api.SaveDrawingsAsync(Symbol, Timeframe, json);

    partial void OnSymbolChanged(string value)
    {
        if (_attached && !string.IsNullOrEmpty(value)) _ = _signalR.SubscribeAsync(value);
    }

    partial void OnTimeframeChanged(string value)
    {
        if (IsLoaded) _ = LoadBarsAsync();
    }

    /// <summary>Turns an indicator (e.g. "sma20") on or off on the live chart.</summary>
    [RelayCommand]
    private async Task ToggleIndicator(string id)
    {
        if (!Indicators.Remove(id)) Indicators.Add(id);
        await PushIndicatorsAsync();
    }

    private async Task PushIndicatorsAsync()
    {
        if (_js != null && IsLoaded)
            await _js("window.Indicators && Indicators.set(" + JsonSerializer.Serialize(Indicators) + ")");
    }

    private async Task LoadTemplatesAsync()
    {
        var json = await _api.GetUserSettingAsync(TemplatesKey);
        if (json == null) return;
        _templatesLoaded = true;
        var list = string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<List<ChartTemplateItem>>(json);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Templates.Clear();
            foreach (var t in list ?? new()) Templates.Add(t);
            OnPropertyChanged(nameof(HasNoTemplates));
        });
    }

    private Task StoreTemplatesAsync()
    {
        OnPropertyChanged(nameof(HasNoTemplates));
        return _api.PutUserSettingAsync(TemplatesKey, JsonSerializer.Serialize(Templates));
    }

    [RelayCommand]
    private async Task SaveTemplate()
    {
        var name = NewTemplateName.Trim();
        if (name.Length == 0) return;
        Templates.Add(new ChartTemplateItem { Name = name, Timeframe = Timeframe, Indicators = Indicators.ToList() });
        NewTemplateName = "";
        await StoreTemplatesAsync();
    }

    [RelayCommand]
    private async Task ApplyTemplate(ChartTemplateItem? template)
    {
        if (template == null) return;
        Indicators.Clear();
        foreach (var id in template.Indicators) Indicators.Add(id);
        if (Timeframe != template.Timeframe) Timeframe = template.Timeframe; // reloads the chart
        else await PushIndicatorsAsync();
    }

    /// <summary>The first tap asks for confirmation (the button's text changes); the second deletes.</summary>
    [RelayCommand]
    private async Task DeleteTemplate(ChartTemplateItem? template)
    {
        if (template == null) return;
        if (!template.ConfirmingDelete) { template.AskDelete(); return; }
        Templates.Remove(template);
        await StoreTemplatesAsync();
    }
}
