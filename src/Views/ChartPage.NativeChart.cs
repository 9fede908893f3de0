/*
 * Draws a candlestick price chart with a price axis, indicator overlays and an RSI sub-panel, plus
 * a separate strip of date labels, onto MAUI graphics canvases. ChartDrawable.Draw splits its
 * rectangle into a candle area, a 52-wide price column on the right and an RSI panel below. It
 * maps prices linearly over the padded high/low range of the bars, then calls
 * DrawIndicatorOverlays and DrawRsiPanel with the same per-bar slot width so their points line up
 * with the candles. TimeAxisDrawable derives the same slot width from its own width, so dates
 * align only when both drawables share a width and the same Bars list.
 */
using DorlaZo.Mobile.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;

namespace DorlaZo.Mobile.Views;

public partial class ChartPage : ContentPage
{
    // Inner drawable: chart area only
    sealed class ChartDrawable : IDrawable
    {
        /// <summary>
        /// Each bar gets an equal-width slot, with index i at x = left + i * width / count; the
        /// indicator arrays are read by the same index, so they must be aligned with this list.
        /// </summary>
        public List<CompactBarDto>        Bars  { get; set; } = new();
        /// <summary>
        /// A value of zero or less hides the bid line and its price tag.
        /// </summary>
        public double                     Bid   { get; set; }
        public string                     Sym   { get; set; } = "";
        /// <summary>
        /// When null, no overlays and no RSI line are drawn, though the empty RSI panel background
        /// is still filled.
        /// </summary>
        public ChartIndicatorSnapshot?    Ind   { get; set; }

