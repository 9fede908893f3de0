using System.Globalization;
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>A trade the user can embed into a post — a live open or an attributable order — rendered as the in-composer
/// "trade pill".</summary>
public class TradeCandidate
{
    public TradeCandidate(Order o)
    {
        Ticket = o.Ticket;
        // Lots use the invariant culture so the pill always shows "0.10", never "0,10".
        Label = $"#{o.Ticket} · {o.Symbol} · {o.Type} · {o.Lots.ToString("F2", CultureInfo.InvariantCulture)}";
    }
    public long Ticket { get; }
    /// <summary>"#ticket · SYMBOL · Buy · 0.10" — one autocomplete row and the embedded pill's caption.</summary>
    public string Label { get; }
}

/// <summary>One @-autocomplete row: the person's avatar (initial on a stable color) + name.</summary>
public class MentionCandidate
{
    private readonly SocialAuthor _a;
    public MentionCandidate(SocialAuthor a) => _a = a;
    public long Login => _a.Login;
    public string Name => SocialFormat.AuthorName(_a);
    public bool Verified => _a.Verified == true;
    public string LoginStr => "#" + _a.Login;
    public string AvatarText => CopyAvatar.Initial(Name);
    public Microsoft.Maui.Graphics.Color AvatarColor => CopyAvatar.ColorFor(_a.Login);
}

/// <summary>Display formatting shared by the Social VMs.</summary>
internal static class SocialFormat
{
    /// <summary>
    /// A null author or an empty name falls back to the "Trader" label, with login 0 for null.
    /// </summary>
    public static string AuthorName(SocialAuthor a)
        => a != null && !string.IsNullOrEmpty(a.Name) ? a.Name : Trader(a?.Login ?? 0);

    /// <summary>Localized "Trader ####" from the login's last four digits, for a profile that hasn't set a display
    /// name.</summary>
    public static string Trader(long login)
    {
        var s = login.ToString();
        // Logins under four digits are shown whole; e.g. 1234567 gives "4567", 42 gives "42". A
        // negative login keeps its minus sign in the tail.
        var tail = s.Length >= 4 ? s[^4..] : s;
        return Loc.T("social.trader", ("tail", tail));
    }

    /// <summary>"2m" / "3h" / "5d" / a date — compact relative timestamp.</summary>
    public static string RelativeTime(long timeMs)
    {
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(timeMs).ToLocalTime();
        var d = DateTimeOffset.Now - dt;
        // Timestamps under 45 seconds old, including future ones from clock skew (negative span),
        // all read as "just now".
        if (d.TotalSeconds < 45) return Loc.T("social.justNow");
        // Math.Max lifts 45–59 seconds to "1m" rather than "0m"; e.g. 150 s gives (int)2.5 = "2m".
        if (d.TotalMinutes < 60) return $"{Math.Max(1, (int)d.TotalMinutes)}m";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours}h";
        if (d.TotalDays < 7) return $"{(int)d.TotalDays}d";
        // Seven days or older falls back to a day-first date in the local zone.
        return dt.ToString("dd/MM/yy");
    }
}
