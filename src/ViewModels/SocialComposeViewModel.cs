/*
 * Backs a compose-post screen: it holds the draft text under a fixed length limit with a live
 * counter, and lets the user add optional pieces before sending. The pieces are a chart snapshot
 * (bars fetched, drawn to a PNG and uploaded), a trade ticket, an instrument quote card, a mention
 * of a followed author, an http(s) link and an uploaded photo. The chart and instrument
 * attachments replace each other. Toggling a picker open closes certain other pickers. Computed
 * properties are refreshed from the generated partial change hooks. Post sends everything in one
 * CreatePostAsync call and raises Posted only when no error comes back.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Color = Microsoft.Maui.Graphics.Color;

namespace DorlaZo.Mobile.ViewModels;

public partial class SocialComposeViewModel : ObservableObject
{
    /// <summary>
    /// OverLimit and CanPost compare the untrimmed Draft.Length against this value, so leading and
    /// trailing whitespace count toward the limit.
    /// </summary>
    public const int MaxLength = 2000;

    private readonly ApiService _api;
    private readonly DashboardViewModel _dashboard;
    /// <summary>
    /// Used only by AttachChart, to turn the fetched closing prices into PNG bytes.
    /// </summary>
    private readonly IChartSnapshotService _snapshot;

    /// <summary>
    /// OnDraftChanged re-raises notifications for the counter, its colour and CanPost, which are
    /// computed and would not refresh on their own.
    /// </summary>
    [ObservableProperty] private string _draft = "";
    [ObservableProperty] private bool _isPosting;
    [ObservableProperty] private string _error = "";

    // 图表附件 —— 源：Preferences selected_symbol,默认 EURUSD;周期默认 H1。
    [ObservableProperty] private string _chartSymbol;
    /// <summary>
    /// AttachChart falls back to "H1" whenever this is null or empty.
    /// </summary>
    [ObservableProperty] private string _chartTf = "H1";
    [ObservableProperty] private bool _isAttachingChart;
    /// <summary>
    /// A non-null value is what marks a chart as attached; NotifyPropertyChangedFor keeps the
    /// absolute preview address in step.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AbsChartAttachmentImageUrl))] private string _chartAttachmentImageUrl;
    [ObservableProperty] private string _chartAttachmentSymbol;
    [ObservableProperty] private string _chartAttachmentTf;
    /// <summary>
    /// The same closes that were rendered, kept so the view can draw a local preview.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<double> _chartAttachmentPreview;
    [ObservableProperty] private bool _chartAttachmentUp = true;

    // 交易附件（附上交易）
    [ObservableProperty] private bool _isPickingTrade;
    public ObservableCollection<TradeCandidate> TradeCandidates { get; } = new();
    [ObservableProperty] private bool _tradesLoading;
    [ObservableProperty] private bool _tradeCandidatesEmpty;
    /// <summary>
    /// Null means no trade is attached; the value is passed straight to CreatePostAsync.
    /// </summary>
    [ObservableProperty] private long? _attachedTicket;
    [ObservableProperty] private string _attachedTradeLabel = "";

    // 交易品种附件（插入交易品种卡）—— 源：DashboardViewModel.AllQuotes。
    [ObservableProperty] private bool _isPickingInstrument;
    [ObservableProperty] private string _instrumentQuery = "";
    public ObservableCollection<QuoteItem> InstrumentResults { get; } = new();
    /// <summary>
    /// HasInstrumentAttachment depends only on this field, so the price and day percentage matter
    /// only while it is non-null.
    /// </summary>
    [ObservableProperty] private string _instrumentAttachmentSymbol;
    [ObservableProperty] private double _instrumentAttachmentPrice;
    [ObservableProperty] private double _instrumentAttachmentDayPct;

    // @提及（选一位自己关注(follow)的人）
    [ObservableProperty] private bool _isPickingMention;
    [ObservableProperty] private string _mentionQuery = "";
    public ObservableCollection<MentionCandidate> MentionResults { get; } = new();
    [ObservableProperty] private bool _followingLoading;
    /// <summary>
    /// Null means not fetched yet, so TogglePickMention loads it only on first open; an empty array
    /// means loaded with no entries.
    /// </summary>
    private SocialAuthor[] _following;
    [ObservableProperty] private long? _mentionLogin;
    [ObservableProperty] private string _mentionName = "";

    // 链接附件（http/https）
    [ObservableProperty] private bool _isAddingLink;
    [ObservableProperty] private string _linkDraft = "";
    [ObservableProperty] private string _linkError = "";
    [ObservableProperty] private string _linkUrl;

    // 图片附件
    [ObservableProperty] private bool _isUploadingImage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AbsImageUrl))] private string _imageUrl;

    public SocialComposeViewModel(ApiService api, DashboardViewModel dashboard, IChartSnapshotService snapshot)
    {
        _api = api;
        _dashboard = dashboard;
        _snapshot = snapshot;
        // The chart symbol starts from the stored preference, with EURUSD when none is stored.
        _chartSymbol = Preferences.Default.Get("selected_symbol", "EURUSD");
    }

    partial void OnDraftChanged(string value)
    {
        OnPropertyChanged(nameof(CountStr));
        OnPropertyChanged(nameof(OverLimit));
        OnPropertyChanged(nameof(CountColor));
        OnPropertyChanged(nameof(CanPost));
    }

    /// <summary>
    /// Example: a 15-character draft fills the template with n = "15" and max = "2000".
    /// </summary>
    public string CountStr => Loc.T("social.composeCount", ("n", Draft.Length.ToString()), ("max", MaxLength.ToString()));
    public bool OverLimit => Draft.Length > MaxLength;
    /// <summary>
    /// Switches from the Muted2 token to the Down token as soon as OverLimit turns true.
    /// </summary>
    public Color CountColor => OverLimit ? Tok.Get("Down", "#FF5D6C") : Tok.Get("Muted2", "#606E86");
    public bool HasError => !string.IsNullOrEmpty(Error);
    /// <summary>
    /// Trim makes a whitespace-only draft unpostable, but the limit uses the raw length: 1999
    /// letters plus two trailing spaces is 2001 and blocks posting.
    /// </summary>
    public bool CanPost => !IsPosting && Draft.Trim().Length > 0 && !OverLimit;

    /// <summary>
    /// Re-notifying CanPost here is what disables posting while a send is in flight.
    /// </summary>
    partial void OnIsPostingChanged(bool value) => OnPropertyChanged(nameof(CanPost));
    partial void OnErrorChanged(string value) => OnPropertyChanged(nameof(HasError));

    // ===== 图表附件 =====

    /// <summary>图表源标签:symbol · 周期。</summary>
    public string ChartSourceLabel => $"{ChartSymbol} · {ChartTf}";

    partial void OnChartSymbolChanged(string value) => OnPropertyChanged(nameof(ChartSourceLabel));
    partial void OnChartTfChanged(string value) => OnPropertyChanged(nameof(ChartSourceLabel));

    public bool HasChartAttachment => ChartAttachmentImageUrl != null;
    /// <summary>The uploaded chart's address against the server, for the preview.</summary>
    public string AbsChartAttachmentImageUrl => CopyAvatar.Absolute(ChartAttachmentImageUrl);

    partial void OnChartAttachmentImageUrlChanged(string value) => OnPropertyChanged(nameof(HasChartAttachment));

    [RelayCommand]
    private async Task AttachChart()
    {
        // Ignores repeated taps while an attach is already running.
        if (IsAttachingChart) return;
        var symbol = (ChartSymbol ?? "").Trim();
        if (symbol.Length == 0)
        {
            Error = Loc.T("social.chartFailed", ("reason", Loc.T("social.noInstrumentResults")));
            return;
        }
        // Timeframe is resolved once, so the same value is used for the fetch and stored on the
        // attachment.
        var tf = string.IsNullOrEmpty(ChartTf) ? "H1" : ChartTf;
        IsAttachingChart = true;
        Error = "";
        try
        {
            // Requests 30 bars as raw JSON; ParseCloses extracts the closes.
            var barsJson = await _api.GetBarsRawAsync(symbol, tf, 30);
            var closes = ParseCloses(barsJson);
            if (closes.Count < 2) { Error = Loc.T("social.chartFailed", ("reason", Loc.T("social.noInstrumentResults"))); return; }
            // Equal first and last closes count as up: closes 1.10 … 1.10 give up = true.
            var up = closes[^1] >= closes[0];                       // 涨跌定色:比对序列首尾
            var png = _snapshot.RenderSparklinePng(closes, 480, 240, up);   // 480×240
            // A null PNG from the renderer is reported with the same failure message as too few
            // bars.
            if (png == null) { Error = Loc.T("social.chartFailed", ("reason", Loc.T("social.noInstrumentResults"))); return; }
            // On an upload error the method returns before any attachment field is written, so an
            // earlier chart stays attached.
            var (url, uploadErr) = await _api.UploadSocialImageAsync(png, "chart.png", "image/png");
            if (uploadErr != null) { Error = Loc.T("social.chartFailed", ("reason", uploadErr)); return; }
            // The fields are assigned only after fetch, render and upload all succeeded.
            ChartAttachmentImageUrl = url;
            ChartAttachmentSymbol = symbol;
            ChartAttachmentTf = tf;
            ChartAttachmentPreview = closes;
            ChartAttachmentUp = up;
            // Clearing the instrument card here, and the chart in PickInstrument, keeps at most
            // one of the two attached.
            ClearInstrumentAttachment();                            // 图表附件与交易品种附件互斥
        }
        catch (Exception ex)
        {
            Error = Loc.T("social.chartFailed", ("reason", ex.Message));
        }
        finally
        {
            IsAttachingChart = false;
        }
    }

    [RelayCommand]
    private void RemoveChartAttachment()
    {
        // Nulling the address is what clears HasChartAttachment; the other chart fields are reset
        // alongside it.
        ChartAttachmentImageUrl = null;
        ChartAttachmentSymbol = null;
        ChartAttachmentTf = null;
        ChartAttachmentPreview = null;
    }

    /// <summary>
    /// Collects each numeric "close" from an array of bar objects in order, skipping bars without
    /// one. Any JSON error, including a root that is not an array, is swallowed and the list
    /// gathered so far is returned; AttachChart rejects fewer than two values.
    /// </summary>
    private static List<double> ParseCloses(string barsJson)
    {
        var closes = new List<double>();
        try
        {
            using var doc = JsonDocument.Parse(barsJson);
            foreach (var bar in doc.RootElement.EnumerateArray())
            {
                // 收盘价键名小写(close)。
                if (bar.TryGetProperty("close", out var c) && c.ValueKind == JsonValueKind.Number)
                    closes.Add(c.GetDouble());
            }
        }
        catch { }
        return closes;
    }

    // ===== 交易附件 =====

    public bool HasTradeAttachment => AttachedTicket.HasValue;

    partial void OnAttachedTicketChanged(long? value) => OnPropertyChanged(nameof(HasTradeAttachment));

    [RelayCommand]
    private async Task TogglePickTrade()
    {
        // Closing the picker returns immediately; opening it closes the instrument and mention
        // pickers.
        IsPickingTrade = !IsPickingTrade;
        if (!IsPickingTrade) return;
        IsPickingInstrument = false;
        IsPickingMention = false;
        // Loaded candidates are reused, but an empty result leaves Count at 0, so the next opening
        // fetches again.
        if (TradeCandidates.Count > 0) return;   // 已加载过,复用
        TradesLoading = true;
        try
        {
            var open = Array.Empty<Models.Order>();
            var hist = Array.Empty<Models.Order>();
            // Each request is caught on its own, so one failing leaves only its list empty while
            // the other still contributes.
            try { open = await _api.GetOpenOrdersAsync(); } catch { }
            try { hist = await _api.GetHistoryAsync(DateTime.UtcNow.AddDays(-30), DateTime.UtcNow); } catch { }
            // Open orders come first, unfiltered; history adds only Buy or Sell rows, newest close
            // time first (missing times sort last), at most 15. Example: 3 open plus 40 history
            // orders give 18 candidates.
            var rows = open.Concat(hist.Where(o => o.Type is "Buy" or "Sell")
                                       .OrderByDescending(o => o.CloseTime ?? DateTime.MinValue)
                                       .Take(15))
                           .Select(o => new TradeCandidate(o))
                           .ToList();
            // MainThread 回填候选(TradeCandidates 是 ObservableCollection)。
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // The bound collection is replaced inside the main-thread callback rather than on
                // the awaiting thread.
                TradeCandidates.Clear();
                foreach (var r in rows) TradeCandidates.Add(r);
                TradeCandidatesEmpty = rows.Count == 0;
            });
        }
        finally { TradesLoading = false; }
    }

    [RelayCommand]
    private void PickTrade(TradeCandidate row)
    {
        if (row == null) return;
        // Picking replaces any earlier trade and closes the picker.
        AttachedTicket = row.Ticket;
        AttachedTradeLabel = row.Label;
        IsPickingTrade = false;
    }

    [RelayCommand]
    private void RemoveTradeAttachment()
    {
        AttachedTicket = null;
        AttachedTradeLabel = "";
    }

    // ===== 交易品种附件 =====

    partial void OnInstrumentQueryChanged(string value) => RefreshInstrumentResults();

    /// <summary>
    /// Rebuilds the list from the dashboard quotes: an empty query shows the first 20 in dashboard
    /// order, otherwise a case-insensitive symbol substring match, also capped at 20. Example:
    /// "usd" matches both EURUSD and USDJPY.
    /// </summary>
    private void RefreshInstrumentResults()
    {
        InstrumentResults.Clear();
        var q = (InstrumentQuery ?? "").Trim();
        var src = _dashboard.AllQuotes.AsEnumerable();
        if (q.Length > 0) src = src.Where(x => x.Symbol.Contains(q, StringComparison.OrdinalIgnoreCase));
        foreach (var it in src.Take(20)) InstrumentResults.Add(it);
    }

    [RelayCommand]
    private void TogglePickInstrument()
    {
        // Opening closes the mention picker and refreshes results; it leaves the trade picker as
        // it is.
        IsPickingInstrument = !IsPickingInstrument;
        if (IsPickingInstrument) { IsPickingMention = false; RefreshInstrumentResults(); }
    }

    public bool HasInstrumentAttachment => InstrumentAttachmentSymbol != null;

    partial void OnInstrumentAttachmentSymbolChanged(string value) => OnPropertyChanged(nameof(HasInstrumentAttachment));

    /// <summary>交易品种附件的日涨跌幅是否非负。</summary>
    public bool InstrumentAttachmentDayPctUp => InstrumentAttachmentDayPct >= 0;

    partial void OnInstrumentAttachmentDayPctChanged(double value) => OnPropertyChanged(nameof(InstrumentAttachmentDayPctUp));

    [RelayCommand]
    private void PickInstrument(QuoteItem item)
    {
        if (item == null) return;
        InstrumentAttachmentSymbol = item.Symbol;
        // Bid and day percentage are copied at the moment of picking and not refreshed afterwards.
        InstrumentAttachmentPrice = item.BidRaw;
        InstrumentAttachmentDayPct = item.DayPctRaw;
        IsPickingInstrument = false;
        // Resetting the query fires OnInstrumentQueryChanged, which rebuilds the result list.
        InstrumentQuery = "";
        RemoveChartAttachment();
    }

    [RelayCommand]
    private void RemoveInstrumentAttachment() => ClearInstrumentAttachment();

    /// <summary>
    /// Shared by the remove command and AttachChart, which uses it to enforce chart/instrument
    /// exclusivity.
    /// </summary>
    private void ClearInstrumentAttachment()
    {
        InstrumentAttachmentSymbol = null;
        InstrumentAttachmentPrice = 0;
        InstrumentAttachmentDayPct = 0;
    }

    // ===== @提及 =====

    public bool FollowingEmpty => _following != null && _following.Length == 0 && !FollowingLoading;

    [RelayCommand]
    private async Task TogglePickMention()
    {
        IsPickingMention = !IsPickingMention;
        if (!IsPickingMention) return;
        IsPickingInstrument = false;
        // Fetches only once; if the call throws, the exception leaves the command, _following
        // stays null and a later open tries again, while finally still clears the loading flag.
        if (_following == null)
        {
            FollowingLoading = true;
            try { _following = await _api.GetSocialFollowingAsync(); }
            finally { FollowingLoading = false; OnPropertyChanged(nameof(FollowingEmpty)); }
        }
        RefreshMentionResults();
    }

    partial void OnMentionQueryChanged(string value) => RefreshMentionResults();

    /// <summary>
    /// Matches a followed author when the name contains the query case-insensitively or the login's
    /// digits contain it; query "12" matches login 31245. At most 30 rows.
    /// </summary>
    private void RefreshMentionResults()
    {
        MentionResults.Clear();
        // Before the list has loaded, the results simply stay empty.
        if (_following == null) return;
        var q = (MentionQuery ?? "").Trim();
        var src = _following.AsEnumerable();
        if (q.Length > 0)
            src = src.Where(a => (a.Name ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                              || a.Login.ToString().Contains(q));
        foreach (var a in src.Take(30)) MentionResults.Add(new MentionCandidate(a));
    }

    public bool HasMention => MentionLogin != null;
    public string MentionAvatarText => CopyAvatar.Initial(MentionName);
    /// <summary>
    /// With no mention, login 0 is used to pick the colour.
    /// </summary>
    public Color MentionAvatarColor => CopyAvatar.ColorFor(MentionLogin ?? 0);

    partial void OnMentionLoginChanged(long? value)
    {
        OnPropertyChanged(nameof(HasMention));
        OnPropertyChanged(nameof(MentionAvatarColor));
    }
    partial void OnMentionNameChanged(string value) => OnPropertyChanged(nameof(MentionAvatarText));

    [RelayCommand]
    private void PickMention(MentionCandidate row)
    {
        if (row == null) return;
        MentionLogin = row.Login;
        MentionName = row.Name;
        IsPickingMention = false;
        // Clearing the query also rebuilds MentionResults through OnMentionQueryChanged.
        MentionQuery = "";
    }

    [RelayCommand]
    private void RemoveMention()
    {
        MentionLogin = null;
        MentionName = "";
    }

    // ===== 链接附件 =====

    public bool HasLinkError => !string.IsNullOrEmpty(LinkError);
    partial void OnLinkErrorChanged(string value) => OnPropertyChanged(nameof(HasLinkError));

    public bool HasLink => LinkUrl != null;

    /// <summary>🔗 + URL host;不可解析则直接拼原 URL。</summary>
    public string LinkHost
    {
        get
        {
            var url = LinkUrl;
            if (url == null) return "";
            // Shows only the host part; text the Uri constructor rejects falls back to the raw
            // string.
            try { return "🔗 " + new Uri(url).Host; }
            catch { return "🔗 " + url; }
        }
    }

    partial void OnLinkUrlChanged(string value)
    {
        OnPropertyChanged(nameof(HasLink));
        OnPropertyChanged(nameof(LinkHost));
    }

    [RelayCommand]
    private void ToggleAddLink()
    {
        IsAddingLink = !IsAddingLink;
        // Opening clears a stale error; closing keeps whatever was typed in LinkDraft.
        if (IsAddingLink) LinkError = "";
    }

    [RelayCommand]
    private void AddLink()
    {
        var url = (LinkDraft ?? "").Trim();
        // Empty input is ignored without any error message.
        if (url.Length == 0) return;
        // Length is checked before the scheme, so a 600-character non-http string reports too
        // long.
        if (url.Length > 500) { LinkError = Loc.T("social.linkTooLong"); return; }
        if (!Regex.IsMatch(url, "^https?://", RegexOptions.IgnoreCase)) { LinkError = Loc.T("social.linkBadScheme"); return; }
        // A new link replaces any earlier one; the draft and error are reset and the entry row
        // closes.
        LinkUrl = url;
        LinkDraft = "";
        LinkError = "";
        IsAddingLink = false;
    }

    [RelayCommand]
    private void RemoveLink() => LinkUrl = null;

    // ===== 图片附件 =====

    public bool HasImage => ImageUrl != null;
    /// <summary>The uploaded photo's address against the server, for the preview.</summary>
    public string AbsImageUrl => CopyAvatar.Absolute(ImageUrl);
    partial void OnImageUrlChanged(string value) => OnPropertyChanged(nameof(HasImage));

    [RelayCommand]
    private async Task AttachImage()
    {
        if (IsUploadingImage) return;
        Error = "";
        try
        {
            // A cancelled pick returns null, and the uploading flag is set only after a photo is
            // chosen, so cancelling never shows it.
            var photo = await MediaPicker.Default.PickPhotoAsync();   // null = 取消
            if (photo == null) return;
            IsUploadingImage = true;
            // The whole photo is read into memory before upload.
            using var stream = await photo.OpenReadAsync();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // Lower-casing makes "IMG.PNG" map to image/png; any other extension, including .jpg,
            // .heic or none, is sent as image/jpeg.
            var ext = Path.GetExtension(photo.FileName).ToLowerInvariant();
            var contentType = ext switch { ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", _ => "image/jpeg" };
            // 原图直传,不压缩。
            var (url, err) = await _api.UploadSocialImageAsync(ms.ToArray(), photo.FileName, contentType);
            if (err != null) { Error = Loc.T("social.imageFailed", ("reason", err)); return; }
            // A new upload replaces the previous image; only one photo can be attached.
            ImageUrl = url;
        }
        catch (Exception ex)
        {
            Error = Loc.T("social.imageFailed", ("reason", ex.Message));
        }
        finally
        {
            IsUploadingImage = false;
        }
    }

    [RelayCommand]
    private void RemoveImage() => ImageUrl = null;

    // ===== 主操作 =====

    public event Action Posted;

    [RelayCommand]
    private async Task Post()
    {
        // CanPost is re-checked because the command can run without the button's enabled state.
        if (!CanPost) return;
        IsPosting = true;
        Error = "";
        try
        {
            PostAttachment attachment = null;
            // Chart takes precedence if both were somehow set; normally the two are mutually
            // exclusive.
            if (HasChartAttachment)
                attachment = new PostAttachment { Kind = "chart", Symbol = ChartAttachmentSymbol, Tf = ChartAttachmentTf, ImageUrl = ChartAttachmentImageUrl };
            else if (HasInstrumentAttachment)
                attachment = new PostAttachment { Kind = "instrument", Symbol = InstrumentAttachmentSymbol, Price = InstrumentAttachmentPrice, DayPct = InstrumentAttachmentDayPct };
            // The trimmed draft is sent; absent trade, image, mention, link or attachment values
            // go as null.
            var (_, err) = await _api.CreatePostAsync(Draft.Trim(), AttachedTicket, ImageUrl, MentionLogin, LinkUrl, attachment);
            // On a server error the draft and all attachments stay in place for another try.
            if (err != null) { Error = Loc.T("social.postFailed", ("reason", err)); return; }
            // Subscribers hear about success only; this method does not clear the draft or
            // attachments.
            Posted?.Invoke();
        }
        finally
        {
            // Resetting IsPosting re-notifies CanPost through OnIsPostingChanged.
            IsPosting = false;
        }
    }
}