        public void Draw(ICanvas canvas, RectF dr)
        {
            // Right margin for price axis
            const float PriceW  = 52f;
            const float PAD     = 3f;
            const float RSI_H   = 52f;   // height of RSI sub-panel
            const float RSI_GAP = 5f;    // gap between candle area and RSI

            var bars = Bars;
            // For example, a 400 by 300 rectangle gives a 348-wide candle area and a 300 - 52 - 5
            // = 243-tall candle area.
            float cw  = dr.Width - PriceW;     // candle area width
            float ch  = dr.Height - RSI_H - RSI_GAP; // candle area height

            // Background
            canvas.FillColor = Color.FromArgb("#d9dadd");
            canvas.FillRectangle(dr.X, dr.Y, cw, ch);
            canvas.FillColor = Color.FromArgb("#e8e8e8");
            canvas.FillRectangle(dr.X + cw, dr.Y, PriceW, ch);
            // RSI panel
            var rsiY = dr.Y + ch + RSI_GAP;
            canvas.FillColor = Color.FromArgb("#d9dadd");
            canvas.FillRectangle(dr.X, rsiY, cw, RSI_H);
            canvas.FillColor = Color.FromArgb("#e8e8e8");
            canvas.FillRectangle(dr.X + cw, rsiY, PriceW, RSI_H);

            // Returning here also avoids Max/Min on an empty list, which would throw, and the
            // division by the bar count below.
            if (bars.Count == 0)
            {
                canvas.FontColor = Colors.Gray;
                canvas.FontSize  = 13f;
                canvas.DrawString("No data", dr.X, dr.Y, cw, ch, HorizontalAlignment.Center, VerticalAlignment.Center);
                return;
            }

            var maxV  = bars.Max(b => b.High);
            var minV  = bars.Min(b => b.Low);
            // pad price range by 2.5% so candles don't touch the edges
            var pad   = (maxV - minV) * 0.025 + 0.0001;
            var top   = maxV + pad;
            var range = top - (minV - pad);
            if (range <= 0) range = 0.0001;

            // The bottom of the padded range maps to the bottom edge dr.Y + ch and top maps to
            // dr.Y, so higher prices get smaller y values; Px does not clamp values outside the
            // range.
            float Px(double v) => (float)(dr.Y + ch - (v - (minV - pad)) / range * ch);

            // Y grid + price labels
            canvas.Antialias = true;
            // Six lines (i = 0..5) step from top down to the padded minimum, and each label is
            // vertically centred on its line by the -7 offset inside a 14-high box.
            for (int i = 0; i <= 5; i++)
            {
                var price = top - i * (range / 5.0);
                var y     = Px(price);
                canvas.StrokeColor = Color.FromArgb("#c0c3c7");
                canvas.StrokeSize  = 0.6f;
                canvas.DrawLine(dr.X, y, dr.X + cw, y);
                canvas.FontColor = Color.FromArgb("#1a1a1a");
                canvas.FontSize  = 10f;
                canvas.DrawString(price.ToString("F5"), dr.X + cw + 1, y - 7, PriceW - 2, 14,
                    HorizontalAlignment.Left, VerticalAlignment.Center);
            }

            // Indicator overlay lines
            DrawIndicatorOverlays(canvas, dr, cw, ch, minV - pad, range);

            // Bars
            int   n  = bars.Count;
            // The slot width is split into a body of slot minus PAD, never narrower than 1,
            // centred in the slot by the offset computed below.
            float cw2 = cw / n;
            float bw  = Math.Max(1f, cw2 - PAD);

            for (int i = 0; i < n; i++)
            {
                var b    = bars[i];
                float x  = dr.X + i * cw2 + (cw2 - bw) / 2f;
                float oY = Px(b.Open), cY = Px(b.Close);
                float hY = Px(b.High), lY = Px(b.Low);
                // An unchanged close (equal to open) is drawn as a bullish candle.
                bool  bull = b.Close >= b.Open;

                // MT4 terminal_green
                var wickColor = bull ? Color.FromArgb("#2e9c52") : Color.FromArgb("#c73a3a");
                // wick
                canvas.StrokeColor = wickColor;
                canvas.StrokeSize  = 1f;
                canvas.DrawLine(x + bw / 2f, hY, x + bw / 2f, lY);
                // body (fill only, no stroke, slightly inset like MT4)
                float insetX = bw >= 4f ? 1f : 0f;
                float bodyW  = bw - insetX * 2f;
                canvas.FillColor = bull ? Color.FromArgb("#6cc070") : Color.FromArgb("#dc1414");
                // The height is at least 1, so a bar whose open equals its close still shows a
                // visible line.
                canvas.FillRectangle(x + insetX, Math.Min(oY, cY), bodyW, Math.Max(1f, Math.Abs(oY - cY)));
            }


            // RSI separator line (above RSI panel)
            canvas.StrokeColor = Color.FromArgb("#c0c3c7");
            canvas.StrokeSize  = 0.6f;
            canvas.DrawLine(dr.X, rsiY - 2, dr.X + cw, rsiY - 2);

            // Borders around the candle area and the RSI area (MT4 style)
            canvas.StrokeColor = Color.FromArgb("#315a79");
            canvas.StrokeSize  = 1f;
            canvas.DrawRectangle(dr.X, dr.Y, cw, ch);
            canvas.DrawRectangle(dr.X, rsiY, cw, RSI_H);

            // The slot width cw / bars.Count is the same one used for the candles, so RSI points
            // sit under their candles.
            DrawRsiPanel(canvas, dr, rsiY, bars, cw, cw / bars.Count, RSI_H);

            // Current bid dashed line
            if (Bid > 0)
            {
                // The bid uses the same Px mapping as the candles, so a bid outside the bars'
                // padded range lands outside the candle area.
                float bidY = Px(Bid);
                canvas.StrokeColor = Color.FromArgb("#1565C0");
                canvas.StrokeSize  = 1.2f;
                canvas.StrokeDashPattern = new float[] { 6, 4 };
                canvas.DrawLine(dr.X, bidY, dr.X + cw, bidY);
                // The dash pattern is cleared so that the strokes drawn after this line are solid.
                canvas.StrokeDashPattern = null;

                canvas.FillColor = Color.FromArgb("#1565C0");
                canvas.FillRectangle(dr.X + cw, bidY - 8, PriceW, 16);
                canvas.FontColor = Colors.White;
                canvas.FontSize  = 9f;
                canvas.DrawString(Bid.ToString("F5"), dr.X + cw + 2, bidY - 7, PriceW - 4, 14,
                    HorizontalAlignment.Left, VerticalAlignment.Center);
            }

            // Symbol label top-right
            canvas.FontColor = Color.FromArgb("#315a79");
            canvas.FontSize  = 11f;
            // The label box ends 4 units before the price column, so the right-aligned symbol
            // stays inside the candle area.
            canvas.DrawString(Sym, dr.X, dr.Y + 2, cw - 4, 16, HorizontalAlignment.Right, VerticalAlignment.Top);
        }

