using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Private DM inbox: threads grouped by peer with the latest message preview and unread
/// count, newest activity first (the server orders it). Tapping a row opens that
/// conversation. Composing and receiving live on the thread screen.
///
/// Senders can be filtered server-side via the DM privacy policy
/// (everyone / followers), which is shown and editable here.
/// </summary>
public partial class DmThreadsViewModel : ObservableObject, IThemeRefresh
{
    private readonly ApiService _api;

    public ObservableCollection<DmThreadRow> Threads { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _unavailable;

    /// <summary>The unfiltered server result; the list above is always this filtered by
    /// <see cref="Search"/>.</summary>
    private DmThreadRow[] _all = Array.Empty<DmThreadRow>();

    /// <summary>Client-side filter over the thread list. Keyed on the raw peer name /
    /// login / last-message text. The filter re-applies the moment the text changes.</summary>
    [ObservableProperty]
    private string _search = "";
    partial void OnSearchChanged(string value)
    {
        ApplyFilter();
        // ApplyFilter does not raise NoMatchStr, so the banner text is refreshed here whenever the
        // query changes.
        OnPropertyChanged(nameof(NoMatchStr));
    }

    /// <summary>Current DM privacy policy: "everyone" or "followers".</summary>
    [ObservableProperty] private string _policy = "everyone";
    private bool _policyLoaded;
    [ObservableProperty]
    private string _policyStatus = "";

    partial void OnPolicyChanged(string value)
    {
        OnPropertyChanged(nameof(IsEveryone));
        OnPropertyChanged(nameof(IsFollowers));
    }

    partial void OnPolicyStatusChanged(string value)
    {
        OnPropertyChanged(nameof(HasPolicyStatus));
    }

    public DmThreadsViewModel(ApiService api)
    {
        _api = api;
        ThemeService.Register(this);
    }

    public void RefreshThemeColors()
    {
        // Neither value changes on a theme switch; re-raising makes bound views re-read them with
        // the new colours.
        OnPropertyChanged(nameof(IsEveryone));
        OnPropertyChanged(nameof(IsFollowers));
    }

    /// <summary>
    /// Empty means the server returned no threads, while EmptyFiltered means the search hid them
    /// all, so the two are never both true.
    /// </summary>
    public bool Empty => !IsLoading && !Unavailable && _all.Length == 0;
    public bool EmptyFiltered => !IsLoading && !Unavailable && _all.Length > 0 && Threads.Count == 0;
    /// <summary>Banner's "no matches for {query}" text, pre-interpolated.</summary>
    public string NoMatchStr => Loc.T("copy.picker.noMatch", ("query", (Search ?? "").Trim()));

    /// <summary>Projects <see cref="_all"/> into <see cref="Threads"/> through the
    /// current search.</summary>
    private void ApplyFilter()
    {
        var q = (Search ?? "").Trim();
        // Login is compared as digits, so "123" also matches login 41234, and case is irrelevant
        // there.
        var rows = q.Length == 0
            ? (IEnumerable<DmThreadRow>)_all
            : _all.Where(r => r.PeerName.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || r.Login.ToString().Contains(q)
                              || r.LastText.Contains(q, StringComparison.OrdinalIgnoreCase));
        // Threads is get-only and bound by reference, so it is refilled in place rather than
        // replaced.
        Threads.Clear();
        foreach (var r in rows) Threads.Add(r);
        // These are computed properties with no change notification of their own, so every path
        // that changes _all, Threads or IsLoading raises them.
        OnPropertyChanged(nameof(Empty));
        OnPropertyChanged(nameof(EmptyFiltered));
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            // Fetch, then apply the result on the main thread in one pass.
            var rows = await _api.GetDmThreadsAsync();
            // The update is posted, not awaited, so the policy load and the finally block may run
            // before it applies.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Null means the fetch failed, which is shown as unavailable rather than as an
                // empty inbox.
                if (rows == null) { Unavailable = true; _all = Array.Empty<DmThreadRow>(); Threads.Clear(); }
                else
                {
                    Unavailable = false;
                    _all = rows.Select(t => new DmThreadRow(t)).ToArray();
                    ApplyFilter();
                }
                OnPropertyChanged(nameof(Empty));
                OnPropertyChanged(nameof(EmptyFiltered));
            });
            // Mirror the saved DM privacy setting once; a failure just leaves the default.
            if (rows != null && !_policyLoaded) await LoadPolicyAsync();
        }
        finally
        {
            // Runs even if the fetch throws, so the spinner never stays on.
            IsLoading = false;
            OnPropertyChanged(nameof(Empty));
            OnPropertyChanged(nameof(EmptyFiltered));
        }
    }

    /// <summary>Tap a conversation → the thread screen for that peer.</summary>
    [RelayCommand]
    private Task OpenThread(DmThreadRow row)
    {
        // Escape the display name — a raw account name can carry `&`, `?`, `#`, etc. that would
        // otherwise corrupt the query string. `verified` is passed as 0/1.
        return Shell.Current.GoToAsync(
            $"dmconversation?login={row.Login}&name={Uri.EscapeDataString(row.RawName ?? "")}&verified={(row.Verified ? 1 : 0)}");
    }

    public bool IsEveryone => Policy == "everyone";
    public bool IsFollowers => Policy == "followers";
    public bool HasPolicyStatus => !string.IsNullOrEmpty(PolicyStatus);

    /// <summary>Fetch the current DM privacy policy and reflect it in the picker.</summary>
    private async Task LoadPolicyAsync()
    {
        string? policy = await _api.GetDmPolicyAsync();
        // Set before the result is checked, so an unknown or failed policy is not retried on later
        // refreshes.
        _policyLoaded = true;
        if (policy is "everyone" or "followers")
            MainThread.BeginInvokeOnMainThread(() => Policy = policy);
    }

    /// <summary>User picked a new policy — persist it (optimistic, reverted on failure).</summary>
    [RelayCommand]
    private async Task SetPolicy(string next)
    {
        // Unchanged or unrecognised values return without calling the server.
        if (next == Policy || next is not ("everyone" or "followers")) return;
        string was = Policy;
        // Applied before the save so the picker responds at once.
        Policy = next;
        string? err = await _api.SetDmPolicyAsync(next);
        if (err != null)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Policy = was;
                _ = Shell.Current.DisplayAlert(Loc.T("dm.privacy.label"), Loc.T("dm.privacy.failed", ("reason", err)), Loc.T("common.ok"));
            });
            return;
        }
        MainThread.BeginInvokeOnMainThread(() => PolicyStatus = Loc.T(next == "everyone" ? "dm.privacy.setEveryone" : "dm.privacy.setFollowers"));
        // The confirmation clears 3 s after this save succeeds, even if another change was made
        // meanwhile.
        await Task.Delay(3000);
        MainThread.BeginInvokeOnMainThread(() => PolicyStatus = "");
    }
}

