using Microsoft.Maui.Graphics;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>One row for the sentiment bar.</summary>
public sealed class SentimentDisplayRow
{
    public string Symbol { get; init; } = "";
    public double LongFraction { get; init; }   // raw 0–1
    /// <summary>
    /// Display text is supplied separately from LongFraction, not derived here.
    /// </summary>
    public string LongPctStr { get; init; } = "";
    public string ShortPctStr { get; init; } = "";
}