        /// <summary>
        /// Draws indicator lines and bands over the candle area.
        /// Y coordinates are mapped using the same price range as candles.
        /// </summary>
        private void DrawIndicatorOverlays(ICanvas canvas, RectF dr, float cw, float ch,
                                            double minPad, double range)
        {
            if (Ind is null) return;

            // This matches Draw's Px because minPad and range are passed in from there.
            float Px(double v) => (float)(dr.Y + ch - (v - minPad) / range * ch);

            canvas.Antialias = true;

            // Both local helpers centre each value in its bar slot, using the same slot width as
            // the candles.
            void DrawLine(double?[] arr, string color, float sw = 1.5f, float[]? dash = null)
                => IndicatorLines.DrawIndicatorLine(canvas, arr, Bars.Count, color, sw, dash,
                                                     i => dr.X + i * (cw / Bars.Count) + (cw / Bars.Count) / 2f,
                                                     v => Px(v));

            void DrawBand(double?[] upper, double?[] lower, string color)
                => IndicatorLines.DrawIndicatorBand(canvas, upper, lower, Bars.Count, color,
                                                     i => dr.X + i * (cw / Bars.Count) + (cw / Bars.Count) / 2f,
                                                     v => Px(v));

            // Bollinger Bands first (behind SAR)
            if (Ind.Bb is not null)
            {
                // The band is drawn before the dashed middle line, so the middle line stays on
                // top.
                DrawBand(Ind.Bb.Upper, Ind.Bb.Lower, "#FF8800");
                DrawLine(Ind.Bb.Middle, "#FF8800", 1.5f, new float[] { 5f, 3f });
            }

            // SAR (off-chart if SarOffChart == true)
            if (Ind.Sar is not null && !(Ind.SarOffChart ?? true))
            {
                DrawLine(Ind.Sar, "#FFA500", 2f);
            }

            // Fast MA
            if (Ind.FastMA is not null)
                DrawLine(Ind.FastMA, "#FFD700", 1.8f);
        }

