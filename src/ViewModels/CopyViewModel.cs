/*
 * Backs the copy-trading screen: RefreshAsync loads the master board, my subscriptions, my copy
 * attempts and fee statements from ApiService, and everything after that is shaped in memory. The
 * full board is kept in _allMasters and the full history in _allHistory. ApplyMasterFilter and
 * ApplyHistFilter rebuild the bound Masters and History collections from those arrays whenever a
 * search, chip, sort or sheet setting changes. Both filter sheets stage edits in Sheet* properties
 * that only their Apply commands copy into private filter fields, so closing a sheet discards its
 * edits. The section, period and empty-state flags have no backing field and are raised by hand
 * from the change hooks and RaiseEmpties.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>Copy center. Four sections on one page, switched by Section:
/// Masters (the public board), My ratings (my subscriptions), History (my copy attempts)
/// and Profile. Filters are screen-local.
/// Each section's list has its own empty state.</summary>
public partial class CopyViewModel(ApiService api) : ObservableObject
{
    private readonly ApiService _api = api;

    /// <summary>0 = Masters · 1 = My ratings · 2 = History · 3 = Profile.</summary>
    [ObservableProperty] private int section;
    /// <summary>
    /// While true, every empty-state flag reads false, so a list being loaded never shows its empty
    /// message; the finally in RefreshAsync clears it.
    /// </summary>
    [ObservableProperty] private bool isLoading;
    /// <summary>
    /// Set when the board call returns null; every empty-state flag is suppressed while it holds.
    /// </summary>
    [ObservableProperty] private bool unavailable;
    /// <summary>
    /// Set when RefreshAsync throws; only the two board empty states test it.
    /// </summary>
    [ObservableProperty] private bool unreachable;
    /// <summary>True if the fee statements could not be loaded — the statement section then shows a notice.</summary>
    [ObservableProperty] private bool feeStatementsMissing;

    /// <summary>Performance window (w1/m1/m3/m6/y1) shown on the master cards. Default m1.</summary>
    [ObservableProperty] private string boardPeriod = "m1";
    /// <summary>
    /// Bound view of the board after filters and sort, rebuilt wholesale by ApplyMasterFilter from
    /// _allMasters.
    /// </summary>
    public ObservableCollection<CopyMasterRow> Masters { get; } = [];
    public ObservableCollection<CopySubRow> Subs { get; } = [];
    public ObservableCollection<CopyHistRow> History { get; } = [];
    public ObservableCollection<CopyFeeStRow> FeeStatements { get; } = [];

    /// <summary>
    /// Unfiltered board from the last successful load. Filters re-read this array and never reload.
    /// Its length separates "nothing loaded" from "everything filtered out".
    /// </summary>
    private CopyMasterRow[] _allMasters = [];
    /// <summary>
    /// Maps login to display name, filled from the board and overridden by subscription names;
    /// NameOf falls back to "#login".
    /// </summary>
    private Dictionary<long, string> _masterNames = [];

    // Leaderboard controls: search + sort over the loaded board, entirely on screen.
    [ObservableProperty] private string search = "";
    /// <summary>
    /// Rebuilt on every load, so that the labels follow the current language.
    /// </summary>
    [ObservableProperty] private List<string> sortNames = BuildSortNames();
    [ObservableProperty] private int sortIndex;
    /// <summary>Sort direction (1 = ascending, -1 = descending). Picking a field resets it
    /// to descending (ascending for the name sort); ReverseSort flips it.</summary>
    private int sortDir = -1;
    [ObservableProperty] private bool isGridView = true;

    private static List<string> BuildSortNames() =>
    [
        Loc.T("copy.board.sortRating"), Loc.T("copy.masters.return"),
        Loc.T("copy.masters.followers"), Loc.T("copy.masters.maxDd"),
        Loc.T("copy.board.experience"), Loc.T("copy.board.byName"),
    ];
    /// <summary>
    /// Matched to SortNames by index, so SortIndex 3 selects "drawdown"; both lists must keep the
    /// same order.
    /// </summary>
    private static readonly string[] SortKeys = ["rating", "return", "copiers", "drawdown", "experience", "name"];

    /// <summary>
    /// sortDir is a plain field, so every change to it must raise this glyph by hand.
    /// </summary>
    public string SortDirGlyph => sortDir >= 0 ? "↑" : "↓";

    [RelayCommand]
    private void ReverseSort()
    {
        // Keeps the field and flips only the order; for example, -1 becomes 1, and the rating sort
        // then lists the lowest score first.
        sortDir = -sortDir;
        OnPropertyChanged(nameof(SortDirGlyph));
        ApplyMasterFilter();
    }

    // Category quick-filter.
    private string? _category;
    public bool IsCatAll => _category == null;
    public bool IsCatConservative => _category == "conservative";
    public bool IsCatGold => _category == "gold";
    public bool IsCatScalpers => _category == "scalpers";
    public bool IsCatNew => _category == "new";

    /// <summary>Tapping the active chip clears the category (tap-again-to-clear).</summary>
    [RelayCommand]
    private void ToggleCategory(string cat)
    {
        // With "gold" active, tapping "gold" again or passing "" sets null (all); tapping "new"
        // switches to "new".
        _category = _category == cat || cat.Length == 0 ? null : cat;
        OnPropertyChanged(nameof(IsCatAll));
        OnPropertyChanged(nameof(IsCatConservative));
        OnPropertyChanged(nameof(IsCatGold));
        OnPropertyChanged(nameof(IsCatScalpers));
        OnPropertyChanged(nameof(IsCatNew));
        ApplyMasterFilter();
    }
    /// <summary>
    /// Derived from IsGridView and raised from its change hook.
    /// </summary>
    public bool IsListView => !IsGridView;

    [RelayCommand]
    private void ShowGridView() => IsGridView = true;
    [RelayCommand]
    private void ShowListView() => IsGridView = false;

    partial void OnIsGridViewChanged(bool value)
    {
        OnPropertyChanged(nameof(IsListView));
        // The two board layouts depend on both the view mode and the section, so they are raised
        // here and in OnSectionChanged.
        OnPropertyChanged(nameof(ShowMastersGrid));
        OnPropertyChanged(nameof(ShowMastersList));
    }

    // Leaderboard filter sheet state, screen-local like the search box.
    private readonly HashSet<int> _fRisk = new();
    private int _fMinExp;
    private int _fMinCopiers;
    private double _fMinReturn;
    private bool _fOpen;
    /// <summary>
    /// On by default, so verified masters sort ahead of the rest unless the user turns it off.
    /// </summary>
    private bool _fVerifiedFirst = true;
    private bool _fHideNew;

    /// <summary>
    /// Because verified-first defaults to on, turning it off counts as an active filter. The
    /// category chips and the search are not counted.
    /// </summary>
    public bool BoardFilterActive => _fRisk.Count > 0 || _fMinExp > 0 || _fMinCopiers > 0
        || _fMinReturn != 0 || _fOpen || !_fVerifiedFirst || _fHideNew;
    /// <summary>
    /// Counts masters under 7 days of history across the whole loaded board, not the filtered view.
    /// </summary>
    public string HideNewLabel => Loc.T("copy.trust.hideNew",
        ("n", _allMasters.Count(r => r.HistoryDaysRaw < 7).ToString()));

    [ObservableProperty] private bool boardSheetOpen;
    /// <summary>
    /// Staged sheet values; they reach the filter only through BoardSheetApply.
    /// </summary>
    [ObservableProperty] private bool sheetRisk1, sheetRisk2, sheetRisk3, sheetRisk4, sheetRisk5;
    [ObservableProperty] private string sheetMinExp = "", sheetMinCopiers = "", sheetMinReturn = "";
    [ObservableProperty] private bool sheetOpenOnly, sheetVerifiedFirst = true, sheetHideNew;

    [RelayCommand]
    private void OpenBoardSheet()
    {
        SheetRisk1 = _fRisk.Contains(1); SheetRisk2 = _fRisk.Contains(2); SheetRisk3 = _fRisk.Contains(3);
        SheetRisk4 = _fRisk.Contains(4); SheetRisk5 = _fRisk.Contains(5);
        // A zero minimum shows as an empty box, not "0".
        SheetMinExp = _fMinExp > 0 ? _fMinExp.ToString() : "";
        SheetMinCopiers = _fMinCopiers > 0 ? _fMinCopiers.ToString() : "";
        // "G" formats in the current culture; Num turns a comma back into a dot, so a "2,5"
        // written here reads back as 2.5.
        SheetMinReturn = _fMinReturn != 0 ? _fMinReturn.ToString("G") : "";
        SheetOpenOnly = _fOpen; SheetVerifiedFirst = _fVerifiedFirst; SheetHideNew = _fHideNew;
        OnPropertyChanged(nameof(HideNewLabel));
        BoardSheetOpen = true;
    }

    [RelayCommand] private void CloseBoardSheet() => BoardSheetOpen = false;

    private static double Num(string? text)
        => double.TryParse((text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    [RelayCommand]
    private void BoardSheetApply()
    {
        _fRisk.Clear();
        if (SheetRisk1) _fRisk.Add(1); if (SheetRisk2) _fRisk.Add(2); if (SheetRisk3) _fRisk.Add(3);
        if (SheetRisk4) _fRisk.Add(4); if (SheetRisk5) _fRisk.Add(5);
        // The cast truncates, so "12.9" becomes 12. Zero or negative results leave these two
        // filters off, because they apply only above 0.
        _fMinExp = (int)Num(SheetMinExp);
        _fMinCopiers = (int)Num(SheetMinCopiers);
        // Any nonzero value applies, negatives included, so "-5" keeps masters whose return is at
        // least -5.
        _fMinReturn = Num(SheetMinReturn);
        // Copies the staged toggles, so the applied flags change only on Apply.
        _fOpen = SheetOpenOnly; _fVerifiedFirst = SheetVerifiedFirst; _fHideNew = SheetHideNew;
        OnPropertyChanged(nameof(BoardFilterActive));
        ApplyMasterFilter();
        BoardSheetOpen = false;
    }

    [RelayCommand]
    private void BoardSheetReset()
    {
        _fRisk.Clear();
        // Restores the same defaults as the field initialisers, including verified-first on.
        _fMinExp = 0; _fMinCopiers = 0; _fMinReturn = 0;
        _fOpen = false; _fVerifiedFirst = true; _fHideNew = false;
        SheetRisk1 = SheetRisk2 = SheetRisk3 = SheetRisk4 = SheetRisk5 = false;
        SheetMinExp = ""; SheetMinCopiers = ""; SheetMinReturn = "";
        SheetOpenOnly = false; SheetVerifiedFirst = true; SheetHideNew = false;
        // The category chips and the search are screen filters too — Reset clears them
        // along with the sheet.
        _category = null;
        // Setting Search fires OnSearchChanged, which filters once; the ApplyMasterFilter below
        // then runs with the chips cleared as well.
        Search = "";
        OnPropertyChanged(nameof(IsCatAll));
        OnPropertyChanged(nameof(IsCatConservative));
        OnPropertyChanged(nameof(IsCatGold));
        OnPropertyChanged(nameof(IsCatScalpers));
        OnPropertyChanged(nameof(IsCatNew));
        OnPropertyChanged(nameof(BoardFilterActive));
        ApplyMasterFilter();
        BoardSheetOpen = false;
    }

    /// <summary>
    /// These read the backing field directly and are raised from OnSectionChanged.
    /// </summary>
    public bool IsMasters => section == 0;
    public bool IsSubs => section == 1;
    public bool IsHistory => section == 2;
    public bool IsProfile => section == 3;
    public bool ShowMastersGrid => IsMasters && IsGridView;
    public bool ShowMastersList => IsMasters && !IsGridView;

    [RelayCommand]
    private void ShowMasters() => Section = 0;
    [RelayCommand]
    private void ShowSubs() => Section = 1;
    [RelayCommand]
    private void ShowHistory() => Section = 2;
    [RelayCommand]
    private void ShowProfile()
    {
        Section = 3;
        // Starts the profile load without awaiting it, only on the first open while it is not yet
        // Loaded.
        if (!Profile.Loaded) _ = Profile.RefreshAsync();
    }

    partial void OnSectionChanged(int value)
    {
        OnPropertyChanged(nameof(IsMasters));
        OnPropertyChanged(nameof(IsSubs));
        OnPropertyChanged(nameof(IsHistory));
        OnPropertyChanged(nameof(IsProfile));
        OnPropertyChanged(nameof(ShowMastersGrid));
        OnPropertyChanged(nameof(ShowMastersList));
    }

    /// <summary>Profile tab content — loads lazily on first open.</summary>
    public CopyProfileViewModel Profile { get; } = new(api);

    /// <summary>
    /// Raised from OnBoardPeriodChanged so that one period chip shows as selected.
    /// </summary>
    public bool IsPeriodW1 => BoardPeriod == "w1";
    public bool IsPeriodM1 => BoardPeriod == "m1";
    public bool IsPeriodM3 => BoardPeriod == "m3";
    public bool IsPeriodM6 => BoardPeriod == "m6";
    public bool IsPeriodY1 => BoardPeriod == "y1";

    [RelayCommand]
    private void SetBoardPeriod(string period) => BoardPeriod = period;

    partial void OnBoardPeriodChanged(string value)
    {
        OnPropertyChanged(nameof(IsPeriodW1));
        OnPropertyChanged(nameof(IsPeriodM1));
        OnPropertyChanged(nameof(IsPeriodM3));
        OnPropertyChanged(nameof(IsPeriodM6));
        OnPropertyChanged(nameof(IsPeriodY1));
        // The rows read the period through the view model they hold, so each row is told to
        // re-raise its period-dependent values; the board is not reloaded.
        foreach (var r in Masters) r.NotifyPeriodChanged();
    }

    /// <summary>
    /// True only while the very first load runs, so later refreshes keep the current list on
    /// screen.
    /// </summary>
    public bool IsFirstLoading => IsLoading && _allMasters.Length == 0;

    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFirstLoading));
    }

    // ── Empty-state split: a filtered-out board and an empty board are separate states.
    public bool MastersEmptyFiltered => !IsLoading && !Unavailable && !Unreachable && _allMasters.Length > 0 && Masters.Count == 0;
    /// <summary>
    /// Empty board after a load, as opposed to MastersEmptyFiltered, where rows exist but the
    /// filters hide them all.
    /// </summary>
    public bool MastersEmpty => !IsLoading && !Unavailable && !Unreachable && _allMasters.Length == 0;
    public bool SubsEmpty => !IsLoading && !Unavailable && Subs.Count == 0;
    /// <summary>
    /// Tests the unfiltered history, so a filter that hides every row shows HistoryEmptyFiltered
    /// instead.
    /// </summary>
    public bool HistoryEmpty => !IsLoading && !Unavailable && _allHistory.Length == 0;
    public bool HistoryEmptyFiltered => !IsLoading && !Unavailable && _allHistory.Length > 0 && History.Count == 0;
    /// <summary>
    /// Stays false when statements failed to load, so the missing-statements notice shows in place
    /// of an empty message.
    /// </summary>
    public bool FeeStatementsEmpty => !IsLoading && !Unavailable && !FeeStatementsMissing && FeeStatements.Count == 0;

    /// <summary>
    /// Must run after any change to a list, to Unavailable, to Unreachable or to IsLoading, because
    /// these flags have no change hooks of their own.
    /// </summary>
    private void RaiseEmpties()
    {
        OnPropertyChanged(nameof(MastersEmptyFiltered));
        OnPropertyChanged(nameof(MastersEmpty));
        OnPropertyChanged(nameof(SubsEmpty));
        OnPropertyChanged(nameof(HistoryEmpty));
        OnPropertyChanged(nameof(HistoryEmptyFiltered));
        OnPropertyChanged(nameof(FeeStatementsEmpty));
    }

    // History filters (screen-level)
    [ObservableProperty] private string histStatus = "all";
    /// <summary>
    /// The status chips filter by Verdict; "all" skips that filter.
    /// </summary>
    public bool IsHistAll => HistStatus == "all";
    public bool IsHistCopied => HistStatus == "copied";
    public bool IsHistSkipped => HistStatus == "skipped";
    public bool IsHistRefused => HistStatus == "refused";

    [RelayCommand]
    private void SetHistStatus(string status) => HistStatus = status;

    partial void OnHistStatusChanged(string value)
    {
        OnPropertyChanged(nameof(IsHistAll));
        OnPropertyChanged(nameof(IsHistCopied));
        OnPropertyChanged(nameof(IsHistSkipped));
        OnPropertyChanged(nameof(IsHistRefused));
        ApplyHistFilter();
    }

    /// <summary>True if any history sheet filter (master, symbol, side) is set.</summary>
    public bool HistFilterActive => _histMaster != null || _histSymbol.Length > 0 || _histSide.Length > 0;

    /// <summary>
    /// Unfiltered history from the last load; History is rebuilt from it.
    /// </summary>
    private CopyHistRow[] _allHistory = [];
    private long? _histMaster;
    private string _histSymbol = "", _histSide = "";
    /// <summary>
    /// Parallel to _histMasterLogins by index. Index 0 is the "all masters" entry, paired with a
    /// null login.
    /// </summary>
    public List<string> HistMasterNames { get; private set; } = [];
    private List<long?> _histMasterLogins = [];
    public List<string> HistSymbolNames { get; private set; } = [];
    public List<string> HistSideNames { get; private set; } = [];

    [ObservableProperty] private bool histSheetOpen;
    [ObservableProperty] private int sheetMasterIndex, sheetSymbolIndex, sheetSideIndex;

    [RelayCommand]
    private void OpenHistSheet()
    {
        // If master 555 sits at index 2 of the logins, the picker opens on 2; a login no longer
        // listed gives IndexOf -1, which Math.Max turns into 0 (all).
        SheetMasterIndex = _histMaster is { } mi ? Math.Max(0, _histMasterLogins.IndexOf(mi)) : 0;
        SheetSymbolIndex = _histSymbol.Length > 0 ? Math.Max(0, HistSymbolNames.IndexOf(_histSymbol)) : 0;
        // Side index 0 is "both", 1 is buy and 2 is sell, matching the order of HistSideNames.
        SheetSideIndex = _histSide switch { "buy" => 1, "sell" => 2, _ => 0 };
        HistSheetOpen = true;
    }

    [RelayCommand] private void CloseHistSheet() => HistSheetOpen = false;

    [RelayCommand]
    private void HistSheetApply()
    {
        // Index 0 or an out-of-range index clears the master filter to null.
        _histMaster = SheetMasterIndex > 0 && SheetMasterIndex < _histMasterLogins.Count ? _histMasterLogins[SheetMasterIndex] : null;
        _histSymbol = SheetSymbolIndex > 0 && SheetSymbolIndex < HistSymbolNames.Count ? HistSymbolNames[SheetSymbolIndex] : "";
        _histSide = SheetSideIndex switch { 1 => "buy", 2 => "sell", _ => "" };
        OnPropertyChanged(nameof(HistFilterActive));
        ApplyHistFilter();
        HistSheetOpen = false;
    }

    [RelayCommand]
    private void HistSheetReset()
    {
        _histMaster = null; _histSymbol = ""; _histSide = "";
        SheetMasterIndex = 0; SheetSymbolIndex = 0; SheetSideIndex = 0;
        OnPropertyChanged(nameof(HistFilterActive));
        ApplyHistFilter();
        HistSheetOpen = false;
    }

    private void ApplyHistFilter()
    {
        // Each set filter narrows the sequence lazily; nothing is evaluated until the loop below.
        IEnumerable<CopyHistRow> f = _allHistory;
        if (HistStatus != "all") f = f.Where(r => r.Verdict == HistStatus);
        if (_histMaster is { } m) f = f.Where(r => r.MasterLogin == m);
        if (_histSymbol.Length > 0) f = f.Where(r => r.Symbol == _histSymbol);
        if (_histSide.Length > 0) f = f.Where(r => r.SideRaw == _histSide);
        History.Clear();
        // Newest first. A row with no time counts as long.MinValue and sinks to the bottom.
        foreach (var r in f.OrderByDescending(r => r.TimeMsRaw ?? long.MinValue)) History.Add(r);
        RaiseEmpties();
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // The finally resets IsLoading on every exit, including the early return when the board is
        // unavailable.
        IsLoading = true;
        try
        {
            try
            {
                // The board (public) and my subscriptions are required; my history is best-effort.
                var mastersTask = _api.GetCopyMastersAsync();
                var subsTask = _api.GetCopySubscriptionsAsync();
                // All four requests start before any await, so they run at the same time; 1000 is
                // the row limit passed to the API.
                var histTask = _api.GetCopyHistoryAsync(1000);
                var feeTask = _api.GetCopyFeeStatementsAsync(1000);   // fee statements, optional
                // Only the board result decides availability; the other tasks are awaited later.
                var boardMasters = await mastersTask;
                // A null board clears every list and marks the screen unavailable; Unreachable is
                // left unchanged on this path.
                if (boardMasters == null) { MainThread.BeginInvokeOnMainThread(() => { Unavailable = true; Masters.Clear(); Subs.Clear(); History.Clear(); FeeStatements.Clear(); _allHistory = []; RaiseEmpties(); }); return; }
                // Missing subscriptions count as none.
                var subs = await subsTask ?? [];
                long myLogin = _api.CurrentLogin;

                // Duplicate board logins make ToDictionary throw, which ends in the catch and sets
                // Unreachable.
                _masterNames = boardMasters.Where(m => !string.IsNullOrEmpty(m.Name)).ToDictionary(m => m.Login, m => m.Name);
                foreach (var s in subs) if (!string.IsNullOrEmpty(s.MasterName)) _masterNames[s.Master] = s.MasterName;
                var following = subs.Select(s => s.Master).ToHashSet();

                // Initial order: scored masters first, then by higher score, then verified;
                // ApplyMasterFilter then sorts a copy of this array.
                var rows = boardMasters.Select(m => new CopyMasterRow(m, following.Contains(m.Login), this))
                    .OrderByDescending(r => r.Score.HasValue).ThenByDescending(r => r.Score ?? 0)
                    .ThenByDescending(r => r.Verified).ToArray();
                // Each UI update is posted with BeginInvokeOnMainThread, so bound collections and
                // properties are changed on the main thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    Unavailable = false;
                    _allMasters = rows;
                    OnPropertyChanged(nameof(IsFirstLoading));
                    // Saved before SortNames is replaced and written back afterwards. It is raised
                    // explicitly because the generated setter raises nothing when the value is
                    // unchanged; a negative index becomes 0.
                    int sortPicked = SortIndex < 0 ? 0 : SortIndex;
                    SortNames = BuildSortNames();
                    SortIndex = sortPicked;
                    OnPropertyChanged(nameof(SortIndex));
                    ApplyMasterFilter();
                    Subs.Clear();
                    foreach (var s in subs) Subs.Add(new CopySubRow(s, this));
                    RaiseEmpties();
                });

                // The board and subscriptions are already shown at this point; history and
                // statements fill in afterwards.
                var hist = await histTask ?? [];
                var feeSt = await feeTask;   // null = unreachable → the statement section shows the notice
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _allHistory = hist.Select(a => new CopyHistRow(a, NameOf(a.Master))).ToArray();
                    // Mark the newest attempt as seen for this login.
                    long newestMs = hist.Where(a => a.TimeMs.HasValue).Select(a => a.TimeMs!.Value).DefaultIfEmpty(0).Max();
                    // For times 100, none and 250, newestMs is 250. An empty or time-less history
                    // gives the default 0, and nothing is marked.
                    if (newestMs > 0) CopyNotifyPrefs.MarkSeen(myLogin, newestMs);
                    // The picker lists are rebuilt from the loaded history, so a master or symbol
                    // with no attempts does not appear.
                    HistMasterNames = []; _histMasterLogins.Clear();
                    HistMasterNames.Add(Loc.T("copy.hist.allMasters")); _histMasterLogins.Add(null);
                    foreach (var login in _allHistory.Select(r => r.MasterLogin).Distinct())
                    { HistMasterNames.Add(NameOf(login)); _histMasterLogins.Add(login); }
                    HistSymbolNames = [];
                    HistSymbolNames.Add(Loc.T("copy.hist.allSymbols"));
                    // Symbols are sorted ordinally and de-duplicated, and blank symbols are
                    // skipped.
                    foreach (var s in _allHistory.Select(r => r.Symbol).Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s, StringComparer.Ordinal))
                        HistSymbolNames.Add(s);
                    HistSideNames = [];
                    HistSideNames.Add(Loc.T("copy.hist.bothSides")); HistSideNames.Add(Loc.T("order.buy")); HistSideNames.Add(Loc.T("order.sell"));
                    // New lists: a Picker re-reads its items only when handed another list.
                    OnPropertyChanged(nameof(HistMasterNames)); OnPropertyChanged(nameof(HistSymbolNames)); OnPropertyChanged(nameof(HistSideNames));
                    ApplyHistFilter();
                    // Only a null result counts as missing; an empty list shows the empty message.
                    FeeStatementsMissing = feeSt == null;
                    FeeStatements.Clear();
                    if (feeSt != null)
                        foreach (var r in feeSt.OrderByDescending(r => r.Time, StringComparer.Ordinal))
                            FeeStatements.Add(new CopyFeeStRow(r, myLogin, NameOf));
                    RaiseEmpties();
                });
                // Cleared only after every await has succeeded.
                MainThread.BeginInvokeOnMainThread(() => Unreachable = false);
            }
            catch (Exception)
            {
                // Any failure in a request or in the mapping ends here. Updates already posted
                // stay on screen, and the finally still ends loading.
                MainThread.BeginInvokeOnMainThread(() => Unreachable = true);
            }
        }
        finally { IsLoading = false; RaiseEmpties(); }
    }

    /// <summary>
    /// Unknown or blank names render as "#" plus the login, for example "#123".
    /// </summary>
    private string NameOf(long master) => _masterNames.TryGetValue(master, out var n) && !string.IsNullOrEmpty(n) ? n : $"#{master}";

    /// <summary>
    /// The "new" chip keeps masters under 30 days, wider than the 7-day hide-new cut-off.
    /// </summary>
    private bool InCategory(CopyMasterRow r)
    {
        return _category switch
        {
            "conservative" => r.IsConservative,
            "gold" => r.IsGold,
            "scalpers" => r.HighFrequency,
            "new" => r.HistoryDaysRaw < 30,
            _ => true
        };
    }

    partial void OnSearchChanged(string value)
    {
        ApplyMasterFilter();
    }

    partial void OnSortIndexChanged(int value)
    {
        // Picking "name" (index 5) sorts ascending; every other field, and any out-of-range index,
        // sorts descending.
        sortDir = value >= 0 && value < SortKeys.Length && SortKeys[value] == "name" ? 1 : -1;
        OnPropertyChanged(nameof(SortDirGlyph));
        ApplyMasterFilter();
    }

    /// <summary>Sort/filter the leaderboard in place (no reload): hide-new, category, search,
    /// sheet filters, then the chosen sort — verified first when that option is on.
    /// Missing values sink; rows missing both fall back to experience.</summary>
    private void ApplyMasterFilter()
    {
        // A null search reads as "", and surrounding spaces are ignored.
        var q = (Search ?? "").Trim();
        IEnumerable<CopyMasterRow> b = _allMasters;
        // Hide-new is skipped while the "new" chip is active, since it would otherwise hide part
        // of that chip's own rows.
        if (_fHideNew && _category != "new") b = b.Where(r => r.HistoryDaysRaw >= 7);
        b = b.Where(InCategory);
        // Matches the name case-insensitively or any part of the login digits, so "12" finds login
        // 51234.
        if (q.Length > 0) b = b.Where(r => r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                       || r.Login.ToString().Contains(q));
        // A master with no risk band drops out as soon as any risk band is chosen.
        if (_fRisk.Count > 0) b = b.Where(r => r.RiskBand is { } rb && _fRisk.Contains(rb));
        if (_fMinExp > 0) b = b.Where(r => r.HistoryDaysRaw >= _fMinExp);
        if (_fMinCopiers > 0) b = b.Where(r => r.FollowersRaw >= _fMinCopiers);
        // A master with no return value drops out while a minimum return is set.
        if (_fMinReturn != 0) b = b.Where(r => r.Return is { } ret && ret >= _fMinReturn);
        if (_fOpen) b = b.Where(r => r.Open);
        // An out-of-range SortIndex falls back to the rating key.
        var key = SortIndex >= 0 && SortIndex < SortKeys.Length ? SortKeys[SortIndex] : "rating";
        var dir = sortDir;
        // Filtered into a list first, so the comparison below sorts it in place.
        var sorted = b.ToList();
        sorted.Sort((a, c) =>
        {
            // Verified-first outranks the chosen field and does not follow the sort direction.
            if (_fVerifiedFirst && a.Verified != c.Verified) return a.Verified ? -1 : 1;
            if (key == "name") return string.Compare(a.Name, c.Name, StringComparison.OrdinalIgnoreCase) * dir;
            double? av = key switch { "rating" => a.Score, "return" => a.Return, "copiers" => a.FollowersRaw,
                "drawdown" => a.MaxDdRaw, "experience" => a.HistoryDaysRaw, _ => a.Score };
            double? cv = key switch { "rating" => c.Score, "return" => c.Return, "copiers" => c.FollowersRaw,
                "drawdown" => c.MaxDdRaw, "experience" => c.HistoryDaysRaw, _ => c.Score };
            // When both values are missing, the master with more days of history comes first.
            if (!av.HasValue && !cv.HasValue) return c.HistoryDaysRaw.CompareTo(a.HistoryDaysRaw);
            // A missing value sinks below any present value, whatever the direction.
            if (!av.HasValue) return 1;
            if (!cv.HasValue) return -1;
            // Descending (dir -1) with av 5 and cv 3 gives (5-3)*-1 = -2, Sign -1, so a comes
            // first.
            if (av != cv) return Math.Sign((av.Value - cv.Value) * dir);
            // Equal ratings fall back to verified first, even when verified-first is off.
            if (key == "rating" && a.Verified != c.Verified) return a.Verified ? -1 : 1;
            return 0;
        });
        Masters.Clear();
        foreach (var r in sorted) Masters.Add(r);
        // The label's count depends on _allMasters, so it is refreshed whenever the board is
        // filtered.
        OnPropertyChanged(nameof(HideNewLabel));
        RaiseEmpties();
    }

    [RelayCommand]
    private Task OpenMaster(CopyMasterRow row) => Shell.Current.GoToAsync($"copymaster?login={row.Login}");

    /// <summary>
    /// Sends only the enabled flag and returns the API's string result unchanged.
    /// </summary>
    public Task<string?> SetEnabledAsync(long master, bool enabled) => _api.UpdateCopySubscriptionAsync(master, new { enabled });

    [RelayCommand]
    private async Task Resume(CopySubRow row)
    {
        // A non-null result is an error message shown to the user; the refresh runs only on
        // success.
        var err = await _api.ResumeCopySubscriptionAsync(row.Master);
        if (err != null)
        {
            await Shell.Current.DisplayAlert(Loc.T("copy.mine.stop"), err, Loc.T("common.ok"));
            return;
        }
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task Stop(CopySubRow row)
    {
        var close = Loc.T("copy.mine.stopClose");
        var leave = Loc.T("copy.mine.stopLeave");
        // Returns the tapped button's text; the keep button or a dismissal matches neither option
        // below, and nothing is sent.
        var pick = await Shell.Current.DisplayActionSheet(Loc.T("copy.mine.stopWhat"), Loc.T("copy.mine.keep"), null, close, leave);
        if (pick != close && pick != leave) return;
        // True for the close option and false for the leave option; the user's choice is passed to
        // the API as this flag.
        var err = await _api.UnsubscribeCopyAsync(row.Master, pick == close);
        if (err != null)
            await Shell.Current.DisplayAlert(Loc.T("copy.mine.stop"), Loc.T("copy.mine.stopFailed", ("reason", err)), Loc.T("common.ok"));
        else await RefreshAsync();
    }
}
