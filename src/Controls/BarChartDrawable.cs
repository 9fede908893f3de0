/*
 * Draws a category bar chart onto a canvas for a GraphicsView, drawing nothing when Items is empty
 * or the area has no size. Draw picks a layout from Orientation. The vertical layout puts bars
 * above or below a shared zero line, splitting the height between positive and negative values.
 * The horizontal layout splits the width into a name column, a bar area and a value column, with
 * bars either starting at the left edge or spreading out from a centre axis. The public fields are
 * read fresh on every Draw call, and colors are looked up through Tok.Get with fixed hex
 * fallbacks.
 */
using DorlaZo.Mobile.Converters;
using Microsoft.Maui.Graphics;

namespace DorlaZo.Mobile.Controls;

/// <summary>
///分类柱图(等宽等距柱)的纯绘制单元，供 <see cref="Microsoft.Maui.Controls.GraphicsView"/> 使用。
///  · 垂直(<see cref="BarChartOrientation.Vertical"/>)：底部类别标签、零基线上下分居；
///    正值 Up 绿 / 负值 Down 红。
///  · 水平(<see cref="BarChartOrientation.Horizontal"/>)：左侧名称栏 + 中间条形 + 右侧数值栏，
///    按幅度比例给条长。
/// 未解析到语义色时 <see cref="Tok.Get"/> 回退固定 hex。
/// </summary>
internal sealed class BarChartDrawable : IDrawable
{
    /// <summary>
    /// Bars are drawn in list order, one equal slot per item.
    /// </summary>
    public List<BarChartItem> Items = [];
    public BarChartOrientation Orientation;
    public bool ShowValueLabels = true;
    public bool ShowCategoryLabels = true;
    /// <summary>水平模式下条形是否画在中轴两侧(正值向右、负值向左)。</summary>
    public bool Diverging;

    public void Draw(ICanvas canvas, RectF dirty)
    {
        // Returning early on an empty list also keeps the later width / n and height / n divisions
        // from dividing by zero.
        if (Items.Count == 0 || dirty.Width <= 0 || dirty.Height <= 0)
        {
            return;
        }
        if (Orientation == BarChartOrientation.Horizontal)
        {
            DrawHorizontal(canvas, dirty);
        }
        else
        {
            DrawVertical(canvas, dirty);
        }
    }

