using Microsoft.Maui.Graphics;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels
{
    /// <summary>
    /// One line of the "My copy following" list:
    /// <c>LoginStr</c> + #login / <c>AvatarColor</c>/<c>AvatarText</c> + avatar /
    /// <c>AllocationStr</c> + fixed/multiplier value / <c>StatusTag</c>+<c>HasStatusTag</c>
    /// + halt/disable tag / <c>AccruedFeeStr</c>+<c>HasFee</c> + accumulated fee.
    /// </summary>
    public class CopyFollowerRowVm
    {
        private readonly CopyFollowerRow _r;
        public CopyFollowerRowVm(CopyFollowerRow r) { _r = r; }

        public long Login => _r.Login;
        public string LoginStr => $"#{_r.Login}";

        public Color AvatarColor => CopyAvatar.ColorFor(_r.Login);
        /// <summary>
        /// Strips the "#" so the initial comes from the login number itself, not the prefix.
        /// </summary>
        public string AvatarText => CopyAvatar.Initial(LoginStr.TrimStart('#'));

        /// <summary>
        /// Any sizing other than "fixed" or "multiplier", including null, shows as proportional
        /// without a value.
        /// </summary>
        public string AllocationStr => _r.Sizing switch
        {
            "fixed" => $"{Loc.T("copy.sub.fixed")} · {_r.Value:F2}",
            "multiplier" => $"{Loc.T("copy.sub.multiplier")} · ×{_r.Value:G}",
            _ => Loc.T("copy.sub.proportional"),
        };

        public bool Halted => _r.Halted;
        /// <summary>
        /// A halted row counts only as halted, never also as disabled, so StatusTag shows a single
        /// tag and halt wins when both flags hold.
        /// </summary>
        public bool Disabled => !_r.Enabled && !_r.Halted;
        public string StatusTag => Halted ? Loc.T("copy.mine.halted")
            : Disabled ? Loc.T("copy.mine.disabled") : "";
        public bool HasStatusTag => Halted || Disabled;

        /// <summary>
        /// A null fee and a zero fee both hide the fee, so "0.00" never shows on a row.
        /// </summary>
        public bool HasFee => _r.AccruedFee is double f && f != 0;
        public string AccruedFeeStr => _r.AccruedFee is double f ? f.ToString("F2") : "—";
    }
}
