using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DorlaZo.Mobile.Models;

namespace DorlaZo.Mobile.Services;

public sealed class TicketPageDto
{
    public int Total { get; set; }
    public int Offset { get; set; }
    public int Limit { get; set; }
    /// <summary>
    /// HasMore is taken as sent and is not recomputed from Total, Offset and Limit.
    /// </summary>
    public bool HasMore { get; set; }
    /// <summary>
    /// Items defaults to an empty array, so a page whose items are missing from the JSON still
    /// enumerates as zero entries.
    /// </summary>
    public SupportTicket[] Items { get; set; } = Array.Empty<SupportTicket>();
}

/// <summary>One price ladder line — a level and the total volume resting there.</summary>
public sealed class BookLevelDto
{
    public double Price { get; set; }
    public double Volume { get; set; }
}

/// <summary>
/// A level-2 snapshot for one symbol — the venues' actual resting limit
/// orders, best price first on each side. Empty ladders are normal when the
/// venue publishes no book (FX spot, indices, most CFDs): price still flows
/// normally, so the terminal shows "no market depth" rather than failing
/// (docs 09 T2).
/// </summary>
public sealed class BookSnapshotDto
{
    public string Symbol { get; set; } = "";
    public List<BookLevelDto> Bids { get; set; } = new();
    public List<BookLevelDto> Asks { get; set; } = new();

    /// <summary>
    /// Both ladders start as empty lists rather than null, so callers can iterate them without
    /// checking.
    /// </summary>
    public static BookSnapshotDto Empty(string symbol) => new() { Symbol = symbol };
}

/// <summary>
/// What the terminal needs to validate an order before sending it —
/// digits for price rounding, lot step/min/max for volume, stops and
/// freeze levels in points, and the contract math (XAU: 100 oz/lot,
/// BTC: 1) for margin and P/L.
/// </summary>
public sealed class SymbolSpecDto
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string BaseCurrency { get; set; } = "";
    public string QuoteCurrency { get; set; } = "";
    public string Category { get; set; } = "";
    public string Path { get; set; } = "";
    
    public int Digits { get; set; }
    public double Point { get; set; }
    public double Spread { get; set; }
    public double StopsLevel { get; set; }
    public double FreezeLevel { get; set; }
    public double ContractSize { get; set; }
    public double MinLot { get; set; }
    public double MaxLot { get; set; }
    public double LotStep { get; set; }
    public double SwapLong { get; set; }
    public double SwapShort { get; set; }

    // Extended Properties
    public string? Isin { get; set; }
    public string? MarginCurrency { get; set; }
    /// <summary>
    /// The extended fields are nullable, so an absent value stays distinguishable from a real zero.
    /// </summary>
    public double? TickValue { get; set; }
    public double? TickSize { get; set; }
    public double? VolumeLimit { get; set; }
    public double? MarginInitial { get; set; }
    public double? MarginMaintenance { get; set; }
    public double? MarginHedged { get; set; }
    public int? SwapMode { get; set; }
    public int? Swap3Day { get; set; }
    public int? SwapYearDays { get; set; }
    public int? TradeMode { get; set; }
    public int? ExecutionMode { get; set; }
    public int? CalcMode { get; set; }
    public bool? SpreadFloating { get; set; }
    public string? ExpirationTime { get; set; }

    // Session Quote/Trade times
    public List<SymbolSessionDto>? SessionsQuotes { get; set; }
    public List<SymbolSessionDto>? SessionsTrades { get; set; }

    // Commissions
    public List<SymbolCommissionDto>? Commissions { get; set; }
}

public sealed class SymbolSessionDto
{
    public int Day { get; set; }
    public string From { get; set; } = "";
    public string To { get; set; } = "";
}

public sealed class SymbolCommissionDto
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Path { get; set; } = "";
    public List<SymbolCommissionTierDto>? Tiers { get; set; }
}

public sealed class SymbolCommissionTierDto
{
    public int Mode { get; set; }
    public int Type { get; set; }
    public double Value { get; set; }
    public double Minimal { get; set; }
    public double Maximal { get; set; }
    public string Currency { get; set; } = "";
    public double RangeFrom { get; set; }
    public double RangeTo { get; set; }
}

