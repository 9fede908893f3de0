/*
 * Shows a quotes list that starts from six built-in instruments with fixed prices. It then tries
 * to replace their bid and ask with backend prices fetched one symbol at a time. ApplyFilter
 * rebuilds the bound collection from _all on every call, by group, search text and sort order.
 * Tapping an instrument offers chart navigation or a price alert posted to the backend. A long
 * press closes any open swipe views.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Timers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using DorlaZo.Mobile.Utils;

namespace DorlaZo.Mobile.Views;

public partial class QuotesTab : ContentPage
{
    /// <summary>
    /// The one collection bound to QuotesList; ApplyFilter refills it in place, so the binding made
    /// in the constructor stays valid.
    /// </summary>
    private readonly ObservableCollection<InstrumentItem> _filtered = new();
    /// <summary>
    /// Full instrument set; every filter and sort starts from this list, and Load replaces it.
    /// </summary>
    private List<InstrumentItem> _all = new();

    public QuotesTab()
    {
        InitializeComponent();
        QuotesList.ItemsSource = _filtered;
        // Load is async void and not awaited, so the constructor returns before any backend prices
        // arrive.
        Load();
    }

    /// <summary>
    /// The list stays empty until the per-symbol requests finish or one of them throws.
    /// </summary>
    private async void Load()
    {
        _all = new List<InstrumentItem>
        {
            new("EURUSD","EUR/USD","Forex",1.0850m,1.0851m,+0.12),
            new("GBPUSD","GBP/USD","Forex",1.2720m,1.2721m,+0.08),
            new("USDJPY","USD/JPY","Forex",155.32m,155.33m,-0.05),
            new("XAUUSD","Gold","Metal",2326.50m,2326.90m,+0.4),
            new("BTCUSD","Bitcoin","Crypto",68500m,68520m,+0.8),
            new("US30","Dow 30","Index",38500m,38510m,-0.3),
        };

        // Attempt live prices for the core symbols if backend provides them
        try
        {
            var symbols = new[]{"EURUSD","GBPUSD","USDJPY","XAUUSD","BTCUSD","US30"};
            foreach (var s in symbols)
            {
                // One request per symbol in sequence; one exception leaves the loop, skips the
                // remaining symbols and keeps earlier updates.
                var json = await ApiClient.Http.GetFromJsonAsync<Dictionary<string, object>>($"/api/aggregation/symbols/{s}");
                if (json == null) continue;
                // "best" counts only when it is a JSON object; its values come back as
                // JsonElement, whose ToString gives the raw number text for Parse.
                var best = json.TryGetValue("best", out var b) && b is JsonElement be && be.ValueKind == JsonValueKind.Object ? be.Deserialize<Dictionary<string, object>>() : null;
                if (best == null) continue;
                // A missing key gives 0, which the checks below treat as "no price".
                var bid = best.TryGetValue("bid", out var bv) ? decimal.Parse(bv?.ToString() ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture) : 0m;
                var ask = best.TryGetValue("ask", out var av) ? decimal.Parse(av?.ToString() ?? "0", NumberStyles.Float, CultureInfo.InvariantCulture) : 0m;
                var item = _all.FirstOrDefault(x => x.Symbol == s);
                if (item != null)
                {
                    // A zero or negative price keeps the seeded value, so one missing side does
                    // not erase the other.
                    item.Bid = bid > 0 ? bid : item.Bid;
                    item.Ask = ask > 0 ? ask : item.Ask;
                }
            }
        }
        catch { }

        ApplyFilter();
    }

    private async void OnSortClicked(object? sender, EventArgs e)
    {
        var action = await DisplayActionSheet(I18nService.Instance.T(LocaleKeys.QuotesSortBy), I18nService.Instance.T(LocaleKeys.Cancel), null, I18nService.Instance.T(LocaleKeys.Symbol), I18nService.Instance.T(LocaleKeys.Price));
        if (action == I18nService.Instance.T(LocaleKeys.Symbol)) ApplyFilter(sort:"symbol");
        else if (action == I18nService.Instance.T(LocaleKeys.Price)) ApplyFilter(sort:"price");
    }

    private async void OnFilterClicked(object? sender, EventArgs e)
    {
        var group = await DisplayActionSheet(I18nService.Instance.T(LocaleKeys.QuotesGroupBy), I18nService.Instance.T(LocaleKeys.Cancel), null, I18nService.Instance.T(LocaleKeys.QuotesAll), I18nService.Instance.T(LocaleKeys.QuotesFav));
        // A null result means the sheet was dismissed without a choice.
        if (group == null || group == I18nService.Instance.T(LocaleKeys.Cancel)) return;
        ApplyFilter(group: group == I18nService.Instance.T(LocaleKeys.QuotesAll) ? "ALL" : "FAV");
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        // ApplyFilter runs with its default arguments, so each keystroke resets the group to ALL
        // and the sort to symbol.
        ApplyFilter();
    }

    private void ApplyFilter(string group = "ALL", string sort = "symbol")
    {
        IEnumerable<InstrumentItem> q = group == "FAV" ? _all.Where(x=>x.Favorite) : _all;
        if (!string.IsNullOrWhiteSpace(SearchEntry?.Text))
        {
            var s = SearchEntry.Text!.Trim();
            q = q.Where(x => x.Symbol.Contains(s, StringComparison.OrdinalIgnoreCase) || x.Name.Contains(s, StringComparison.OrdinalIgnoreCase));
        }
        // Sorting by price uses only Bid, highest first; any other sort value orders by symbol.
        q = sort == "price" ? q.OrderByDescending(x => x.Bid) : q.OrderBy(x => x.Symbol);

        var list = new ObservableCollection<InstrumentItem>(q);
        _filtered.Clear();
        foreach (var i in list) _filtered.Add(i);
        // The hint appears whenever the search or the favourites filter matches nothing.
        EmptyHint.IsVisible = _filtered.Count == 0;
    }

    private async void OnItemTapped(object? sender, TappedEventArgs e)
    {
        if (e.Parameter is not InstrumentItem item) return;
        // The Cancel text is offered as an ordinary button; it matches neither branch below, so
        // choosing it does nothing.
        var option = await DisplayActionSheet($"{item.Symbol}", I18nService.Instance.T(LocaleKeys.LabelPrice), null, I18nService.Instance.T(LocaleKeys.Chart), I18nService.Instance.T(LocaleKeys.Alert), I18nService.Instance.T(LocaleKeys.Cancel));
        if (option == I18nService.Instance.T(LocaleKeys.Chart))
        {
            // If navigation throws, an alert naming the symbol is shown instead of the chart.
            try { await Shell.Current.GoToAsync($"ChartPage?symbol={item.Symbol}"); } catch { await DisplayAlert(I18nService.Instance.T(LocaleKeys.TitleChart), I18nService.Instance.T(LocaleKeys.MenuChart) + ": "+item.Symbol, I18nService.Instance.T(LocaleKeys.Close)); }
        }
        else if (option == I18nService.Instance.T(LocaleKeys.Alert))
        {
            var cond = await DisplayActionSheet(I18nService.Instance.T(LocaleKeys.PriceAlert), I18nService.Instance.T(LocaleKeys.Cancel), null, I18nService.Instance.T(LocaleKeys.PriceAlertAbove), I18nService.Instance.T(LocaleKeys.PriceAlertBelow));
            if (string.IsNullOrEmpty(cond) || cond == I18nService.Instance.T(LocaleKeys.Cancel)) return;
            // The trigger is 0.15% from the mid-price: with bid 1.0850 and ask 1.0851, the mid is
            // 1.08505, "above" gives 1.086677575 and "below" gives 1.083422425.
            var baseMid = (item.Bid + item.Ask) / 2m;
            var triggerPrice = cond == I18nService.Instance.T(LocaleKeys.PriceAlertAbove) ? baseMid * 1.0015m : baseMid * 0.9985m;
            var line = cond == I18nService.Instance.T(LocaleKeys.PriceAlertAbove) ? "cross_above" : "cross_below";
            // A non-success status and an exception both show the same network-failure message.
            try { var r = await ApiClient.Http.PostAsJsonAsync("/api/alerts", new { symbol = item.Symbol, type = "price", condition = new { line , price = triggerPrice } }); if(!r.IsSuccessStatusCode) await DisplayAlert(I18nService.Instance.T(LocaleKeys.Info), I18nService.Instance.T(LocaleKeys.AlertCreateFailedNetwork), I18nService.Instance.T(LocaleKeys.OK)); }
            catch { await DisplayAlert(I18nService.Instance.T(LocaleKeys.Info), I18nService.Instance.T(LocaleKeys.AlertCreateFailedNetwork), I18nService.Instance.T(LocaleKeys.OK)); }
        }
    }

    private void OnLongPressClosePreviews(object? sender, EventArgs e)
    {
        CloseAllSwipes();
    }

    private void CloseAllSwipes()
    {
        // Only ViewCell children whose content is a SwipeView are closed; other children are
        // skipped.
        foreach (var child in QuotesList.Children)
        {
            if (child is ViewCell vc && vc.View is SwipeView sv)
            {
                // An exception from Close is ignored so that the remaining swipe views still get
                // closed.
                try { sv.Close(); } catch { }
            }
        }
    }
}
