/*
 * Keeps the full news list from ApiService and projects it into the filtered, sorted and paged
 * Items collection that the view binds to. RefreshAsync fetches up to 100 items and then, on the
 * main thread, rebuilds the category chips and the visible rows. Each change of tab, query or
 * category resets the page size to twelve and calls Rebuild. Rebuild filters by category and by
 * the trimmed query, sorts by tab, and keeps the first _visible rows. Saved ids live in an
 * in-memory set that is read whenever rows are built.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// News hub — Latest / Top tabs, category chips, search, load-more (12 at a time)
/// and bookmark toggle. Top orders by priority, then by publish time.
/// </summary>
public partial class NewsViewModel : ObservableObject
{
    private const int PageStep = 12;

    private readonly ApiService _api;
    private NewsItem[] _all = [];
    private readonly HashSet<int> _saved = [];
    /// <summary>
    /// Number of rows to show. LoadMore raises it by PageStep, and each filter change sets it back
    /// to PageStep so a new filter starts from the first twelve rows.
    /// </summary>
    private int _visible = PageStep;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _tab = "latest"; // latest | top
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private string _category = ""; // "" = all
    [ObservableProperty] private bool _hasMore;

    public ObservableCollection<NewsRow> Items { get; } = [];
    public ObservableCollection<NewsCategoryChip> Categories { get; } = [];

    public bool IsFirstLoad => IsLoading && Items.Count == 0;

    public bool IsLatestTab => Tab == "latest";
    public bool IsTopTab    => Tab == "top";
    public bool IsEmpty          => !IsLoading && _all.Length == 0;
    public bool IsEmptyFiltered  => !IsLoading && _all.Length > 0 && Items.Count == 0;

    public NewsViewModel(ApiService api) => _api = api;

    /// <summary>
    /// IsFirstLoad, IsEmpty and IsEmptyFiltered are computed from IsLoading, so their bindings must
    /// be notified here as well.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsFirstLoad));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsEmptyFiltered));
    }

    partial void OnTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsLatestTab));
        OnPropertyChanged(nameof(IsTopTab));
        _visible = PageStep;
        Rebuild();
    }

    partial void OnQueryChanged(string value) { _visible = PageStep; Rebuild(); }

    partial void OnCategoryChanged(string value)
    {
        _visible = PageStep;
        // Marks the chip whose key equals the new value as active and clears the flag on every
        // other chip.
        foreach (var c in Categories) c.IsActive = c.Key == value;
        Rebuild();
    }

    [RelayCommand]
    private void SelectTab(string tab) => Tab = tab == "top" ? "top" : "latest";

    [RelayCommand]
    private void SelectCategory(string key) => Category = key;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            var news = await _api.GetNewsAsync(100);
            // Marshal back to the main thread so the collection + list stay UI-coherent.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // The fetched array is assigned inside the posted callback, so the collections are
                // only rebuilt on the main thread.
                _all = news;
                RebuildCategories();
                Rebuild();
            });
        }
        finally { IsLoading = false; }
    }

    private void RebuildCategories()
    {
        Categories.Clear();
        Categories.Add(new NewsCategoryChip("", Loc.T("news.catAll")) { IsActive = Category == "" });
        foreach (var c in _all.Select(n => n.Category).Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c))
            Categories.Add(new NewsCategoryChip(c, Label(c)) { IsActive = Category == c });

        // If the refreshed data no longer has the selected category, it resets to all; that
        // assignment runs OnCategoryChanged, which updates the chips and rebuilds.
        if (Category != "" && Categories.All(c => c.Key != Category))
            Category = "";
    }

    /// <summary>
    /// For example, "sports" becomes "Sports", and an empty key stays empty.
    /// </summary>
    private static string Label(string category) => category.Length == 0
        ? category
        : char.ToUpperInvariant(category[0]) + category[1..];

    private void Rebuild()
    {
        IEnumerable<NewsItem> list = _all;
        if (Category.Length > 0) list = list.Where(n => n.Category == Category);

        var q = Query.Trim();
        // Subject and body are joined with no separator, so a query can match text that spans the
        // end of the subject and the start of the body.
        if (q.Length > 0) list = list.Where(n =>
            (n.Subject + n.Body).Contains(q, StringComparison.OrdinalIgnoreCase));

        // The Top tab sorts by Priority descending, then newest first among equal priorities;
        // Latest sorts by publish time only.
        list = Tab == "top"
            ? list.OrderByDescending(n => n.Priority).ThenByDescending(n => n.PublishedAt)
            : list.OrderByDescending(n => n.PublishedAt);

        var all = list.ToList();
        // For example, 30 matches with _visible at 12 gives HasMore true; after two LoadMore
        // calls, _visible is 36 and HasMore turns false.
        HasMore = all.Count > _visible;

        Items.Clear();
        var page = all.Take(_visible).ToList();
        for (var i = 0; i < page.Count; i++)
            Items.Add(new NewsRow(page[i], i == 0, _saved.Contains(page[i].Id), _api.BaseUrl));

        OnPropertyChanged(nameof(IsFirstLoad));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IsEmptyFiltered));
    }

    [RelayCommand]
    private void LoadMore()
    {
        _visible += PageStep;
        Rebuild();
    }

    [RelayCommand]
    private void ToggleSave(NewsRow? row)
    {
        if (row is null) return;
        // HashSet.Add returns false when the id is already present, so a second toggle removes it.
        if (!_saved.Add(row.Id)) _saved.Remove(row.Id);
        row.IsSaved = _saved.Contains(row.Id);
    }

    [RelayCommand]
    private async Task Open(NewsRow? row)
    {
        if (string.IsNullOrEmpty(row?.Url)) return;
        // Any failure to open the URL is swallowed, so the command never throws.
        try { await Browser.Default.OpenAsync(row.Url); } catch { /* ignore */ }
    }
}