        /// <summary>Sub-panel below candles showing the RSI oscillator (0-100).</summary>
        private void DrawRsiPanel(ICanvas canvas, RectF dr, float panelTopY,
                                   List<CompactBarDto> bars, float cw, float cw2, float panelH)
        {
            if (Ind?.Rsi is null) return;

            // Values 0..100 map to the panel's bottom..top; with panelH 52, a value of 70 lands at
            // panelTopY + 15.6.
            float PyR(double v) => panelTopY + (float)((1 - v / 100.0) * panelH);

            canvas.Antialias = true;

            // Background
            canvas.FillColor = Color.FromArgb("#d9dadd");
            canvas.FillRectangle(dr.X, panelTopY, cw, panelH);

            // Reference lines at 70 (overbought), 50 (neutral), 30 (oversold)
            canvas.StrokeColor = Color.FromArgb("#9ca0a6");
            canvas.StrokeSize  = 0.5f;
            foreach (int lvl in new[] { 30, 50, 70 })
            {
                float y = PyR(lvl);
                canvas.DrawLine(dr.X, y, dr.X + cw, y);
                canvas.FontColor = Color.FromArgb("#6f7378");
                canvas.FontSize  = 9f;
                // The 70 label sits below its line, the 30 label above it, and the 50 label is
                // centred on it, which keeps the labels inside the panel.
                float vy = lvl == 70 ? y + 2f : (lvl == 30 ? y - 12f : y - 7f);
                canvas.DrawString(lvl.ToString(),
                    dr.X + cw + 2, vy, 50, 11,
                    HorizontalAlignment.Left, VerticalAlignment.Center);
            }

            // RSI line
            canvas.StrokeColor  = Color.FromArgb("#7f7f7f");
            canvas.StrokeSize   = 1;
            var path = new PathF();
            bool started = false;
            double lastVal = 0;
            for (int i = 0; i < bars.Count; i++)
            {
                // Null entries and indexes past the array's end are skipped, and LineTo joins the
                // points across any such gaps.
                if (Ind.Rsi.Length <= i || Ind.Rsi[i] is null) continue;
                float x = dr.X + i * cw2 + cw2 / 2f;
                float y = PyR(Ind.Rsi[i]!.Value);
                if (!started) { started = true; path.MoveTo(x, y); }
                else path.LineTo(x, y);
                lastVal = Ind.Rsi[i]!.Value;
            }
            canvas.DrawPath(path);

            // Current RSI value badge
            if (started)
            {
                float badgeY = PyR(lastVal);
                canvas.FillColor = Color.FromArgb("#707070");
                canvas.FillRectangle(dr.X + cw, badgeY - 8, 45, 16);
                canvas.FontColor = Colors.White;
                canvas.FontSize  = 9;
                canvas.DrawString(lastVal.ToString("F1"), dr.X + cw + 2, badgeY - 7, 43, 14,
                    HorizontalAlignment.Left, VerticalAlignment.Center);
            }


            // "RSI(period)" label top-left of RSI panel
            canvas.FontColor = Color.FromArgb("#6f7378");
            canvas.FontSize  = 8;
            // The period shown is the RSI array length divided by 20 when Bollinger data is
            // present, or by 14 otherwise; for example, 140 values without Bollinger data give
            // "RSI(10)".
            canvas.DrawString($"RSI({Ind.Rsi.Length / Math.Max(1, Ind.Bb is not null ? 20 : 14)})",
                dr.X + 2, panelTopY + 2, 70, 12,
                HorizontalAlignment.Left, VerticalAlignment.Top);
        }
    }

    // Drawable for the date axis strip
    sealed class TimeAxisDrawable : IDrawable
    {
        public List<CompactBarDto> Bars { get; set; } = new();

        public void Draw(ICanvas canvas, RectF dr)
        {
            canvas.FillColor = Color.FromArgb("#d9dadd");
            canvas.FillRectangle(dr);

            var bars = Bars;
            // With no bars, only the background is painted.
            if (bars.Count == 0) return;

            int   maxLabels = 6;
            // With 100 bars the step is 16, giving labels at indexes 0, 16, …, 96 (seven labels);
            // below six bars the integer division gives 0, so the step becomes 1.
            int   step      = Math.Max(1, bars.Count / maxLabels);
            float cw2       = dr.Width / bars.Count;

            canvas.FontColor = Color.FromArgb("#6f7378");
            canvas.FontSize  = 9f;

            for (int i = 0; i < bars.Count; i += step)
            {
                // Ts holds Unix seconds; the result is in UTC, and "MM/dd" uses the current
                // culture's date separator.
                var ts  = DateTimeOffset.FromUnixTimeSeconds(bars[i].Ts);
                var str = ts.ToString("MM/dd");
                // x is measured from 0 rather than dr.X, and each label is centred in a 70-wide
                // box around the middle of its slot.
                float x = i * cw2 + cw2 / 2f;
                canvas.DrawString(str, x - 35, 2, 70, dr.Height - 4,
                    HorizontalAlignment.Center, VerticalAlignment.Center);
            }
        }
    }

}
