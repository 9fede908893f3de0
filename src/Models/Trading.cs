/*
 * Data shapes exchanged with the server: orders, quotes, symbols, change and mover figures,
 * sentiment, price alerts and saved chart drawings. Most are plain property bags. Order also
 * derives its display values from two fields: Type decides buy or sell, pending or open, and
 * Profit decides sign and colour. These derived values feed list rows directly.
 */
using System.Globalization;

namespace DorlaZo.Mobile.Models;

/// <summary>An open position, a pending order or a closed deal, as the server sends it.</summary>
public partial class Order
{
    public int Ticket { get; set; }
    public string Symbol { get; set; } = "";
    public string Type { get; set; } = "";
    public double Lots { get; set; }
    public double OpenPrice { get; set; }
    public double ClosePrice { get; set; }
    public DateTime? OpenTime { get; set; }
    public DateTime? CloseTime { get; set; }
    public double Profit { get; set; }
    public double Swap { get; set; }
    public double Commission { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// Defaults to 5 when the server omits it, so DetailLine then formats OpenPrice with "F5", five
    /// decimals.
    /// </summary>
    public int Digits { get; set; } = 5;
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }

    /// <summary>
    /// This is a case-insensitive prefix match, so "BuyLimit" and "buystop" count as buy. Every
    /// other type, including a deposit line, takes the sell colours.
    /// </summary>
    public bool IsBuy => Type.StartsWith("Buy", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// This is a substring match: "SellStop" and "BuyLimit" are pending, while "Buy" and "Sell" are
    /// not.
    /// </summary>
    public bool IsPending => Type.Contains("Limit", StringComparison.OrdinalIgnoreCase)
                             || Type.Contains("Stop", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike IsBuy, this is an exact, case-sensitive match, so only "Buy" and "Sell" count as
    /// positions.
    /// </summary>
    public bool IsPosition => Type is "Buy" or "Sell";

    /// <summary>
    /// Zero counts as a gain and gets "+". Invariant N2 groups thousands with commas: 1234.5 gives
    /// "+1,234.50", and -3 gives "-3.00".
    /// </summary>
    public string ProfitStr => (Profit >= 0 ? "+" : "") + Profit.ToString("N2", CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses the same threshold as ProfitStr, so a zero profit shows the gain colour.
    /// </summary>
    public Color ProfitColor => Profit >= 0 ? Color.FromArgb("#26D0A5") : Color.FromArgb("#FF5D6C");
    public Color TypeColor => IsBuy ? Color.FromArgb("#26D0A5") : Color.FromArgb("#FF5D6C");
    public string BadgeText => Type.ToUpperInvariant();
    /// <summary>
    /// These are the TypeColor hues with a leading 0x33 alpha byte in the ARGB string, giving a
    /// translucent badge background.
    /// </summary>
    public Color BadgeColor => IsBuy ? Color.FromArgb("#3326D0A5") : Color.FromArgb("#33FF5D6C");
    /// <summary>
    /// Lots is always shown with two decimals and the price with Digits decimals. For example, Lots
    /// 0.1, OpenPrice 1.08234 and Digits 5 give "0.10 @ 1.08234".
    /// </summary>
    public string DetailLine =>
        $"{Lots.ToString("0.00", CultureInfo.InvariantCulture)} @ {OpenPrice.ToString("F" + Digits, CultureInfo.InvariantCulture)}";
}

public class ModifyOrderRequest
{
    public double Price { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
}

/// <summary>A live price as the quote hub and /api/market/quotes send it.</summary>
public class Quote
{
    public string Symbol { get; set; } = "";
    public string? Description { get; set; }
    public string? Category { get; set; }
    public double Bid { get; set; }
    public double Ask { get; set; }
    public int Digits { get; set; } = 5;
    public double High { get; set; }
    public double Low { get; set; }
    public double Open { get; set; }
    public double PrevClose { get; set; }
    public double SwapLong { get; set; }
    public double SwapShort { get; set; }
    public DateTime Time { get; set; }
}

public class Symbol
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public int Digits { get; set; }
}

/// <summary>Per-symbol day and month change.</summary>
public class ChangeDto
{
    public string Symbol { get; set; } = "";
    public double Daily { get; set; }
    public double Monthly { get; set; }
}

public class Mover
{
    public string Symbol { get; set; } = "";
    public string Description { get; set; } = "";
    public double Daily { get; set; }
    public double Weekly { get; set; }
    public double Monthly { get; set; }
}

public class SentimentSnapshot
{
    /// <summary>
    /// One instance is created once and returned on every access; its Items list starts empty.
    /// </summary>
    public static SentimentSnapshot Empty { get; } = new();
    public string? Source { get; set; }
    public List<SentimentItem> Items { get; set; } = new();
}

public class SentimentItem
{
    public string Symbol { get; set; } = "";
    public double LongPct { get; set; }
    public double ShortPct { get; set; }
}

public class PriceAlertFired
{
    public string Symbol { get; set; } = "";
    public string Direction { get; set; } = "";
    public double TriggerPrice { get; set; }
    public string? Note { get; set; }
}

public class PriceAlertDto
{
    public int Id { get; set; }
    public string Symbol { get; set; } = "";
    /// <summary>
    /// PriceAlertRow treats exactly "Below" as below and shows any other value as above.
    /// </summary>
    public string Direction { get; set; } = "";
    public double Price { get; set; }
    public string? Note { get; set; }
    public bool Triggered { get; set; }
}

public class PriceAlertCreate
{
    public string Symbol { get; set; } = "";
    /// <summary>
    /// AlertsViewModel sends exactly "Above" or "Below" here.
    /// </summary>
    public string Direction { get; set; } = "";
    public double Price { get; set; }
    public string? Note { get; set; }
}

public class DrawingsDto
{
    public string Symbol { get; set; } = "";
    public string Tf { get; set; } = "";
    /// <summary>
    /// ChartViewModel treats a null or blank value as an empty drawing array "[]".
    /// </summary>
    public string? DrawingsJson { get; set; }
}