/// <summary>
/// The admin's performance read over a date window. The two counts are
/// the report's columns; the average is null when the window has no
/// reply in it, so the dashboard shows a dash instead of a zero that
/// would read as "everyone was instantly helped".
/// </summary>
public sealed class TicketStatsDto
{
    public int TicketsCount { get; set; }
    public int TicketsWithReplyCount { get; set; }

    /// <summary>
    /// Average milliseconds from ticket creation to the first agent reply.
    /// Null means "no replies in this window", not a fast desk.
    /// </summary>
    public long? AverageResponseTimeMs { get; set; }
}
public class BiometricService
{
    const string EnabledKey = "biometric_signin_enabled";

    public async Task<bool> IsAvailableAsync()
    {
        try
        {
            return await Plugin.Fingerprint.CrossFingerprint.Current.GetAvailabilityAsync()
                   == Plugin.Fingerprint.Abstractions.FingerprintAvailability.Available;
        }
        catch { return false; }
    }

    public Task<bool> IsEnabledAsync()
        => Task.FromResult(Preferences.Default.Get(EnabledKey, false));

    public async Task<bool> AuthenticateAsync(string? reason = null)
    {
        // This checks availability first, so a device without enrolled biometrics returns false
        // without ever showing a prompt.
        if (!await IsAvailableAsync()) return false;
        try
        {
            var cfg = new Plugin.Fingerprint.Abstractions.AuthenticationRequestConfiguration(
                "QuaroTo Trader", reason ?? Loc.T("login.biometricReason"))
            {
                AllowAlternativeAuthentication = true,
                CancelTitle = Loc.T("common.cancel")
            };
            var r = await Plugin.Fingerprint.CrossFingerprint.Current.AuthenticateAsync(cfg);
            return r.Authenticated;
        }
        catch { return false; }
    }

    // The opt-in: only valid after a password sign-in (the vault holds the
    // key), so turning it on always proves the user first.
    public async Task<bool> EnableAsync()
    {
        if (!await IsAvailableAsync()) return false;
        if (!await AuthenticateAsync(Loc.T("login.biometricEnableReason"))) return false;
        // The flag is stored only after a successful prompt. Disable removes the key entirely, so
        // IsEnabledAsync goes back to its default of false.
        Preferences.Default.Set(EnabledKey, true);
        return true;
    }

    public void Disable() => Preferences.Default.Remove(EnabledKey);
}
/// <summary>
/// Where the trade terminal's own HTML comes from (Docs 09 T1) — the chart
/// library, the chart page, and the indicator/drawing engines, bundled with
/// the app instead of fetched from a CDN.
///
/// That is the refactor's second standing failure fixed: the terminal used
/// to live in one string literal spread over three C# files, so every
/// change was a small crash. Now it is real files that ship as assets and
/// mirror to the device cache untransformed — WebView.Source takes a
/// FileSource so the mirrored copy loads as file:// and still gets relative
/// URLs, which is the whole reason the old network path had to be abandoned.
/// No network means nothing: the terminal loads the same way offline.
/// </summary>
public static class ChartAssets
{
    // Bundled next to chart.html at the assets root by the maui-asset glob
    // in VELNODEX.Mobile.csproj.
    static readonly string[] Files =
        { "chart.html", "chart.js", "indicators.js", "drawings.js", "lightweight-charts.js" };

    /// <summary>Serializes the mirror to one caller at a time. Two callers
    /// racing the copy loop (first paint and the background offline prewarm)
    /// is how a half-written chart.html survives past the completeness check.
    /// Checking again after the lock makes the loser's call a plain skip,
    /// not a rewrite under the winner's feet.</summary>
    static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// The mirror lives in the cache directory, so the OS may clear it. EnsureAsync then re-creates
    /// the folder and, with the stamp gone, copies everything again.
    /// </summary>
    static string Dir => Path.Combine(FileSystem.CacheDirectory, "chart");
    static string StampFile => Path.Combine(Dir, ".version");

