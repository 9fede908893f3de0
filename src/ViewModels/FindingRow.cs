using Microsoft.Maui.Graphics;

namespace DorlaZo.Mobile.ViewModels;

/// <summary>One finding of the analysis, as a sentence in the colour of its tone.</summary>
public sealed class FindingRow
{
    public string Text { get; init; } = "";
    public Color Color { get; init; } = Colors.Gray;
}
