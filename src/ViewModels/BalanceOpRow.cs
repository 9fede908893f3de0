/*
 * Turns one balance or credit line of the closed history into fixed display strings for the
 * history list. The constructor reads the Order once, so the row does not follow later changes to
 * it.
 */
using System.Globalization;
using DorlaZo.Mobile.Models;
using DorlaZo.Mobile.Services;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>A deposit or withdrawal (a Balance/Credit line of the closed history).</summary>
public sealed class BalanceOpRow
{
    public BalanceOpRow(Order o)
    {
        // A zero amount counts as a deposit.
        var deposit = o.Profit >= 0;
        TypeLabel = Loc.T(deposit ? "history.deposit" : "history.withdrawal");
        TypeColor = AmountColor = deposit ? Color.FromArgb("#26D0A5") : Color.FromArgb("#FF5D6C");
        // Invariant N2 is used here, not the user's number look: -50 gives "-50.00", and 1234.5
        // gives "+1,234.50".
        AmountStr = (deposit ? "+" : "") + o.Profit.ToString("N2", CultureInfo.InvariantCulture);
        TicketStr = $"#{o.Ticket}";
        // Uses CloseTime, then falls back to OpenTime, else an empty string. The format has no
        // year.
        TimeStr = (o.CloseTime ?? o.OpenTime)?.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) ?? "";
        Comment = o.Comment ?? "";
    }

    public string TypeLabel { get; }
    public Color TypeColor { get; }
    public string AmountStr { get; }
    public Color AmountColor { get; }
    public string TicketStr { get; }
    public string TimeStr { get; }
    public string Comment { get; }
    public bool HasComment => Comment.Length > 0;
}
