using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Drives the Support &amp; Tickets tab. Two sub-tabs (My tickets / FAQ) with ticket
/// stats and a new-ticket form. FAQs are fixed localised entries with a tap-to-expand
/// toggle.
///
/// The list loads offset=0 on first paint and grows by appending the next page when
/// more is requested. Stats (open / pending / resolved counts + average response) are
/// fetched in parallel on refresh.
/// </summary>
public partial class TicketsViewModel : ObservableObject
{
    private readonly ApiService _api;
    private const int PageSize = 20;
    private int _offset;

    // ── Top-level ──────────────────────────────────────────────────────────
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isLoadingMore;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private string _tab = "tickets"; // "tickets" | "faqs"

    /// <summary>"—" while stats are still loading.</summary>
    [ObservableProperty] private string _openCountStr = "—";
    /// <summary>"—" while stats are still loading; otherwise e.g. "2h 30m" or "—" if N/A.</summary>
    [ObservableProperty] private string _avgResponseStr = "—";

    public ObservableCollection<SupportTicket> Tickets { get; } = new();
    public ObservableCollection<FaqRow> Faqs { get; } = new();

    /// <summary>
    /// Stays false while loading, so the empty state does not show before the first page arrives.
    /// </summary>
    public bool IsEmpty => !IsLoading && Tickets.Count == 0;
    public bool IsTicketsTab => Tab == "tickets";
    public bool IsFaqsTab => Tab == "faqs";

    // ── New-ticket form ────────────────────────────────────────────────────
    [ObservableProperty] private string _newSubject = "";
    [ObservableProperty] private string _newCategory = "";
    [ObservableProperty] private string _newPriority = "medium";
    [ObservableProperty] private string _newBody = "";
    [ObservableProperty] private string _errorMessage = "";

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsCatFunding       => NewCategory == "funding";
    public bool IsCatTechnical     => NewCategory == "technical";
    public bool IsCatAccount       => NewCategory == "account";
    public bool IsCatTrading       => NewCategory == "trading";
    public bool IsCatVerification  => NewCategory == "verification";
    public bool IsCatOther         => NewCategory == "other";

    public bool IsPrioLow    => NewPriority == "low";
    public bool IsPrioMedium => NewPriority == "medium";
    public bool IsPrioHigh   => NewPriority == "high";

