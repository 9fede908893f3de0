/*
 * Holds the data for one donut slice in init-only properties, which default to empty strings and a
 * gray color.
 */
namespace DorlaZo.Mobile.Controls;

/// <summary>
/// 甜甜圈图的一份切片。
/// </summary>
public sealed class DonutSlice
{
    public double Value { get; init; }
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    /// <summary>切片颜色，默认灰色。</summary>
    public Microsoft.Maui.Graphics.Color Color { get; init; } = Microsoft.Maui.Graphics.Colors.Gray;
    /// <summary>切片的展示文本(可选)。</summary>
    public string? Text { get; init; }
}
