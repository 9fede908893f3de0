/*
 * Drives a three-part explore screen: a calendar (economic events, holidays, expirations), market
 * sentiment and top movers. The selector properties Section, CalTab, Range and Importance are set
 * by parameterless commands. Their generated change hooks raise the matching boolean flags and
 * start loads without awaiting them. LoadAsync serves whichever calendar tab is active and queues
 * one rerun if it is already busy. Holidays and expirations are fetched only while their
 * collection is empty, sentiment is refetched on every entry to its section, and movers are
 * fetched once unless forced.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using Color = Microsoft.Maui.Graphics.Color;

namespace DorlaZo.Mobile.ViewModels;

public partial class ExploreViewModel : ObservableObject
{
    private readonly ApiService _api;

    /// <summary>
    /// Entering section 1 or 2 starts its load through OnSectionChanged. Section 0 starts no load
    /// from the hook.
    /// </summary>
    [ObservableProperty] private int _section;        // 0 calendar | 1 sentiment | 2 movers
    [ObservableProperty] private int _calTab;         // 0 econ | 1 holidays | 2 expiry
    /// <summary>
    /// The value is passed unchanged to GetEconomicAsync and must match one of the IsRange* string
    /// comparisons exactly, or no range button shows as selected.
    /// </summary>
    [ObservableProperty] private string _range = "today";
    /// <summary>
    /// This is a filter level from 0 to 3 sent to GetEconomicAsync. The high-impact stat uses each
    /// event's own Importance, not this value.
    /// </summary>
    [ObservableProperty] private int _importance;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";
    // Sentiment
    [ObservableProperty] private bool _sentimentBusy;
    [ObservableProperty] private string _sentimentSource = "";
    [ObservableProperty] private string _sentimentSubtitle = "";
    // Movers
    [ObservableProperty] private bool _moversBusy;

    public ObservableCollection<EconomicEvent> Events { get; } = new();
    public ObservableCollection<Holiday> Holidays { get; } = new();
    public ObservableCollection<Expiration> Expirations { get; } = new();
    public ObservableCollection<SentimentDisplayRow> SentimentRows { get; } = new();
    public ObservableCollection<MoverRow> Movers { get; } = new();

    public bool IsCalendarSection => Section == 0;
    public bool IsSentimentSection => Section == 1;
    public bool IsMoversSection => Section == 2;

    [RelayCommand]
    private void ShowCalendarSection() => Section = 0;

    [RelayCommand]
    private void ShowSentimentSection() => Section = 1;

    [RelayCommand]
    private void ShowMoversSection() => Section = 2;

    public bool IsEconTab => CalTab == 0;
    public bool IsHolidaysTab => CalTab == 1;
    public bool IsExpiryTab => CalTab == 2;

    [RelayCommand]
    private void ShowEconTab() => CalTab = 0;

    [RelayCommand]
    private void ShowHolidaysTab() => CalTab = 1;

    [RelayCommand]
    private void ShowExpiryTab() => CalTab = 2;

    public bool IsRangeYesterday => Range == "yesterday";
    public bool IsRangeToday => Range == "today";
    public bool IsRangeTomorrow => Range == "tomorrow";
    public bool IsRangeThisWeek => Range == "this-week";
    public bool IsRangeNextWeek => Range == "next-week";

    [RelayCommand]
    private void ShowYesterday() => Range = "yesterday";

    [RelayCommand]
    private void ShowToday() => Range = "today";

    [RelayCommand]
    private void ShowTomorrow() => Range = "tomorrow";

    [RelayCommand]
    private void ShowThisWeek() => Range = "this-week";

    [RelayCommand]
    private void ShowNextWeek() => Range = "next-week";

    public bool IsImpAny => Importance == 0;
    public bool IsImpLow => Importance == 1;
    public bool IsImpMod => Importance == 2;
    public bool IsImpHigh => Importance == 3;

    [RelayCommand]
    private void ShowImpAny() => Importance = 0;

    [RelayCommand]
    private void ShowImpLow() => Importance = 1;

    [RelayCommand]
    private void ShowImpMod() => Importance = 2;

    [RelayCommand]
    private void ShowImpHigh() => Importance = 3;

    /// <summary>
    /// Set only after a fetch succeeds, so a failed fetch leaves it false and the next visit
    /// retries.
    /// </summary>
    private bool _moversLoaded;

    // Summary stats, kept as bindable strings.
    [ObservableProperty] private string _statEventsStr = "0";
    [ObservableProperty] private string _statHighImpactStr = "0";
    [ObservableProperty] private string _statCurrenciesStr = "0";
    [ObservableProperty] private string _statNextStr = "—";

    public ExploreViewModel(ApiService api) { _api = api; }

    /// <summary>
    /// The generated setter calls this only when the value actually differs, so tapping the current
    /// section again does not reload it.
    /// </summary>
    partial void OnSectionChanged(int value)
    {
        OnPropertyChanged(nameof(IsCalendarSection));
        OnPropertyChanged(nameof(IsSentimentSection));
        OnPropertyChanged(nameof(IsMoversSection));
        if (IsSentimentSection) _ = LoadSentimentAsync();
        else if (IsMoversSection) _ = LoadMoversAsync(false);
    }

    partial void OnCalTabChanged(int value)
    {
        OnPropertyChanged(nameof(IsEconTab));
        OnPropertyChanged(nameof(IsHolidaysTab));
        OnPropertyChanged(nameof(IsExpiryTab));
        // Every tab switch calls LoadAsync. For holidays and expirations this makes no network
        // call once the list is filled.
        _ = LoadAsync();
    }
    partial void OnRangeChanged(string value)
    {
        OnPropertyChanged(nameof(IsRangeYesterday)); OnPropertyChanged(nameof(IsRangeToday));
        OnPropertyChanged(nameof(IsRangeTomorrow)); OnPropertyChanged(nameof(IsRangeThisWeek));
        OnPropertyChanged(nameof(IsRangeNextWeek));
        // Range and importance filter only economic events, so other tabs skip the reload.
        // Switching back to the economic tab loads with the current values.
        if (IsEconTab) _ = LoadAsync();
    }
    partial void OnImportanceChanged(int value)
    {
        OnPropertyChanged(nameof(IsImpAny)); OnPropertyChanged(nameof(IsImpLow));
        OnPropertyChanged(nameof(IsImpMod)); OnPropertyChanged(nameof(IsImpHigh));
        if (IsEconTab) _ = LoadAsync();
    }

    /// <summary>
    /// Positive, negative and zero values each map to a different color token.
    /// </summary>
    private static Color ChangeColor(double v) => v > 0 ? Tok.Get("Up", "#26D0A5")
                                                       : v < 0 ? Tok.Get("Down", "#FF5D6C")
                                                               : Tok.Get("Muted2", "#606E86");

    /// <summary>
    /// A plus sign is added only for non-negative values. For example, 1.234 gives "+1.23%" and
    /// -0.5 gives "-0.50%".
    /// </summary>
    private static string ChangeStr(double v) => (v >= 0 ? "+" : "") + $"{v:F2}%";

    /// <summary>
    /// Requiring not-busy keeps the empty placeholder from flashing during a load. These flags are
    /// not raised automatically when a collection or IsBusy changes.
    /// </summary>
    public bool EconEmpty => !IsBusy && IsEconTab && Events.Count == 0;
    public bool HolidaysEmpty => !IsBusy && IsHolidaysTab && Holidays.Count == 0;
    public bool ExpiryEmpty => !IsBusy && IsExpiryTab && Expirations.Count == 0;
    public bool SentimentEmpty => !SentimentBusy && SentimentRows.Count == 0;
    public bool MoversEmpty => !MoversBusy && Movers.Count == 0;

    /// <summary>
    /// Covers only the calendar flags. Sentiment and movers raise their own empty flags in their
    /// finally blocks.
    /// </summary>
    private void RaiseEmpties()
    {
        OnPropertyChanged(nameof(EconEmpty));
        OnPropertyChanged(nameof(HolidaysEmpty));
        OnPropertyChanged(nameof(ExpiryEmpty));
    }

    /// <summary>
    /// This is a single flag, so any number of requests during one load collapse into one rerun.
    /// That rerun reads CalTab, Range and Importance as they are when it starts.
    /// </summary>
    private bool _reloadPending;

    [RelayCommand]
    public async Task LoadAsync()
    {
        // A load requested while one is already running is queued and runs once the current load
        // ends, so a filter or tab change during a load still fetches.
        if (IsBusy) { _reloadPending = true; return; }
        // Status is cleared at the start so a message from the previous tab or filter does not
        // remain.
        IsBusy = true; Status = "";
        try
        {
            if (IsEconTab)
            {
                var items = await _api.GetEconomicAsync(Range, Importance);
                // Clearing happens after the await, so the old list stays visible until data
                // arrives and stays unchanged if the fetch throws.
                Events.Clear();
                foreach (var e in items) Events.Add(e);
                if (Events.Count == 0)
                    Status = Loc.T("explore.noEvents");

                StatEventsStr = Events.Count.ToString();
                // For example, events in USD, USD and EUR with importances 3, 1 and 3 give "3"
                // events, "2" high-impact and "2" currencies. The stats update only on a
                // successful economic fetch.
                StatHighImpactStr = Events.Count(e => e.Importance >= 3).ToString();
                StatCurrenciesStr = Events.Select(e => e.Currency).Distinct().Count().ToString();
                // Picks the first event, in the order the API returned them, whose Actual is empty
                // or a dash.
                var next = Events.FirstOrDefault(e => string.IsNullOrEmpty(e.Actual) || e.Actual == "—");
                StatNextStr = next != null ? next.Time + " · " + next.Currency : "—";
            }
            else if (IsHolidaysTab)
            {
                // Holidays are cached in the collection. RefreshAsync clears it to force a new
                // fetch.
                if (Holidays.Count == 0)
                {
                    var h = await _api.GetHolidaysAsync();
                    Holidays.Clear();
                    foreach (var x in h) Holidays.Add(x);
                }
                if (Holidays.Count == 0) Status = Loc.T("explore.noHolidays");
            }
            else
            {
                if (Expirations.Count == 0)
                {
                    var ex = await _api.GetExpirationsAsync();
                    Expirations.Clear();
                    foreach (var x in ex) Expirations.Add(x);
                }
                if (Expirations.Count == 0) Status = Loc.T("explore.noContracts");
            }
        }
        catch (System.Exception ex) { Status = ex.Message; }
        finally
        {
            // IsBusy must be reset before the rerun check. Otherwise the recursive call would hit
            // the busy guard, set the flag again and never fetch.
            IsBusy = false; RaiseEmpties();
            // The rerun is not awaited, so a caller awaiting LoadAsync resumes before the queued
            // load finishes.
            if (_reloadPending) { _reloadPending = false; _ = LoadAsync(); }
        }
    }

    /// <summary>
    /// There is no catch and no busy guard here. A failure propagates to the caller, and
    /// SentimentBusy is still reset.
    /// </summary>
    public async Task LoadSentimentAsync()
    {
        SentimentBusy = true;
        try
        {
            var s = await _api.GetSentimentAsync();
            SentimentSource = s.Source;
            // Falls back to localized text when the response names no source.
            SentimentSubtitle = string.IsNullOrEmpty(s.Source)
                ? Loc.T("sentiment.subtitle")
                : s.Source;

            SentimentRows.Clear();
            foreach (var x in s.Items)
            {
                // LongFraction is clamped to the range 0 to 1. For example, LongPct 62.4 gives
                // "62%" and 0.624. ShortPctStr comes from ShortPct directly and is not derived
                // from the long share.
                SentimentRows.Add(new SentimentDisplayRow()
                {
                    Symbol = x.Symbol,
                    LongPctStr = $"{x.LongPct:F0}%",
                    ShortPctStr = $"{x.ShortPct:F0}%",
                    LongFraction = System.Math.Clamp(x.LongPct / 100.0, 0, 1),
                });
            }
        }
        finally
        {
            SentimentBusy = false;
            OnPropertyChanged(nameof(SentimentEmpty));
        }
    }

    /// <summary>
    /// Passing force bypasses the loaded flag. The value 15 is passed to GetMoversAsync as is.
    /// </summary>
    public async Task LoadMoversAsync(bool force)
    {
        if (_moversLoaded && !force) return;
        MoversBusy = true;
        try
        {
            var m = await _api.GetMoversAsync(15);
            // Cleared after the await, so the previous rows remain if the fetch throws.
            Movers.Clear();
            foreach (var x in m)
            {
                Movers.Add(new MoverRow()
                {
                    Symbol = x.Symbol,
                    Description = x.Description,
                    DailyStr = ChangeStr(x.Daily),
                    DailyColor = ChangeColor(x.Daily),
                    WeeklyStr = ChangeStr(x.Weekly),
                    WeeklyColor = ChangeColor(x.Weekly),
                    MonthlyStr = ChangeStr(x.Monthly),
                    MonthlyColor = ChangeColor(x.Monthly),
                });
            }
            _moversLoaded = true;
        }
        finally { MoversBusy = false; OnPropertyChanged(nameof(MoversEmpty)); }
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Clearing the holiday or expiry list forces LoadAsync to fetch again, while economic
        // events are always refetched. If a load is already running, the clear takes effect when
        // the queued rerun starts.
        if (IsCalendarSection)
        {
            if (IsHolidaysTab) Holidays.Clear();
            else if (IsExpiryTab) Expirations.Clear();
            await LoadAsync();
        }
        else if (IsSentimentSection)
        {
            await LoadSentimentAsync();
        }
        else
        {
            // The force flag is needed because movers would otherwise return early once loaded.
            await LoadMoversAsync(force: true);
        }
    }
}
