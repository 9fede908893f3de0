/*
 * Adapts one feed item for a list cell by turning its author, text, image, mention, link preview,
 * trade and attachment data into display strings, visibility flags and theme colors. Every
 * property except the like state reads the wrapped item on each access. The like flag and count
 * are copied at construction and then kept locally, so changing them raises change notifications
 * but never writes back to the item.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

public class SocialFeedRow : ObservableObject
{
    private readonly FeedItem _item;
    private readonly long _myLogin;
    private bool _liked;
    private int _likes;

    /// <summary>
    /// A myLogin of 0 means no current user is known, and CanDelete then stays false.
    /// </summary>
    public SocialFeedRow(FeedItem item, long myLogin = 0)
    {
        _item = item; _myLogin = myLogin;
        // The like state is copied so the cell can update it on its own; later edits do not reach
        // the wrapped item.
        _liked = item.Liked; _likes = item.Likes;
    }

    public long Id => _item.Id;
    public bool IsPost => _item.Kind == "post";
    /// <summary>
    /// Deletion is offered only for posts whose author login equals the nonzero current login.
    /// </summary>
    public bool CanDelete => IsPost && _myLogin != 0 && _item.Author.Login == _myLogin;

    public long AuthorLogin => _item.Author.Login;
    public string AuthorName => SocialFormat.AuthorName(_item.Author);
    public bool Verified => _item.Author.Verified == true;
    public bool HasLogo => !string.IsNullOrEmpty(_item.Author.LogoUrl);
    public string LogoUrl => CopyAvatar.Absolute(_item.Author.LogoUrl);
    public string AvatarText => CopyAvatar.Initial(AuthorName);
    public Microsoft.Maui.Graphics.Color AvatarColor => CopyAvatar.ColorFor(AuthorLogin);
    public string TimeStr => SocialFormat.RelativeTime(_item.TimeMs);

    public bool HasText => !string.IsNullOrEmpty(_item.Text);
    public string Text => _item.Text ?? "";

    public bool HasImage => !string.IsNullOrEmpty(_item.Image);
    public string ImageUrl => CopyAvatar.Absolute(_item.Image);

    // Упоминание лидера («с @lead»)
    public bool HasMention => _item.Mention != null;
    public long? MentionLogin => _item.Mention?.Login;
    public string MentionName => SocialFormat.AuthorName(_item.Mention);
    public bool MentionHasLogo => !string.IsNullOrEmpty(_item.Mention?.LogoUrl);
    public string MentionLogoUrl => CopyAvatar.Absolute(_item.Mention?.LogoUrl);
    public string MentionAvatarText => CopyAvatar.Initial(MentionName);
    /// <summary>
    /// Without a mention, login 0 is used, so the color still resolves to a value.
    /// </summary>
    public Microsoft.Maui.Graphics.Color MentionAvatarColor => CopyAvatar.ColorFor(_item.Mention?.Login ?? 0);

    // Превью ссылки (плашка по URL)
    public bool HasLink => _item.Link != null;
    public string LinkUrl => _item.Link?.Url;
    /// <summary>
    /// With no link, concatenating null leaves just the icon and a space.
    /// </summary>
    public string LinkHost => "🔗 " + _item.Link?.Host;

    // Сделка
    public bool HasTrade => _item.Trade != null;
    public bool ShowTradeVerb => HasTrade && _item.Kind == "trade";
    public string TradeVerb
    {
        get
        {
            var t = _item.Trade;
            // A missing trade and a closed trade both show the closed wording.
            return t == null || !t.Open ? Loc.T("social.closed") : Loc.T("social.opened");
        }
    }
    public string TradeSymbol => _item.Trade?.Symbol ?? "";
    public bool TradeHasSide => _item.Trade?.Side == "buy" || _item.Trade?.Side == "sell";
    public string TradeSideTag =>
        _item.Trade?.Side switch { "buy" => Loc.T("order.buy"), "sell" => Loc.T("order.sell"), _ => "" };
    public Microsoft.Maui.Graphics.Color TradeSideColor =>
        _item.Trade?.Side == "buy" ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C");
    public string TradeLotsStr => _item.Trade == null ? "" : _item.Trade.Lots.ToString("F2");
    public bool TradeHasOpenPrice => _item.Trade?.OpenPrice != null;
    /// <summary>
    /// The price uses default double formatting in the current culture, so 1.2345 becomes "@
    /// 1.2345".
    /// </summary>
    public string TradeOpenPriceStr => _item.Trade?.OpenPrice is double d ? $"@ {d}" : "";
    public bool TradeHasClosePrice => _item.Trade?.ClosePrice != null;
    public string TradeClosePriceStr => _item.Trade?.ClosePrice is double d ? $"→ {d}" : "";
    public bool TradeHasProfit => _item.Trade?.Profit != null;
    /// <summary>
    /// Zero and positive values get an explicit plus sign: 12.5 gives "+12.50" and -3 gives
    /// "-3.00".
    /// </summary>
    public string TradeProfitStr =>
        _item.Trade?.Profit is double d ? (d >= 0 ? "+" : "") + d.ToString("F2") : "";
    public Microsoft.Maui.Graphics.Color TradeProfitColor =>
        _item.Trade?.Profit is double d ? (d >= 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C"))
                                         : Tok.Get("Muted2", "#606E86");
    public string TradeOpenTag =>
        _item.Trade != null && _item.Trade.Open ? Loc.T("social.openTag") : Loc.T("social.closedTag");
    public Microsoft.Maui.Graphics.Color TradeOpenColor =>
        _item.Trade != null && _item.Trade.Open ? Tok.Get("Up", "#26D0A5") : Tok.Get("Muted2", "#606E86");
    public string TradeTicketStr => _item.Trade == null ? "" : $"#{_item.Trade.Ticket}";

    // Вложение-график / инструмент
    public bool HasAttachment => _item.Attachment != null;
    public string AttachmentSymbol => _item.Attachment?.Symbol ?? "";
    public bool HasChartAttachment =>
        _item.Attachment?.Kind == "chart" && !string.IsNullOrEmpty(_item.Attachment.ImageUrl);
    public string AttachmentImageUrl => CopyAvatar.Absolute(_item.Attachment?.ImageUrl);
    public string AttachmentChartCaption =>
        HasChartAttachment ? _item.Attachment!.Symbol + " · " + _item.Attachment!.Tf : "";

    public bool HasInstrumentAttachment => _item.Attachment?.Kind == "instrument";
    /// <summary>
    /// Shows up to five decimals and drops trailing zeros: 1.10500 gives "1.105".
    /// </summary>
    public string AttachmentPriceStr => _item.Attachment?.Price is double p ? p.ToString("0.#####") : "";
    public bool AttachmentHasDayPct => _item.Attachment?.DayPct != null;
    public string AttachmentDayPctStr =>
        _item.Attachment?.DayPct is double d ? (d >= 0 ? "+" : "") + d.ToString("0.00") + "%" : "";
    public Microsoft.Maui.Graphics.Color AttachmentDayPctColor =>
        _item.Attachment?.DayPct is double d ? (d >= 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C"))
                                              : Tok.Get("Muted2", "#606E86");

    // лайк
    public bool Liked
    {
        get => _liked;
        // Equal values return early to avoid redundant notifications. LikeGlyph and LikeColor are
        // derived from Liked, so they are notified as well.
        set { if (_liked == value) return; _liked = value; OnPropertyChanged(); OnPropertyChanged(nameof(LikeGlyph)); OnPropertyChanged(nameof(LikeColor)); }
    }
    public int Likes
    {
        get => _likes;
        // Only LikeGlyph depends on the count; LikeColor depends on Liked alone.
        set { if (_likes == value) return; _likes = value; OnPropertyChanged(); OnPropertyChanged(nameof(LikeGlyph)); }
    }
    /// <summary>
    /// A plain auto-property that raises no change notification when set.
    /// </summary>
    public bool LikeBusy { get; set; }
    /// <summary>
    /// For example, liked with 5 likes gives "♥ 5", and not liked gives "♡ 5".
    /// </summary>
    public string LikeGlyph => (Liked ? "♥ " : "♡ ") + Likes;
    public Microsoft.Maui.Graphics.Color LikeColor => Liked ? Tok.Get("Down", "#FF5D6C") : Tok.Get("Muted", "#8F9DB2");

    /// <summary>
    /// Unlike likes, the comment count is read from the item each time and is not tracked locally.
    /// </summary>
    public int CommentsCount => _item.Comments;
    public string CommentsGlyph => "💬 " + CommentsCount;
}