    /// <summary>
    /// The computed tab flags have no backing fields, so they are raised by hand here.
    /// </summary>
    partial void OnTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsTicketsTab));
        OnPropertyChanged(nameof(IsFaqsTab));
    }

    partial void OnNewCategoryChanged(string value)
    {
        OnPropertyChanged(nameof(IsCatFunding));
        OnPropertyChanged(nameof(IsCatTechnical));
        OnPropertyChanged(nameof(IsCatAccount));
        OnPropertyChanged(nameof(IsCatTrading));
        OnPropertyChanged(nameof(IsCatVerification));
        OnPropertyChanged(nameof(IsCatOther));
    }

    partial void OnNewPriorityChanged(string value)
    {
        OnPropertyChanged(nameof(IsPrioLow));
        OnPropertyChanged(nameof(IsPrioMedium));
        OnPropertyChanged(nameof(IsPrioHigh));
    }

    partial void OnErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasError));
    }

    public TicketsViewModel(ApiService api)
    {
        _api = api;
        BuildFaqs();
        // FAQ rows are rebuilt on any localisation change. New rows start closed.
        Loc.Instance.PropertyChanged += (_, _) =>
            MainThread.BeginInvokeOnMainThread(BuildFaqs);
    }

    /// <summary>Localise the FAQ rows using Loc.T keys.</summary>
    private void BuildFaqs()
    {
        Faqs.Clear();
        // Each key forms two lookups, e.g. "support.faqDepositQ" and "support.faqDepositA".
        string[] keys = { "Deposit", "Withdraw", "Kyc", "Leverage", "Login" };
        foreach (var k in keys)
        {
            Faqs.Add(new FaqRow(
                Loc.T($"support.faq{k}Q"),
                Loc.T($"support.faq{k}A")));
        }
    }

    [RelayCommand]
    private void SelectTab(string? tab)
    {
        // Any value other than "faqs" falls back to the tickets tab.
        Tab = tab == "faqs" ? "faqs" : "tickets";
    }

    [RelayCommand]
    private void SelectCategory(string category)
    {
        // The chips send capitalised names ("Funding"); the flags and the server use lower case.
        NewCategory = category.ToLowerInvariant();
    }

    [RelayCommand]
    private void SelectPriority(string priority)
    {
        NewPriority = priority.ToLowerInvariant();
    }

    /// <summary>Refreshes the list + stats from offset=0.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        // Stats load without being awaited, so the list does not wait on them.
        _ = LoadStatsAsync();
        try
        {
            var page = await _api.GetTicketsAsync(0, PageSize);
            // The offset advances by the number of items actually returned, not by PageSize, so
            // the next page starts where the server stopped.
            _offset = page.Items.Length;
            HasMore = page.HasMore;
            // The list is changed on the main thread. IsEmpty is raised again here because the
            // finally block below can run before this queued update.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Tickets.Clear();
                foreach (var t in page.Items) Tickets.Add(t);
                OnPropertyChanged(nameof(IsEmpty));
            });
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private async Task LoadMore()
    {
        // Blocks overlapping pages, and blocks appending while a refresh is about to clear the
        // list.
        if (IsLoadingMore || IsLoading || !HasMore) return;
        IsLoadingMore = true;
        try
        {
            var page = await _api.GetTicketsAsync(_offset, PageSize);
            _offset += page.Items.Length;
            HasMore = page.HasMore;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                foreach (var t in page.Items) Tickets.Add(t);
            });
        }
        finally
        {
            IsLoadingMore = false;
        }
    }

    [RelayCommand]
    private async Task Submit()
    {
        ErrorMessage = "";
        if (string.IsNullOrWhiteSpace(NewCategory) ||
            string.IsNullOrWhiteSpace(NewSubject) ||
            string.IsNullOrWhiteSpace(NewBody))
        {
            // The message lists the labels of the three required fields.
            ErrorMessage = $"{Loc.T("tickets.category")} / {Loc.T("tickets.subject")} / {Loc.T("tickets.description")}";
            return;
        }

        var (ticket, err) = await _api.CreateTicketAsync(new TicketCreateRequest
        {
            Subject  = NewSubject,
            Body     = NewBody,
            Category = NewCategory,
            Priority = NewPriority,
        });
        // On failure the form is left filled in so the user can retry.
        if (err != null) { ErrorMessage = err; return; }

        // Clear the form on success and prepend the new ticket without a full refresh.
        NewSubject = "";
        NewCategory = "";
        // Matches the initial default priority.
        NewPriority = "medium";
        NewBody = "";
        if (ticket != null)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Tickets.Insert(0, ticket);
                OnPropertyChanged(nameof(IsEmpty));
            });
        }
        // Refresh stats since we changed an open / pending count.
        _ = LoadStatsAsync();
    }

    [RelayCommand]
    private async Task OpenTicket(SupportTicket? ticket)
    {
        if (ticket == null) return;
        // The id is escaped so its characters cannot break the route query.
        await Shell.Current.GoToAsync($"ticketdetail?id={Uri.EscapeDataString(ticket.Id)}");
    }

    // ── Stats ──────────────────────────────────────────────────────────────

    private async Task LoadStatsAsync()
    {
        // Fetch all four in parallel. If the avg value is missing we still show
        // counts; if counts are unavailable we fall through to a dash.
        var openTask     = _api.GetTicketCountAsync("open");
        var pendingTask  = _api.GetTicketCountAsync("pending");
        var resolvedTask = _api.GetTicketCountAsync("resolved");
        var statsTask    = _api.GetTicketStatsAsync();

        // All four requests were started above, so awaiting them in turn waits only as long as the
        // slowest one.
        var open     = await openTask;
        var pending  = await pendingTask;
        var resolved = await resolvedTask;
        var stats    = await statsTask;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Shows the sum of all three status counts, so 3 open, 1 pending and 6 resolved show
            // "10". If any single count is missing, a dash is shown.
            OpenCountStr = (open.HasValue && pending.HasValue && resolved.HasValue)
                ? (open.Value + pending.Value + resolved.Value).ToString()
                : "—";
            // A null stats result or an average of zero or less shows a dash.
            AvgResponseStr = (stats?.AverageResponseTimeMs > 0)
                ? HumanDuration(stats!.AverageResponseTimeMs.Value)
                : "—";
        });
    }

    /// <summary>
    /// Converts milliseconds to a short label. Examples: 59,999 gives "&lt;1m", 9,000,000 gives "2h
    /// 30m", 90,000,000 gives "1d 1h" and 86,400,000 gives "1d". Minutes are dropped once the span
    /// reaches a day.
    /// </summary>
    private static string HumanDuration(long ms)
    {
        var ts = TimeSpan.FromMilliseconds(ms);
        if (ts.TotalMinutes < 1) return "<1m";
        if (ts.TotalHours < 1)   return $"{(int)ts.TotalMinutes}m";
        if (ts.TotalDays < 1)
            return ts.Minutes > 0 ? $"{(int)ts.TotalHours}h {ts.Minutes}m" : $"{(int)ts.TotalHours}h";
        return ts.Hours > 0 ? $"{(int)ts.TotalDays}d {ts.Hours}h" : $"{(int)ts.TotalDays}d";
    }
}

/// <summary>One row in the FAQ tab. Tap toggles open/close.</summary>
public partial class FaqRow : ObservableObject
{
    public string Question { get; }
    public string Answer { get; }
    [ObservableProperty] private bool _isOpen;

    public FaqRow(string question, string answer)
    {
        Question = question;
        Answer = answer;
    }

    [RelayCommand]
    private void Toggle()
    {
        IsOpen = !IsOpen;
    }
}