    /// <summary>
    /// Mirrors the bundled assets into the cache (re-copies only when the
    /// app build changed) and returns the chart page's path. Idempotent and
    /// cheap after the first call.
    ///
    /// Both the copy-all and the stamp sit inside the terminal boundary: if
    /// an existing asset is locked, one file may copy and the next throws
    /// IOException. That used to escape and crash the Activity; now, when
    /// the target already exists, this pass keeps the old copy and leaves
    /// the stamp untouched so the next launch redoes the swap.
    /// </summary>
    public static async Task<string> EnsureAsync()
    {
        var page = Path.Combine(Dir, "chart.html");
        var stamp = AppInfo.Current.VersionString + "+" + AppInfo.Current.BuildString
            // The app-v stamp only changes when the bundled CONTENT changes, not
            // on every edit during dev — and a warm cache goes through the early-out
            // below without reading the bundle at all. So a dev edit never reached
            // the mirrored files. The assembly MVID changes on every rebuild, so
            // folding it in makes dev edits land without bumping the display
            // version; it is constant for IL-only changes in CI (deterministic
            // build), so release cache stability is untouched.
            + "+" + typeof(ChartAssets).Assembly.ManifestModule.ModuleVersionId.ToString("N");

        // The lock is taken after the stamp is computed but before anything is checked. This lets
        // a second caller that was waiting see the winner's stamp and skip the copy.
        await Gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Dir);
            // The fast path needs three things: a stamp file, a stamp that matches this build, and
            // every asset present. Losing any one of them forces a full re-copy.
            if (File.Exists(StampFile) && File.ReadAllText(StampFile) == stamp
                && Array.TrueForAll(Files, n => File.Exists(Path.Combine(Dir, n))))
                return page;

            var allCopied = true;
            foreach (var name in Files)
            {
                var target = Path.Combine(Dir, name);
                try
                {
                    using var src = await FileSystem.OpenAppPackageFileAsync(name);
                    // File.Create truncates an existing file, so every copy pass fully overwrites
                    // the mirror.
                    using var dst = File.Create(target);
                    await src.CopyToAsync(dst);
                }
                catch (IOException) when (File.Exists(target)) { allCopied = false; }
            }

            // The stamp is written only when every file copied. After a partial copy the stamp
            // stays old, so the next call tries the whole set again.
            if (allCopied)
            {
                // If the stamp write fails, the only effect is another copy pass on the next call.
                try { File.WriteAllText(StampFile, stamp); }
                catch (IOException) { }
            }
        }
        finally { Gate.Release(); }

        return page;
    }

    /// <summary>Writes boot state as a tiny script the shell loads with a
    /// normal &lt;script src=boot.js&gt; — zero string interpolation into
    /// markup, which is what the old `window.__BOOT={...}` replace was.</summary>
    public static async Task WriteBootAsync(string json)
    {
        Directory.CreateDirectory(Dir);
        // The JSON is written verbatim after "window.__BOOT = ", so the caller must pass a valid
        // JavaScript expression. The file is replaced on every call.
        await File.WriteAllTextAsync(Path.Combine(Dir, "boot.js"), "window.__BOOT = " + json + ";");
    }

    /// <summary>The bundled asset names, for the platform prewarmers.</summary>
    public static IReadOnlyList<string> AssetNames => Files;
}
/// <summary>
/// Per-device record of how far into the mirror-history screen the trader
/// has read, so the banner shows what arrived SINCE THEY LAST LOOKED
/// (Docs 07 §8) — the same anchoring the chat badge uses, here in
/// Preferences because one line per follower doesn't justify schema.
/// </summary>
public static class CopyNotifyPrefs
{
    const string KeyPrefix = "copy_notify_seen_";

    public static long LastSeenMs(long login) =>
        Preferences.Default.Get(KeyPrefix + login, 0L);

    // Only ever forward: reading the page must not un-count a newer
    // entry that arrived while the screen was open.
    public static void MarkSeen(long login, long ms)
    {
        // A timestamp that is equal or older is ignored. A login never seen before reads as 0, so
        // any positive time is stored the first time.
        if (ms > LastSeenMs(login))
            Preferences.Default.Set(KeyPrefix + login, ms);
    }
}
/// <summary>
/// Master→leg provenance for the trade-notification path (Docs 03 §6.7).
///
/// Resolution avoids depending on the master's exit deal SURVIVING in the
/// master's deal window: rather than look up a deal id → leg (which
/// silently fails the instant the master trades enough for that deal to
/// roll out), this fetches the recent copy/export ATTEMPTS and flips the
/// question around: for each copied attempt, look up the FOLLOWER's own
/// leg directly by its ticket (the ledger already returns the actual
/// placed ticket). One small short-lived cache.
///
/// The lead's master LOGIN sits in every line; the display NAME comes from
/// the attempt itself, backstopped by the follower's subscription record.
/// </summary>
public static class CopyProvenance
{
    // Short TTL is fine: this only drives a notification title, and a
    // stale hit shows an older lead name rather than no name.
    const int StaleMs = 60_000;

