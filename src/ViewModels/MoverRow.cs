/*
 * Holds one init-only display row: a symbol, its description, and daily, weekly and monthly text,
 * each paired with its own color.
 */
using Microsoft.Maui.Graphics;

namespace DorlaZo.Mobile.ViewModels;

public sealed class MoverRow
{
    public string Symbol { get; init; } = "";
    public string Description { get; init; } = "";
    public string DailyStr { get; init; } = "";
    /// <summary>
    /// Each color stays gray unless an initializer sets it.
    /// </summary>
    public Color DailyColor { get; init; } = Colors.Gray;
    public string WeeklyStr { get; init; } = "";
    public Color WeeklyColor { get; init; } = Colors.Gray;
    public string MonthlyStr { get; init; } = "";
    public Color MonthlyColor { get; init; } = Colors.Gray;
}
