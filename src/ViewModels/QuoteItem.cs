using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DorlaZo.Mobile.Models;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// One row of the quote list, kept current from the quote hub. Prices are also split for the
/// big-figure look: 1.08 | 45 | 7 (lead, the two pips digits, the fractional pip).
/// </summary>
public partial class QuoteItem : ObservableObject
{
    public QuoteItem(Quote q)
    {
        Symbol = q.Symbol;
        Description = q.Description ?? "";
        Category = q.Category ?? "";
        Update(q);
    }

    public string Symbol { get; }
    public string Description { get; }
    public string Category { get; }

    [ObservableProperty] private double _bidRaw;
    [ObservableProperty] private double _askRaw;
    [ObservableProperty] private double _dayPctRaw;
    [ObservableProperty] private int _digits;
    [ObservableProperty] private double _lowRaw;
    [ObservableProperty] private double _highRaw;
    [ObservableProperty] private double _swapLongRaw;
    [ObservableProperty] private double _swapShortRaw;
    /// <summary>+1 when the last tick raised the bid, -1 when it lowered it.</summary>
    [ObservableProperty] private int _tickDirection;

    /// <summary>The last closes seen, oldest first (for the row's sparkline).</summary>
    public List<double> Sparkline { get; } = new();

    public void Update(Quote q)
    {
        TickDirection = BidRaw == 0 || q.Bid == BidRaw ? 0 : q.Bid > BidRaw ? 1 : -1;
        Digits = q.Digits;
        BidRaw = q.Bid;
        AskRaw = q.Ask;
        LowRaw = q.Low;
        HighRaw = q.High;
        SwapLongRaw = q.SwapLong;
        SwapShortRaw = q.SwapShort;
        var basis = q.PrevClose > 0 ? q.PrevClose : q.Open;
        DayPctRaw = basis > 0 ? (q.Bid - basis) / basis * 100 : 0;
        Sparkline.Add(q.Bid);
        if (Sparkline.Count > 60) Sparkline.RemoveAt(0);
        OnPropertyChanged(string.Empty);
    }

    private string Fmt(double v) => v.ToString("F" + Digits, CultureInfo.InvariantCulture);

    public string BidStr => Fmt(BidRaw);
    public string AskStr => Fmt(AskRaw);
    public string LowStr => Fmt(LowRaw);
    public string HighStr => Fmt(HighRaw);
    public string Spread => Math.Round((AskRaw - BidRaw) * Math.Pow(10, Digits)).ToString(CultureInfo.InvariantCulture);
    public string DayPctStr => (DayPctRaw >= 0 ? "+" : "") + DayPctRaw.ToString("0.00", CultureInfo.InvariantCulture) + "%";
    public bool IsUp => DayPctRaw >= 0;
    public Color DayPctColor => IsUp ? Color.FromArgb("#26D0A5") : Color.FromArgb("#FF5D6C");
    public bool HasSwapData => SwapLongRaw != 0 || SwapShortRaw != 0;
    public string SwapLong => SwapLongRaw.ToString("0.00", CultureInfo.InvariantCulture);
    public string SwapShort => SwapShortRaw.ToString("0.00", CultureInfo.InvariantCulture);

    public string BidLead => Split(BidRaw).Lead;
    public string BidRest => Split(BidRaw).Pips;
    public string BidFrac => Split(BidRaw).Frac;
    public string AskLead => Split(AskRaw).Lead;
    public string AskRest => Split(AskRaw).Pips;
    public string AskFrac => Split(AskRaw).Frac;

    /// <summary>
    /// With 3 or 5 digits the last digit is the fractional pip and the two before it are the
    /// pips; with other precisions the last two digits are the pips and there is no fraction.
    /// </summary>
    private (string Lead, string Pips, string Frac) Split(double price)
    {
        var s = Fmt(price);
        var fracLen = Digits is 3 or 5 ? 1 : 0;
        if (s.Length < 2 + fracLen + 1) return (s, "", "");
        var frac = s[^fracLen..];
        var body = s[..^fracLen];
        return (body[..^2], body[^2..], frac);
    }
}
