/*
 * Describes the social data the app receives and sends: feed items, their links, trade cards and
 * attachments, authors and profiles, follow results and comments. It also covers direct-message
 * threads, messages, unread counts and the messaging policy. All are property bags. Authors, peers
 * and last messages start as empty objects rather than null, while the optional parts of a feed
 * item stay null when absent.
 */
namespace DorlaZo.Mobile.Models;

/// <summary>A post or a shared trade in the social feed.</summary>
public class FeedItem
{
    public long Id { get; set; }
    /// <summary>
    /// Kind is "post" unless the JSON supplies another value.
    /// </summary>
    public string Kind { get; set; } = "post";
    public SocialAuthor Author { get; set; } = new();
    public long TimeMs { get; set; }
    public string? Text { get; set; }
    public string? Image { get; set; }
    public SocialAuthor? Mention { get; set; }
    public FeedLink? Link { get; set; }
    public FeedTrade? Trade { get; set; }
    public PostAttachment? Attachment { get; set; }
    public bool Liked { get; set; }
    public int Likes { get; set; }
    public int Comments { get; set; }
}

public class FeedLink
{
    public string Url { get; set; } = "";
    public string Host { get; set; } = "";
}

public class FeedTrade
{
    public long Ticket { get; set; }
    public string? Symbol { get; set; }
    public string? Side { get; set; }
    public double Lots { get; set; }
    /// <summary>
    /// The prices and the profit are nullable, while Open beside them is a plain bool.
    /// </summary>
    public double? OpenPrice { get; set; }
    public double? ClosePrice { get; set; }
    public double? Profit { get; set; }
    public bool Open { get; set; }
}

/// <summary>A chart or instrument card attached to a post.</summary>
public class PostAttachment
{
    public string Kind { get; set; } = "";
    public string? Symbol { get; set; }
    public string? Tf { get; set; }
    public string? ImageUrl { get; set; }
    public double? Price { get; set; }
    public double? DayPct { get; set; }
}

public class SocialAuthor
{
    public long Login { get; set; }
    public string? Name { get; set; }
    public bool? Verified { get; set; }
    public string? LogoUrl { get; set; }
}

public class SocialProfile
{
    public long Login { get; set; }
    public string? Name { get; set; }
    public string? LogoUrl { get; set; }
    public bool? Verified { get; set; }
    public int PostCount { get; set; }
    public int Followers { get; set; }
    public bool Following { get; set; }
}

public class FollowResult
{
    public bool Following { get; set; }
    public int Followers { get; set; }
}

public class SocialComment
{
    public long Id { get; set; }
    public long PostId { get; set; }
    public SocialAuthor Author { get; set; } = new();
    public string Text { get; set; } = "";
    public long TimeMs { get; set; }
}

public class DmThread
{
    public SocialAuthor Peer { get; set; } = new();
    public DmMessage LastMessage { get; set; } = new();
    public int Unread { get; set; }
}

public class DmMessage
{
    public long Id { get; set; }
    public string Text { get; set; } = "";
    public long TimeMs { get; set; }
    /// <summary>
    /// FromMe gives each message's direction instead of a sender id.
    /// </summary>
    public bool FromMe { get; set; }
}

public class DmUnread
{
    public int Total { get; set; }
}

public class DmPolicy
{
    public string? Policy { get; set; }
}
