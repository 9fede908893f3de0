using DorlaZo.Mobile.Converters;
using DorlaZo.Mobile.Models;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>One row in the "Most profitable followers" table. Wraps a CopyFeeState so the
/// row's pre-formatted colors / strings / avatar handoff stay out of the page's
/// DataTemplate.</summary>
public class PortfolioFollowerRow
{
    private readonly CopyFeeState _r;
    public PortfolioFollowerRow(CopyFeeState r) => _r = r;

    public long Follower => _r.Follower;
    public string FollowerStr => $"#{_r.Follower}";
    public Color AvatarColor => CopyAvatar.ColorFor(_r.Follower);
    /// <summary>
    /// Strips the "#" so the initial comes from the follower number itself, not the prefix.
    /// </summary>
    public string AvatarText => CopyAvatar.Initial(FollowerStr.TrimStart('#'));

    /// <summary>
    /// Zero counts as a gain and shows "+0.00". Negatives get their minus from ToString, and "F2"
    /// uses the current culture's decimal separator.
    /// </summary>
    public string TheirProfitStr => (_r.CumProfit >= 0 ? "+" : "") + _r.CumProfit.ToString("F2");
    public Color TheirProfitColor => _r.CumProfit >= 0 ? Tok.Get("Up", "#26D0A5") : Tok.Get("Down", "#FF5D6C");
    public string AccruedFeeStr => (_r.AccruedFee >= 0 ? "+" : "") + _r.AccruedFee.ToString("F2");
}
