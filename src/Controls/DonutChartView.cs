/*
 * Draws a ring chart. DonutChartView keeps the slices, the centre text and the centre colour as
 * bindable properties. Any change copies all three into its private DonutDrawable and invalidates
 * the view. The drawable splits the ring by each slice's share of the positive total and writes
 * the centre text over the hole.
 */
using DorlaZo.Mobile.Converters;

namespace DorlaZo.Mobile.Controls;

/// <summary>A donut chart: one ring split by <see cref="DonutSlice"/> values, with a text in the hole.</summary>
public class DonutChartView : GraphicsView
{
    public static readonly BindableProperty SlicesProperty = BindableProperty.Create(
        nameof(Slices), typeof(IEnumerable<DonutSlice>), typeof(DonutChartView), null, propertyChanged: Changed);

    public static readonly BindableProperty CentreTextProperty = BindableProperty.Create(
        nameof(CentreText), typeof(string), typeof(DonutChartView), "", propertyChanged: Changed);

    public static readonly BindableProperty CentreColorProperty = BindableProperty.Create(
        nameof(CentreColor), typeof(Color), typeof(DonutChartView), null, propertyChanged: Changed);

    private readonly DonutDrawable _drawable = new();

    public DonutChartView()
    {
        Drawable = _drawable;
        // The default height is 160. The ring's diameter follows the smaller side of the drawn
        // area.
        HeightRequest = 160;
    }

    public IEnumerable<DonutSlice>? Slices
    {
        get => (IEnumerable<DonutSlice>?)GetValue(SlicesProperty);
        set => SetValue(SlicesProperty, value);
    }

    public string CentreText
    {
        get => (string)GetValue(CentreTextProperty);
        set => SetValue(CentreTextProperty, value);
    }

    public Color? CentreColor
    {
        get => (Color?)GetValue(CentreColorProperty);
        set => SetValue(CentreColorProperty, value);
    }

    private static void Changed(BindableObject b, object? oldValue, object? newValue)
    {
        var view = (DonutChartView)b;
        view._drawable.Slices = view.Slices?.ToList() ?? [];
        view._drawable.CentreText = view.CentreText ?? "";
        // When no colour is set, the centre text uses the palette's Txt token, with the given hex
        // as the fallback.
        view._drawable.CentreColor = view.CentreColor ?? Tok.Get("Txt", "#E6ECF5");
        view.Invalidate();
    }

    private sealed class DonutDrawable : IDrawable
    {
        public List<DonutSlice> Slices = [];
        public string CentreText = "";
        public Color CentreColor = Colors.White;

        public void Draw(ICanvas canvas, RectF dirty)
        {
            // Negative values count as zero. With a zero total or an empty area nothing is drawn,
            // not even the centre text.
            var total = Slices.Sum(s => Math.Max(0, s.Value));
            if (total <= 0 || dirty.Width <= 0 || dirty.Height <= 0) return;

            const float ring = 18f;
            // The stroke straddles the arc's path, so taking one ring width off keeps the stroke
            // inside the area. In a 200 by 160 area, size is 142 and the outer edge reaches 71 + 9
            // = 80 from the centre.
            var size = Math.Min(dirty.Width, dirty.Height) - ring;
            var x = dirty.Center.X - size / 2;
            var y = dirty.Center.Y - size / 2;
            canvas.StrokeSize = ring;

            // Slices run clockwise from 12 o'clock, each sweeping its share of 360°.
            float start = 90;
            foreach (var s in Slices)
            {
                // Angles are in degrees counter-clockwise from 3 o'clock, so 90 is the top, and
                // each arc runs clockwise to start - sweep. Values 3 and 1 give 270° from 90 to
                // -180, then 90° from -180 to -270.
                var sweep = (float)(Math.Max(0, s.Value) / total * 360);
                if (sweep <= 0) continue;
                canvas.StrokeColor = s.Color;
                canvas.DrawArc(x, y, size, size, start, start - sweep, true, false);
                start -= sweep;
            }

            canvas.FontColor = CentreColor;
            canvas.FontSize = 16;
            canvas.DrawString(CentreText, dirty, HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }
}
