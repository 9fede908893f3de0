/*
 * Computes a withdrawal ceiling rounded down to cents, cleans and checks bank or crypto payout
 * destinations, and builds short transaction references. DestValid and DestDisplay both call
 * NormalizeDest first, so checks and display see the same collapsed, upper-cased bank text.
 */
using System.Text.RegularExpressions;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// Display-limit, destination and reference helpers for the funds screens.
/// </summary>
internal static class FundsMath
{
    /// <summary>
    /// Exactly 32 characters, so each one encodes five bits in NewReference.
    /// </summary>
    const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ"; // 32, no I/L/O/1/0

    /// <summary>Balance-hold ceiling; picks the binding driver when one exists.</summary>
    public static (double Max, string Driver) WithdrawLimit(double balance, double freeMargin, double pendingOut)
    {
        // A NaN or infinite free margin falls back to balance, and a negative pendingOut counts as
        // zero.
        double fm = double.IsFinite(freeMargin) ? freeMargin : balance;
        double max = Math.Max(0, Math.Min(balance, fm) - Math.Max(0, pendingOut));
        string driver = fm < balance ? "freeMargin" : "balance";
        // Floor keeps the limit from rounding up; balance 500, free margin 320.456, pending 20
        // gives 300.456, shown as 300.45 with driver "freeMargin".
        return (Math.Floor(max * 100) / 100, driver);
    }

    public static string NormalizeDest(string method, string? raw)
    {
        string trimmed = (raw ?? "").Trim();
        return method == "bank"
            ? Regex.Replace(trimmed, "\\s+", " ").ToUpperInvariant()   // IBAN-style
            : trimmed;
    }

    public static bool DestValid(string method, string? raw)
    {
        string norm = NormalizeDest(method, raw);
        return method == "bank"
            ? Regex.IsMatch(norm, "^[A-Z0-9 ]{10,40}$") && norm.Replace(" ", "").Length >= 10
            : Regex.IsMatch(norm, "^[A-Za-z0-9:_-]{20,120}$");
    }

    public static string DestDisplay(string method, string raw, string? network)
    {
        string norm = NormalizeDest(method, raw);
        return method == "crypto" && !string.IsNullOrEmpty(network) ? $"{network} · {norm}" : norm;
    }

    public static string NewReference(string prefix)
    {
        var rnd = new Random();
        long t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var chars = new char[4];
        // Four base-32 digits keep only the low 20 bits of the Unix seconds, so this part repeats
        // about every 12 days.
        for (int i = 3; i >= 0; i--) { chars[i] = Alphabet[(int)(t % 32)]; t /= 32; }
        // The two random characters separate references made within the same second.
        return prefix + new string(chars) + Alphabet[rnd.Next(32)] + Alphabet[rnd.Next(32)];
    }

    public static string NewWithdrawRef() => NewReference("WD-");
    public static string NewDepositRef() => NewReference("DP-");
}
