/*
 * Backs a hub screen that shows short previews of the economic calendar, news, trade analysis,
 * copy trading and social sections, and navigates into each of them. LoadPreviewsAsync runs five
 * loaders at the same time. Each loader fetches from ApiService, posts its results to the main
 * thread, and on an exception hides only its own preview. Copy and social navigation is gated by
 * HubLicenseService features, and the license Changed event re-raises CopyEnabled and
 * SocialEnabled. The instance registers with ThemeService so RefreshThemeColors can rebuild the
 * explore rows after a theme switch.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

public partial class HubViewModel : ObservableObject, IThemeRefresh
{
    private readonly ApiService _api;
    private readonly HubLicenseService _lic;

    /// <summary>
    /// Holds at most two rows. The loader changes it only inside main-thread callbacks.
    /// </summary>
    public ObservableCollection<HubEventRow> ExplorePreview { get; } = new();

    [ObservableProperty] private bool _isRefreshing;
    /// <summary>
    /// Each Has* flag is set together with the strings it shows, and is set false when its source
    /// is empty or fails.
    /// </summary>
    [ObservableProperty] private bool _hasNewsPreview;
    [ObservableProperty] private string _newsHeadline = "";
    [ObservableProperty] private string _newsTimeStr = "";
    [ObservableProperty] private bool _hasAnalysisPreview;
    [ObservableProperty] private string _analysisPreviewStr = "";
    [ObservableProperty] private bool _hasCopyPreview;
    [ObservableProperty] private string _copyPreviewStr = "";
    [ObservableProperty] private bool _hasCopyBadge;
    [ObservableProperty] private string _copyBadgeStr = "";
    [ObservableProperty] private bool _hasSocialPreview;
    [ObservableProperty] private string _socialPostAuthor = "";
    [ObservableProperty] private string _socialPostSnippet = "";
    [ObservableProperty] private string _socialPostTimeStr = "";
    [ObservableProperty] private bool _hasSocialBadge;
    [ObservableProperty] private string _socialBadgeStr = "";

    public HubViewModel(ApiService api, HubLicenseService lic)
    {
        _api = api;
        _lic = lic;
        // Both properties are raised on any license change, because one event may affect either
        // feature.
        _lic.Changed += () => { OnPropertyChanged(nameof(CopyEnabled)); OnPropertyChanged(nameof(SocialEnabled)); };
        ThemeService.Register(this);
    }

    /// <summary>
    /// Queried on every read rather than cached, so it always reflects the current license state.
    /// </summary>
    public bool CopyEnabled => _lic.Has("copy-trading");
    public bool SocialEnabled => _lic.Has("social-trading");

    [RelayCommand]
    private Task OpenExplore() =>
        Shell.Current.GoToAsync("//dashboard/explore/calendar");

    [RelayCommand]
    private Task OpenNews() =>
        Shell.Current.GoToAsync("news");

    [RelayCommand]
    private Task OpenAnalysis() =>
        Shell.Current.GoToAsync("analysis");

    [RelayCommand]
    private Task OpenCopy()
    {
        // When the feature is off, an alert titled with the localized section name is shown
        // instead of navigating.
        if (!CopyEnabled) return ShowFeatureOffAsync(Loc.T("nav.copy"));
        return Shell.Current.GoToAsync("copy");
    }

    [RelayCommand]
    private Task OpenSocial()
    {
        if (!SocialEnabled) return ShowFeatureOffAsync(Loc.T("nav.social"));
        return Shell.Current.GoToAsync("social");
    }

    private static Task ShowFeatureOffAsync(string title) =>
        Shell.Current.DisplayAlert(title, Loc.T("hubLic.featureOff"), Loc.T("common.ok"));

    /// <summary>
    /// Computed from the collection, which does not notify this property, so the explore loader
    /// raises it by hand after each change.
    /// </summary>
    public bool HasExplorePreview => ExplorePreview.Count > 0;

    [RelayCommand]
    public async Task LoadPreviewsAsync()
    {
        // A call made while a refresh is in flight returns at once instead of starting a second
        // round of requests.
        if (IsRefreshing) return;
        IsRefreshing = true;
        try
        {
            // Each loader catches its own exceptions, so one failing source hides only its preview
            // while the others still update.
            await Task.WhenAll(
                LoadExplorePreviewAsync(),
                LoadNewsPreviewAsync(),
                LoadAnalysisPreviewAsync(),
                LoadCopyPreviewAsync(),
                LoadSocialPreviewAsync());
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private async Task LoadExplorePreviewAsync()
    {
        try
        {
            var data = await _api.GetEconomicAsync("today");
            // Takes the first two events in the order the API returns them, and materializes them
            // before switching threads.
            var top = data.Take(2)
                .Select(e => new HubEventRow
                {
                    TimeStr = e.Time,
                    Title = e.Event,
                    Importance = e.Importance,
                })
                .ToArray();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ExplorePreview.Clear();
                foreach (var t in top) ExplorePreview.Add(t);
                OnPropertyChanged(nameof(HasExplorePreview));
            });
        }
        catch
        {
            // Clears any earlier rows so that stale events are not shown after a failed fetch.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ExplorePreview.Clear();
                OnPropertyChanged(nameof(HasExplorePreview));
            });
        }
    }

    private async Task LoadNewsPreviewAsync()
    {
        try
        {
            var list = await _api.GetNewsAsync(take: 1);
            // An empty list gives null here, which hides the news preview.
            var latest = list.FirstOrDefault();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (latest == null)
                {
                    HasNewsPreview = false;
                    return;
                }

                NewsHeadline = latest.Subject;
                // PublishedAt is formatted as stored, with no time zone conversion.
                NewsTimeStr = latest.PublishedAt.ToString("yyyy-MM-dd HH:mm");
                HasNewsPreview = true;
            });
        }
        catch
        {
            MainThread.BeginInvokeOnMainThread(() => { HasNewsPreview = false; });
        }
    }

    private async Task LoadAnalysisPreviewAsync()
    {
        try
        {
            // The window covers the 30 days ending now in UTC.
            var to = DateTime.UtcNow;
            var from = to.AddDays(-30);
            var rep = ReportMath.SplitHistory(await _api.GetHistoryAsync(from, to));
            if (rep.Deals.Count == 0)
            {
                MainThread.BeginInvokeOnMainThread(() => { HasAnalysisPreview = false; });
                return;
            }

            var tot = ReportMath.ComputeTotals(rep.Deals);
            // The verdict follows the sign of NetAfterFees: above zero is up, below zero is down,
            // and exactly zero is flat.
            var verdict = tot.NetAfterFees > 0 ? Loc.T("hub.analysisUp")
                : tot.NetAfterFees < 0 ? Loc.T("hub.analysisDown")
                : Loc.T("hub.analysisFlat");
            var str = Loc.T("hub.analysisPreview",
                ("n", tot.Trades.ToString()),
                ("verdict", verdict));

            MainThread.BeginInvokeOnMainThread(() =>
            {
                AnalysisPreviewStr = str;
                HasAnalysisPreview = true;
            });
        }
        catch
        {
            MainThread.BeginInvokeOnMainThread(() => { HasAnalysisPreview = false; });
        }
    }

    private async Task LoadCopyPreviewAsync()
    {
        try
        {
            var masters = await _api.GetCopyMastersAsync();
            // A null master list hides both the preview and the badge, and the history is not
            // fetched.
            if (masters == null)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    HasCopyPreview = false;
                    HasCopyBadge = false;
                });
                return;
            }

            // A null history becomes an empty array, which gives an unread count of zero.
            var attempts = (await _api.GetCopyHistoryAsync(limit: 50)) ?? Array.Empty<CopyAttempt>();
            long lastSeen = CopyNotifyPrefs.LastSeenMs(_api.CurrentLogin);
            // Counts attempts that were not copied and are newer than the last-seen time for this
            // login, among the latest 50. With lastSeen=1000 and uncopied attempts at 900 and
            // 1200, unread is 1.
            int unread = attempts.Count(a => !a.Copied && a.TimeMs > lastSeen);

            // Masters with no LifetimeReturn are skipped. If several share the highest return, the
            // first in list order wins.
            var top = masters.Where(m => m.LifetimeReturn != null)
                             .OrderByDescending(m => m.LifetimeReturn)
                             .FirstOrDefault();
            // Even with no master to preview, the unread badge is still updated.
            if (top == null)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    HasCopyPreview = false;
                    CopyBadgeStr = unread.ToString();
                    HasCopyBadge = unread > 0;
                });
                return;
            }

            // An empty name falls back to "#" plus the login.
            var name = string.IsNullOrEmpty(top.Name) ? $"#{top.Login}" : top.Name;
            double ret = top.LifetimeReturn!.Value;
            // A sign is added for zero and above. For example, 3.456 gives "+3.5%", -2.04 gives
            // "-2.0%" and 0 gives "+0.0%". F1 uses the current culture's decimal separator.
            var retStr = (ret >= 0 ? "+" : "") + ret.ToString("F1") + "%";

            MainThread.BeginInvokeOnMainThread(() =>
            {
                CopyPreviewStr = name + " " + retStr;
                HasCopyPreview = true;
                CopyBadgeStr = unread.ToString();
                HasCopyBadge = unread > 0;
            });
        }
        catch
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                HasCopyPreview = false;
                HasCopyBadge = false;
            });
        }
    }

    private async Task LoadSocialPreviewAsync()
    {
        try
        {
            // The badge is updated before the feed is fetched. If this call throws, the catch only
            // hides the post preview, so the badge keeps its earlier values.
            var unread = await _api.GetDmUnreadAsync();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                int total = unread?.Total ?? 0;
                // A total of 12 shows "9+" and 9 shows "9". A null response counts as 0, which
                // hides the badge.
                SocialBadgeStr = total > 9 ? "9+" : total.ToString();
                HasSocialBadge = total > 0;
            });

            var feed = await _api.GetSocialFeedAsync("all", limit: 5);
            // Picks the first of up to five posts whose text is not blank. A null feed gives null,
            // which hides the preview.
            var post = feed?.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.Text));

            if (post == null)
            {
                MainThread.BeginInvokeOnMainThread(() => { HasSocialPreview = false; });
                return;
            }

            var author = SocialFormat.AuthorName(post.Author);
            var snippet = post.Text;
            var timeStr = SocialFormat.RelativeTime(post.TimeMs);

            MainThread.BeginInvokeOnMainThread(() =>
            {
                SocialPostAuthor = author;
                SocialPostSnippet = snippet;
                SocialPostTimeStr = timeStr;
                HasSocialPreview = true;
            });
        }
        catch
        {
            MainThread.BeginInvokeOnMainThread(() => { HasSocialPreview = false; });
        }
    }

    /// <summary>
    /// Re-adds the same row objects so that views bound to the collection re-render them. The count
    /// does not change, so HasExplorePreview is not raised.
    /// </summary>
    public void RefreshThemeColors()
    {
        if (ExplorePreview.Count == 0) return;
        var snapshot = ExplorePreview.ToArray();
        ExplorePreview.Clear();
        foreach (var t in snapshot) ExplorePreview.Add(t);
    }
}
