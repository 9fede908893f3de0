/*
 * Draws a series of closing values as a sparkline on an Android bitmap and returns it PNG-encoded,
 * or null for unusable input. Points are spaced evenly across the width and scaled between the
 * series' min and max inside a 10-pixel margin. They are then stroked as one antialiased path
 * whose color depends on the up flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Graphics;
using Paint = Android.Graphics.Paint;

namespace DorlaZo.Mobile.Services;

public class ChartSnapshotService : IChartSnapshotService
{
    public byte[]? RenderSparklinePng(IReadOnlyList<double> closes, int width, int height, bool up)
    {
        // At least two points are needed because xStep divides by n - 1.
        if (closes == null || closes.Count < 2 || width <= 0 || height <= 0) return null;

        var min = closes.Min();
        var max = closes.Max();
        var range = max - min;
        // A flat series gets range 1, so every point normalizes to 0 and sits on the bottom
        // margin.
        if (range <= 0) range = 1;

        int n = closes.Count;
        float xStep = (width - 20f) / (n - 1);

        using var bmp = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888!);
        using var canvas = new Canvas(bmp);
        canvas.DrawColor(Android.Graphics.Color.Rgb(19, 22, 29));

        var stroke = up ? 0xFF26D0A5 : 0xFFFF5D6C; // emerald / red
        using var paint = new Paint(PaintFlags.AntiAlias)
        {
            Color = Android.Graphics.Color.Rgb(
                (int)((stroke >> 16) & 0xFF),
                (int)((stroke >> 8) & 0xFF),
                (int)(stroke & 0xFF)),
            StrokeWidth = 3f,
        };
        paint.SetStyle(Paint.Style.Stroke);
        paint.StrokeJoin = Paint.Join.Round;
        paint.StrokeCap = Paint.Cap.Round;

        using var path = new Android.Graphics.Path();
        for (int i = 0; i < n; i++)
        {
            float x = 10f + i * xStep;
            double norm = (closes[i] - min) / range;
            // Canvas y grows downward, so the minimum maps to height - 10; with height 100, norm
            // 0.5 gives y 50.
            float y = height - 10f - (float)norm * (height - 20f);
            if (i == 0) path.MoveTo(x, y);
            else path.LineTo(x, y);
        }
        canvas.DrawPath(path, paint);

        using var ms = new MemoryStream();
        bmp.Compress(Bitmap.CompressFormat.Png!, 100, ms);
        return ms.ToArray();
    }
}