/// <summary>One inbox row over a DM thread.</summary>
public class DmThreadRow
{
    private readonly DmThread _t;
    /// <summary>
    /// Holds the thread itself, so every property is read from it on each access.
    /// </summary>
    public DmThreadRow(DmThread t) { _t = t; }

    public long Login => _t.Peer.Login;
    /// <summary>The peer account's own name, or null if one isn't set.</summary>
    public string? RawName => _t.Peer.Name;
    /// <summary>Name line — the saved name, or a "trader #login" fallback.</summary>
    public string PeerName => string.IsNullOrEmpty(_t.Peer.Name) ? SocialFormat.Trader(_t.Peer.Login) : _t.Peer.Name!;
    /// <summary>
    /// A missing verified flag counts as false.
    /// </summary>
    public bool Verified => _t.Peer.Verified == true;
    public bool HasLogo => !string.IsNullOrEmpty(_t.Peer.LogoUrl);
    public string? LogoUrl => CopyAvatar.Absolute(_t.Peer.LogoUrl);
    /// <summary>
    /// Uses PeerName, so a row without a name gets its initial from the fallback text.
    /// </summary>
    public string AvatarText => CopyAvatar.Initial(PeerName);
    public Microsoft.Maui.Graphics.Color AvatarColor => CopyAvatar.ColorFor(_t.Peer.Login);

    public string TimeStr => DmFormat.ShortTime(_t.LastMessage.TimeMs);
    public string LastText => _t.LastMessage.Text;
    /// <summary>Preview line, "You: …" prefixed when the latest message is ours.</summary>
    public string Preview => (_t.LastMessage.FromMe ? Loc.T("dm.you") : "") + _t.LastMessage.Text;
    public bool HasUnread => _t.Unread > 0;
    /// <summary>
    /// Counts above 9 show as "9+", e.g. 12 → "9+", 7 → "7".
    /// </summary>
    public string UnreadStr => _t.Unread > 9 ? "9+" : _t.Unread.ToString();
}

/// <summary>Shared DM time wording.</summary>
internal static class DmFormat
{
    /// <summary>Compact stamp: <c>dd/MM, HH:mm</c> (local).</summary>
    public static string ShortTime(long timeMs)
        => timeMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(timeMs).ToLocalTime().ToString("dd/MM, HH:mm")
            : "—";

}
