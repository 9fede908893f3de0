using Microsoft.Maui.Graphics;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>One symbol of the analysis: how often it was traded and what it netted.</summary>
public sealed class SymbolRow
{
    public string Symbol { get; init; } = "";
    public int Count { get; init; }
    public string NetStr { get; init; } = "";
    public Color NetColor { get; init; } = Colors.Gray;
}
