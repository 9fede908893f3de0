/*
 * Builds the copy-trading block of the portfolio from several API calls. RefreshAsync loads
 * subscriptions, copy-attempt history, follower fee states, the copy profile, 90 days of closed
 * orders and the current open orders. It then matches each master's copied tickets against closed
 * profits to get a realized total per subscription. The rows, bars and summary strings are applied
 * together on the main thread. The computed Empty/Has/Height properties are raised by hand at the
 * end, because none of their inputs notify them. PortfolioSubRow wraps one subscription with its
 * realized figure and formats it for display.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Controls;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using System.Collections.ObjectModel;

namespace DorlaZo.Mobile.ViewModels
{
    /// <summary>
    /// The Portfolio tab's copy-trading block: the copies I run (each master subscription,
    /// with my realized return and live P&amp;L), the copy return per master against my own
    /// balance, and — when I'm a master — who copies me.
    /// </summary>
    public partial class SocialPortfolioViewModel : ObservableObject
    {
        private readonly ApiService _api;
        private readonly DashboardViewModel _dashboard;

        public SocialPortfolioViewModel(ApiService api, DashboardViewModel dashboard)
        {
            _api = api;
            _dashboard = dashboard;
        }

        public ObservableCollection<PortfolioSubRow> ICopy { get; } = new();
        /// <summary>
        /// Stays false until the first refresh sets Loaded, so the empty state cannot show while
        /// data is still loading.
        /// </summary>
        public bool ICopyEmpty => Loaded && ICopy.Count == 0;

        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private bool _loaded;

        [ObservableProperty] private string _subsCountStr = "0";
        [ObservableProperty] private string _totalRealizedStr = "—";
        [ObservableProperty] private Color _totalRealizedColor = Colors.Gray;
        [ObservableProperty] private string _totalLiveStr = "—";
        [ObservableProperty] private Color _totalLiveColor = Colors.Gray;

        // Per-master copy return vs my own balance
        public ObservableCollection<BarChartItem> ReturnPerMasterBars { get; } = new();
        public bool HasReturnBars => ReturnPerMasterBars.Count > 0;
        /// <summary>
        /// Each bar gets 26 units of height, with a floor of 30; for example, 3 masters give 78 and
        /// an empty chart gives 30.
        /// </summary>
        public double ReturnBarsHeight => Math.Max(30, ReturnPerMasterBars.Count * 26);
        [ObservableProperty] private bool _incomplete;
        [ObservableProperty] private bool _capitalUnknown;

        // As master
        public ObservableCollection<PortfolioFollowerRow> CopyingMe { get; } = new();
        /// <summary>
        /// Requires fees to have loaded, so a failed fee request shows as missing data rather than
        /// as an empty follower list.
        /// </summary>
        public bool CopyingMeEmpty => Loaded && IsMaster && !FeesMissing && CopyingMe.Count == 0;
        public ObservableCollection<BarChartItem> ProfitPerFollowerBars { get; } = new();
        public bool HasFollowerBars => ProfitPerFollowerBars.Count > 0;
        public double FollowerBarsHeight => Math.Max(30, ProfitPerFollowerBars.Count * 26);
        [ObservableProperty] private bool _isMaster;
        /// The fee endpoint failed (offline / error) — "can't load" must not read as
        /// "no followers".
        [ObservableProperty] private bool _feesMissing;

        [RelayCommand]
        private Task OpenProfile(long login)
        {
            // Logins of zero or below skip navigation and return an already completed task.
            if (login <= 0) return Task.CompletedTask;
            return Shell.Current.GoToAsync($"socialprofile?login={login}");
        }

        [RelayCommand]
        public async Task RefreshAsync()
        {
            // IsLoading is reset in the finally block even when an API call throws, though the
            // exception still reaches the command. The UI update is only posted, not awaited, so
            // IsLoading can turn false just before the lists change.
            IsLoading = true;
            try
            {
                // Null responses become empty arrays so the loops below need no null checks. The
                // fee result is kept as null because null means the request failed.
                var subs = await _api.GetCopySubscriptionsAsync() ?? Array.Empty<CopySubscription>();
                var attempts = await _api.GetCopyHistoryAsync(1000) ?? Array.Empty<CopyAttempt>();
                var feeStates = await _api.GetCopyFeesAsync();           // null = couldn't load
                var profile = await _api.GetCopyProfileAsync();

                // Closed history (90d) resolves each copy ticket's realized profit; open
                // orders tell us a ticket is genuinely still live rather than unresolved.
                var now = DateTime.UtcNow;
                var historyOrders = await _api.GetHistoryAsync(now.AddDays(-90), now);
                var openOrders = await _api.GetOpenOrdersAsync();
                var my = _api.CurrentLogin;

                // Tickets of copied opens, per master, from the attempt history
                var ticketsByMaster = new Dictionary<long, HashSet<long>>();
                foreach (var a in attempts)
                {
                    // Only successfully copied "open" actions that carry a ticket count. The
                    // HashSet collapses any repeated ticket for the same master.
                    if (!a.Copied || a.Ticket is not { } t || a.Action != "open") continue;
                    if (!ticketsByMaster.TryGetValue(a.Master, out var set))
                        ticketsByMaster[a.Master] = set = new HashSet<long>();
                    set.Add(t);
                }

                // Only closed Buy/Sell rows count, and history rows that share a ticket have their
                // profits summed into one entry.
                var closedProfit = historyOrders
                    .Where(o => (o.Type is "Buy" or "Sell") && o.CloseTime != null)
                    .GroupBy(o => (long)o.Ticket)
                    .ToDictionary(g => g.Key, g => g.Sum(o => o.Profit));
                var openTickets = openOrders.Select(o => (long)o.Ticket).ToHashSet();
                // ownStart is the denominator for every per-master percentage below. A value that
                // is not positive disables those bars.
                var ownStart = ReportMath.OpeningBalance(ReportMath.SplitHistory(historyOrders),
                    _dashboard.Account?.Balance);

                var up = Tok.Get("Up", "#26D0A5");
                var down = Tok.Get("Down", "#FF5D6C");
                var muIn = Tok.Get("Muted2", "#606E86");

                // Collection and property changes are made on the main thread because the UI is
                // bound to them.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ICopy.Clear();
                    ReturnPerMasterBars.Clear();
                    bool incomplete = false;
                    double totalRealized = 0;
                    double? totalLive = null;

                    foreach (var s in subs)
                    {
                        double realized = 0;
                        bool unresolved = false;
                        // A ticket found in closed history adds its profit. A ticket that is
                        // neither closed nor open leaves the row unresolved, for example when it
                        // closed before the 90-day window.
                        if (ticketsByMaster.TryGetValue(s.Master, out var set))
                            foreach (var ticket in set)
                            {
                                if (closedProfit.TryGetValue(ticket, out var p)) realized += p;
                                else if (!openTickets.Contains(ticket)) unresolved = true;
                            }
                        incomplete |= unresolved;
                        totalRealized += realized;
                        // totalLive stays null when no subscription reports a live P&L, which
                        // shows as "—"; otherwise only the reported values are summed.
                        if (s.LivePnl is { } lp) totalLive = (totalLive ?? 0) + lp;

                        ICopy.Add(new PortfolioSubRow(s, realized, unresolved));

                        if (ownStart > 0)
                        {
                            // Example: realized 50 against an opening balance of 1000 gives 5,
                            // shown as "+5.00%".
                            var pct = realized / ownStart * 100;
                            ReturnPerMasterBars.Add(new BarChartItem
                            {
                                Label = string.IsNullOrEmpty(s.MasterName) ? $"#{s.Master}" : s.MasterName,
                                Value = pct,
                                ValueText = (pct >= 0 ? "+" : "") + pct.ToString("F2") + "%"
                            });
                        }
                    }

                    Incomplete = incomplete;
                    // Flags that bars were skipped because the opening balance was not positive;
                    // with no subscriptions, nothing is flagged.
                    CapitalUnknown = subs.Length > 0 && !(ownStart > 0);
                    SubsCountStr = subs.Length.ToString();
                    // The trailing " *" marks a total that leaves out at least one unresolved
                    // ticket.
                    TotalRealizedStr = (totalRealized >= 0 ? "+" : "") + totalRealized.ToString("F2")
                        + (incomplete ? " *" : "");
                    TotalRealizedColor = totalRealized >= 0 ? up : down;
                    TotalLiveStr = totalLive is { } tl ? (tl >= 0 ? "+" : "") + tl.ToString("F2") : "—";
                    // With no live P&L at all, the muted colour is used instead of up/down.
                    TotalLiveColor = totalLive is { } l ? (l >= 0 ? up : down) : muIn;

                    IsMaster = profile?.IsMaster ?? false;
                    // Fee rows are cleared either way, and FeesMissing tells the view whether an
                    // empty list means failure.
                    FeesMissing = feeStates == null;
                    CopyingMe.Clear();
                    ProfitPerFollowerBars.Clear();
                    if (feeStates != null)
                    {
                        // Only my own masters (the endpoint also returns managers' rows);
                        // Master 0 = unscoped trust
                        foreach (var s in feeStates
                                     .Where(r => r.Master == my || r.Master == 0)
                                     .OrderByDescending(r => r.CumProfit))
                        {
                            CopyingMe.Add(new PortfolioFollowerRow(s));
                            ProfitPerFollowerBars.Add(new BarChartItem
                            {
                                Label = s.Follower.ToString(),
                                Value = s.CumProfit,
                                ValueText = (s.CumProfit >= 0 ? "+" : "") + s.CumProfit.ToString("F2")
                            });
                        }
                    }

                    Loaded = true;
                    // These getters read Loaded, IsMaster, FeesMissing and collection counts, none
                    // of which raise these names, so they are raised here after everything is set.
                    OnPropertyChanged(nameof(ICopyEmpty));
                    OnPropertyChanged(nameof(CopyingMeEmpty));
                    OnPropertyChanged(nameof(HasReturnBars));
                    OnPropertyChanged(nameof(ReturnBarsHeight));
                    OnPropertyChanged(nameof(HasFollowerBars));
                    OnPropertyChanged(nameof(FollowerBarsHeight));
                });
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    /// One copy subscription (a leader) with my realized return and live P&amp;L.
    public class PortfolioSubRow
    {
        private readonly CopySubscription _s;
        public PortfolioSubRow(CopySubscription s, double realized, bool incomplete)
        {
            _s = s;
            Realized = realized;
            Incomplete = incomplete;
        }

        public long Master => _s.Master;
        /// <summary>
        /// Falls back to "#" plus the master login when no name is set, which matches the chart
        /// labels above.
        /// </summary>
        public string MasterName => string.IsNullOrEmpty(_s.MasterName) ? $"#{_s.Master}" : _s.MasterName;
        public string LoginStr => $"#{_s.Master}";

        public Color AvatarColor => CopyAvatar.ColorFor(_s.Master);
        public string AvatarText => CopyAvatar.Initial(MasterName);

        /// <summary>
        /// Any sizing value other than "fixed" or "multiplier" is shown as proportional.
        /// </summary>
        public string SizingLine => _s.Sizing switch
        {
            "fixed" => $"{Loc.T("copy.sub.fixed")} · {_s.Value:F2}",
            "multiplier" => $"{Loc.T("copy.sub.multiplier")} · ×{_s.Value:G}",
            _ => Loc.T("copy.sub.proportional")
        };

        public string OpenCopiesStr => _s.OpenCopies.ToString();

        public string LivePnlStr => _s.LivePnl is { } p ? (p >= 0 ? "+" : "") + p.ToString("F2") : "—";
        /// <summary>
        /// Muted when the live P&amp;L is absent, otherwise up or down colour by sign, with zero
        /// counted as up.
        /// </summary>
        public Color LivePnlColor => _s.LivePnl is not { } p ? Tok.Get("Muted2", "#606E86")
            : (p >= 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C"));

        public double Realized { get; }
        public bool Incomplete { get; }
        /// <summary>
        /// Only the plus sign is added because negatives already format with a minus; for example,
        /// -12.3 with Incomplete set becomes "-12.30 *".
        /// </summary>
        public string RealizedStr => (Realized >= 0 ? "+" : "") + Realized.ToString("F2") + (Incomplete ? " *" : "");
        public Color RealizedColor => Realized >= 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C");
    }
}