    public sealed record CopyOrigin(
        long Master, string MasterName, long? MasterTicket, string? Side,
        string Action, string Symbol, double MasterLots, double Lots,
        long? TimeMs, long Ticket);

    static Dictionary<long, CopyOrigin> _map = new();
    static long _builtAtMs;
    static Task? _inFlight;

    public static CopyOrigin? OriginOf(long ticket)
        => _map.TryGetValue(ticket, out var o) ? o : null;

    public static Task EnsureAsync(ApiService api)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A build timestamp of zero means never built, so the first call always builds. After a
        // successful build, calls within StaleMs (60,000 ms) return at once. For example, a build
        // at t=1,000,000 serves until t=1,059,999.
        if (_builtAtMs > 0 && now - _builtAtMs < StaleMs) return Task.CompletedTask;
        // Callers that arrive while a build runs share the same task instead of starting a second
        // fetch. Because BuildAsync clears _inFlight in finally, a failed build leaves the
        // timestamp unchanged, so the next call retries.
        return _inFlight ??= BuildAsync(api);
    }

    static async Task BuildAsync(ApiService api)
    {
        try
        {
            // Concurrently with the attempt history: the subscription record
            // already tells us who each subscription's master is — what the
            // subscribe flow wrote, true only while the master is still
            // subscribed, and it costs nothing.
            var attemptsTask = api.GetCopyHistoryAsync(1000);
            var subsTask = api.GetCopySubscriptionsAsync();
            // A null result from either call is treated as empty, so a missing history just
            // produces an empty map.
            var attempts = await attemptsTask ?? Array.Empty<CopyAttempt>();
            // Only subscriptions that carry a name are kept. When a master has several, the first
            // one wins, and GroupBy keeps duplicates from making ToDictionary throw.
            var memberNames = (await subsTask ?? Array.Empty<CopySubscription>())
                .Where(s => !string.IsNullOrEmpty(s.MasterName))
                .GroupBy(s => s.Master)
                .ToDictionary(g => g.Key, g => g.First().MasterName);

            var map = new Dictionary<long, CopyOrigin>();
            foreach (var a in attempts)
            {
                // Attempts that were not copied have no follower leg to link, so they are skipped.
                if (!a.Copied) continue;
                // Only legs that actually exist — `exported` attempts have a null Ticket
                // (the file-bridge path never creates a leg on the copier's account).
                if (a.Ticket is not { } ticket) continue;
                // Names come narrowest → broadest: the attempt's own master
                // name, the lead's live subscription record, and only then
                // blank — LabelOf then falls back to the login.
                var name = !string.IsNullOrEmpty(a.MasterName) ? a.MasterName
                    : memberNames.TryGetValue(a.Master, out var memberName) ? memberName
                    : "";
                // A missing side means an odd/manual log line, not a reason to
                // suppress the notification — worst case it reads "…closed 0.01"
                // without the verb.
                var candidate = new CopyOrigin(
                    a.Master, name, a.MasterTicket,
                    string.IsNullOrEmpty(a.Side) ? null : a.Side, a.Action, a.Symbol,
                    a.MasterLots, a.Lots, a.TimeMs, ticket);
                // One ticket can show up in several attempts. The first one seen is kept, except
                // that an "open" attempt replaces a non-open one, so the open line wins whatever
                // order the history comes in.
                if (!map.TryGetValue(ticket, out var existing)
                    || (a.Action == "open" && existing.Action != "open"))
                    map[ticket] = candidate;
            }
            // The new map is swapped in whole, so OriginOf never reads a half-filled dictionary.
            // On failure the previous map stays in use.
            _map = map;
            _builtAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        catch { /* best-effort: no origin → app-level fallback copy */ }
        finally { _inFlight = null; }
    }

    // The lead's display name, or the raw master login when none is known.
    public static string LabelOf(CopyOrigin o)
        => !string.IsNullOrEmpty(o.MasterName) ? o.MasterName : o.Master.ToString();
}
