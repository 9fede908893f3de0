/*
 * Turns one copy record into display strings, colors and flags for a report row, reading the
 * record again on each property access. Status text and color branch the same way: copied,
 * refused, or any other result.
 */
using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Rapor satırı — bir kopya kaydının takipçiye ulaşma bilgisi.
/// </summary>
public class ReachRow
{
    /// <summary>
    /// A null follower shows a dash instead of "#".
    /// </summary>
    public string FollowerStr => _r.Follower == null ? "—" : $"#{_r.Follower}";
    /// <summary>
    /// A null follower falls back to 0 for its color.
    /// </summary>
    public Color AvatarColor => CopyAvatar.ColorFor(_r.Follower ?? 0);
    public string LotsStr => _r.Copied ? _r.Lots.ToString("F2") : "—";
    /// <summary>
    /// False for null, zero or negative tickets.
    /// </summary>
    public bool HasTicket => _r.Ticket != null && _r.Ticket > 0;
    public string TicketStr => _r.Ticket == null ? "" : $"#{_r.Ticket}";
    public string StatusStr
    {
        get
        {
            if (!_r.Copied)
            {
                return _r.Result == "refused"
                    ? Loc.T("copy.hist.refused")
                    : Loc.T("copy.hist.skipped");
            }
            return "✓ " + Loc.T("copy.hist.copied");
        }
    }
    /// <summary>
    /// Copied maps to Up, refused to Down, anything else to Gold.
    /// </summary>
    public Color StatusColor => _r.Copied
        ? Tok.Get("Up",   "#26D0A5")
        : (_r.Result == "refused"
            ? Tok.Get("Down", "#FF5D6C")
            : Tok.Get("Gold", "#E8B866"));
    public string Reason => _r.Reason;
    /// <summary>
    /// Only uncopied records with a non-empty reason show one.
    /// </summary>
    public bool HasReason => !_r.Copied && !string.IsNullOrEmpty(_r.Reason);

    private readonly MasterCopyRecord _r;
    public ReachRow(MasterCopyRecord r) { _r = r; }
}
