using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using DorlaZo.Mobile.Views;

namespace DorlaZo.Mobile.Services
{
    /// <summary>
    /// Tenant-wide licence awareness for the backoffice app:
    ///   - the notice overlay when the hub is licensed but not serving
    ///     (suspended / pending / cancelled / expired),
    ///   - entitlement for the feature-dependent screens,
    ///   - the tenant branding.
    ///
    /// Missing licence data means the app is treated as unlicensed.
    /// </summary>
    public sealed class HubLicenseService
    {
        public ApiService.HubLicenseDto Data { get; private set; }
        public bool Loaded { get; private set; }

        /// <summary>"unlicensed" | "legacy" | "licensed"; missing data == unlicensed.</summary>
        public string Mode => Data?.Mode ?? "unlicensed";

        /// <summary>active | grace | suspended | pending | cancelled | expired | none.</summary>
        public string State => Data?.State ?? "unlicensed";

        /// <summary>State counts as serving.</summary>
        public bool Serving => Mode == "unlicensed" || State is "active" or "grace";
        public bool Suspended => State == "suspended";

        /// <summary>
        /// Entitlement: is a feature allowed right now? A licensed hub that is not
        /// serving yields nothing (the notice overlay owns the presentation);
        /// legacy/unlicensed behaviour is unchanged.
        /// </summary>
        public bool Has(string feature)
        {
            // Unlicensed grants every feature; a missing feature list denies all.
            if (Mode == "unlicensed") return true;
            if (!Serving) return false;
            return Data?.Features?.Contains(feature) == true;
        }

        public event Action Changed;

        public ApiService.HubBrandingDto Branding { get; private set; }

        /// <summary>Custom tenant brand name; null when none is set.</summary>
        public string BrokerName
        {
            get
            {
                var name = Branding?.BrokerName;
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
        }

        private readonly ApiService _api;
        private Timer _timer;
        private int _refreshing;
        private int _brandingTried;
        private const int RefreshIntervalMs = 60_000;
        private const int MinRefreshGapMs = 15_000;
        /// <summary>
        /// Starting one gap in the past lets the first non-forced Poke fetch: TickCount64 is at
        /// least 0, so 0 - (-15000) = 15000, which is not under the 15000 gap.
        /// </summary>
        private long _lastFetchAt = -MinRefreshGapMs;
        private HubLicenseNoticePage _notice;

        public HubLicenseService(ApiService api)
        {
            _api = api;
        }

        public async Task EnsureBrandingAsync()
        {
            // After a successful load, branding is never fetched again.
            if (Interlocked.Exchange(ref _brandingTried, 1) == 1) return;
            var b = await _api.GetBrandingAsync();
            // Clearing the flag on failure lets the next refresh retry.
            if (b == null) { Interlocked.Exchange(ref _brandingTried, 0); return; }
            Branding = b;
            // Fire Changed even before a licence fetch lands so listeners
            // pick up the resolved branding.
            MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
        }

        public void Start()
        {
            if (_timer != null) return;
            _ = EnsureBrandingAsync();
            _ = RefreshAsync(force: true);
            // The first tick waits a full interval because a forced fetch was just started.
            _timer = new Timer(_ => _ = RefreshAsync(force: true), null, RefreshIntervalMs, RefreshIntervalMs);
        }

        /// <summary>
        /// Page-appear hook: fetch now unless data was fetched within the
        /// minimum gap; otherwise just re-evaluate the notice.
        /// </summary>
        public void Poke()
        {
            _ = RefreshAsync(force: false);
        }

        private async Task RefreshAsync(bool force)
        {
            if (!force && Environment.TickCount64 - Interlocked.Read(ref _lastFetchAt) < MinRefreshGapMs)
            {
                // Fresh-enough data: skip the fetch but still re-evaluate, in
                // case the notice predicate flipped since the last evaluation.
                MainThread.BeginInvokeOnMainThread(Evaluate);
                return;
            }
            // One fetch at a time; an overlapping caller returns without evaluating, and the
            // running fetch evaluates when done.
            if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
            try
            {
                // Stamped before the request, so a failed fetch still holds off non-forced pokes
                // for 15 s; only the timer retries sooner.
                Interlocked.Exchange(ref _lastFetchAt, Environment.TickCount64);
                var data = await _api.GetHubLicenseAsync();
                // A null response keeps the previous data rather than clearing it.
                if (data != null) Data = data;
                // Set even when the first fetch fails; with no data Mode is unlicensed, so no
                // notice shows.
                Loaded = true;
                _ = EnsureBrandingAsync();
            }
            finally
            {
                Interlocked.Exchange(ref _refreshing, 0);
            }
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Changed?.Invoke();
                Evaluate();
            });
        }

        /// <summary>
        /// Show/dismiss the full-screen notice: shown once loaded while a token
        /// exists and the licensed hub fails to serve; dismissed once it serves
        /// again or the user logs out.
        /// </summary>
        private void Evaluate()
        {
            var shell = Shell.Current;
            if (shell == null) return;

            // Without a token no notice is shown, and an open one is dismissed.
            bool show = Loaded && _api.HasToken && Mode == "licensed" && !Serving;
            try
            {
                if (show)
                {
                    // A notice that navigation took off the modal stack is put back.
                    if (_notice == null || !shell.Navigation.ModalStack.Contains(_notice))
                    {
                        _notice ??= new HubLicenseNoticePage(this);
                        shell.Navigation.PushModalAsync(_notice, animated: true);
                    }
                    else
                    {
                        // The notice already open is updated in place instead of stacking a second
                        // modal.
                        _notice.Apply(this);
                    }
                }
                else if (_notice != null)
                {
                    // The field is cleared before popping so a later evaluation cannot pop the
                    // same page twice.
                    var page = _notice;
                    _notice = null;
                    // Never un-cover the login page: if a logout raced the check,
                    // the modal may already be gone (or the app logged out and
                    // re-logged meanwhile) -> just forget the reference.
                    if (shell.Navigation.ModalStack.Contains(page))
                        shell.Navigation.PopModalAsync(animated: true);
                }
            }
            catch
            {
                _notice = null; // modal-stack race; harmless, re-evaluated on next Changed
            }
        }
    }
}