    private void DrawVertical(ICanvas canvas, RectF dirty)
    {
        var up = Tok.Get("Up", "#26D0A5");
        var down = Tok.Get("Down", "#FF5D6C");
        var line2 = Tok.Get("Line2", "#21FFFFFF");
        var muted2 = Tok.Get("Muted2", "#606E86");
        var catH = ShowCategoryLabels ? 14f : 0f;
        var valH = ShowValueLabels ? 13f : 0f;
        // With both label rows on, catH is 14 and valH is 13, so a height of 100 gives baseY 86;
        // the Max keeps the plot band from inverting on very small heights.
        var baseY = Math.Max(valH + 1f, dirty.Height - catH);
        // 正负侧高度按最大值比例分配，每侧占比限制在 10%–90%
        var maxPos = Items.Where(b => b.Value > 0).Select(b => b.Value).DefaultIfEmpty(0).Max();
        var maxNeg = Items.Where(b => b.Value < 0).Select(b => -b.Value).DefaultIfEmpty(0).Max();
        var total = maxPos + maxNeg;
        // Example: maxPos 30 and maxNeg 10 give ratio 0.75, so zeroY = 13 + 73 * 0.75 = 67.75;
        // all-positive data clamps to 0.9, leaving a 10% band below zero, and total 0 centres the
        // line.
        var ratio = total > 0 ? Math.Min(0.9, Math.Max(0.1, maxPos / total)) : 0.5;
        var zeroY = valH + (float)((baseY - valH) * ratio);
        canvas.StrokeColor = line2;
        canvas.StrokeSize = 1f;
        canvas.DrawLine(0f, zeroY, dirty.Width, zeroY);
        var n = Items.Count;
        var slotW = dirty.Width / n;
        // The bar takes 62% of its slot, clamped to 2–30; a width of 300 with 5 items gives a slot
        // of 60, and 37.2 clamps to 30.
        var barW = (float)Math.Max(2, Math.Min(slotW * 0.62, 30));
        canvas.FontSize = 8f;
        for (var i = 0; i < n; i++)
        {
            var b = Items[i];
            var cx = slotW * i + slotW / 2f;
            // Zero counts as positive, so it takes the Up color.
            var isPos = b.Value >= 0;
            var color = b.Color ?? (isPos ? up : down);
            var h = 0f;
            // Each bar gets at least 2% of its side's height: value 0.1 against maxPos 30 gives
            // 0.0033, raised to 0.02.
            if (isPos && maxPos > 0) h = (float)(Math.Max(0.02, b.Value / maxPos) * (zeroY - valH));
            else if (!isPos && maxNeg > 0) h = (float)(Math.Max(0.02, -b.Value / maxNeg) * (baseY - zeroY));
            // A zero value still gets the 2% height from above, so this Value check is what keeps
            // it from drawing a bar.
            if (h > 0.5f && b.Value != 0)
            {
                canvas.FillColor = color;
                var top = isPos ? zeroY - h : zeroY;
                canvas.FillRoundedRectangle(cx - barW / 2, top, barW, h, 2f);
            }
            if (ShowValueLabels && b.Value != 0 && !string.IsNullOrEmpty(b.ValueText))
            {
                canvas.FontColor = color;
                // Positive labels sit 12 above the bar top (the label is 11 high); negative labels
                // sit 1 below the bar bottom.
                var ty = isPos ? zeroY - h - 12f : zeroY + h + 1f;
                canvas.DrawString(b.ValueText, cx - slotW / 2, ty, slotW, 11f,
                    HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
            }
            if (ShowCategoryLabels)
            {
                canvas.FontColor = muted2;
                canvas.DrawString(b.Label, cx - slotW / 2, baseY + 2f, slotW, catH,
                    HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
            }
        }
    }

    private void DrawHorizontal(ICanvas canvas, RectF dirty)
    {
        var up = Tok.Get("Up", "#26D0A5");
        var down = Tok.Get("Down", "#FF5D6C");
        var line2 = Tok.Get("Line2", "#21FFFFFF");
        var muted = Tok.Get("Muted", "#8F9DB2");
        var txt = Tok.Get("Txt", "#EEF3F9");
        var n = Items.Count;
        var slotH = dirty.Height / n;
        // The bar is half the slot height, clamped to 4–16.
        var barH = (float)Math.Max(4, Math.Min(slotH * 0.5, 16));
        // The name column is at most 72 or 28% of the width, and the value column is at most 64 or
        // 26%; turning a label row off gives its space to the bars.
        var catW = ShowCategoryLabels ? Math.Min(72f, dirty.Width * 0.28f) : 0f;
        var valW = ShowValueLabels ? Math.Min(64f, dirty.Width * 0.26f) : 0f;
        var left = catW;
        var right = dirty.Width - valW;
        // The floor of 1 keeps span positive when the two columns fill the whole width.
        var span = Math.Max(1f, right - left);
        // 条长按 |值| 相对最大绝对值的比例
        var amax = Items.Select(r => Math.Abs(r.Value)).DefaultIfEmpty(0).Max();
        canvas.FontSize = 10f;
        for (var i = 0; i < n; i++)
        {
            var b = Items[i];
            var top = slotH * i;
            var cy = top + slotH / 2f;
            var color = b.Color ?? (b.Value >= 0 ? up : down);
            if (ShowCategoryLabels)
            {
                canvas.FontColor = muted;
                canvas.DrawString(b.Label, 0, top, catW - 6f, slotH,
                    HorizontalAlignment.Left, VerticalAlignment.Center, TextFlow.ClipBounds);
            }
            if (Diverging)
            {
                // 中轴两侧：正值向右、负值向左
                var axis = left + span / 2f;
                canvas.StrokeColor = line2;
                canvas.StrokeSize = 1f;
                // The axis is redrawn for each row and covers only the middle 70% of the slot, so
                // it shows as segments.
                canvas.DrawLine(axis, top + slotH * 0.15f, axis, top + slotH * 0.85f);
                var half = span / 2f;
                // Example: amax 50, value -25 and span 200 give half 100 and w 50, so the bar runs
                // from axis - 50 to the axis.
                var w = amax > 0 ? (float)(Math.Abs(b.Value) / amax * half) : 0f;
                if (w > 0.5f)
                {
                    canvas.FillColor = color;
                    if (b.Value >= 0)
                    {
                        canvas.FillRoundedRectangle(axis, cy - barH / 2, w, barH, 2f);
                    }
                    else
                    {
                        canvas.FillRoundedRectangle(axis - w, cy - barH / 2, w, barH, 2f);
                    }
                }
            }
            else
            {
                // Every bar starts at the left edge, so negative values are told apart only by
                // their color.
                var w = amax > 0 ? (float)(Math.Abs(b.Value) / amax * span) : 0f;
                if (w > 0.5f)
                {
                    canvas.FillColor = color;
                    canvas.FillRoundedRectangle(left, cy - barH / 2, w, barH, 2f);
                }
            }
            if (ShowValueLabels && !string.IsNullOrEmpty(b.ValueText))
            {
                canvas.FontColor = txt;
                // The value text is right-aligned in its column, 4 in from the bar area.
                canvas.DrawString(b.ValueText, right + 4f, top, valW - 4f, slotH,
                    HorizontalAlignment.Right, VerticalAlignment.Center, TextFlow.ClipBounds);
            }
        }
    }
}
