namespace DorlaZo.Mobile.ViewModels;

/// <summary>
/// One line of the book: the i-th bid level beside the i-th ask level, with the volume summed
/// from the best price down to this level (cumulative) on each side.
/// </summary>
public sealed class DepthLevelRow
{
    public string BidPriceStr { get; init; } = "";
    public string AskPriceStr { get; init; } = "";
    /// <summary>Cumulative volume, as text.</summary>
    public string BidVolStr { get; init; } = "";
    public string AskVolStr { get; init; } = "";
    /// <summary>Cumulative volume against the deepest cumulative volume of both sides, 0–100.</summary>
    public double BidVolPct { get; init; }
    public double AskVolPct { get; init; }
    /// <summary>What a tap on the price hands to PickPriceCommand; null where the side has no level.</summary>
    public DepthPick? BidPick { get; init; }
    public DepthPick? AskPick { get; init; }
}

/// <summary>A price picked in the book and the side of the order to start there ("buy"/"sell").</summary>
public sealed record DepthPick(string Side, double Price);

/// <summary>The ladder's column captions.</summary>
public sealed class DepthHeader
{
    public string BidPriceCaption { get; init; } = "";
    public string AskPriceCaption { get; init; } = "";
    public string BidVolCaption { get; init; } = "";
    public string AskVolCaption { get; init; } = "";
}
