// Stand-in for the Android.Graphics drawing calls the app makes (bitmap, canvas, paint, path),
// handed on to SkiaSharp, which does the drawing and the PNG encoding for real.
using SkiaSharp;

namespace Android.Graphics
{
    public readonly struct Color
    {
        internal readonly SKColor Value;
        private Color(SKColor value) => Value = value;
        public static Color Rgb(int red, int green, int blue) => new(new SKColor((byte)red, (byte)green, (byte)blue));
    }

    public sealed class Bitmap : IDisposable
    {
        public sealed class Config
        {
            public static readonly Config? Argb8888 = new();
        }

        public sealed class CompressFormat
        {
            public static readonly CompressFormat? Png = new();
        }

        internal readonly SKBitmap Sk;
        private Bitmap(SKBitmap sk) => Sk = sk;

        /// <summary>
        /// The config is ignored, and every bitmap is RGBA8888 with premultiplied alpha; Android's
        /// createBitmap uses the config it is given.
        /// </summary>
        public static Bitmap CreateBitmap(int width, int height, Config config)
            => new(new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));

        /// <summary>
        /// The format is ignored, PNG is always written, and true comes back unchecked; Android
        /// writes the requested format and can return false.
        /// </summary>
        public bool Compress(CompressFormat format, int quality, System.IO.Stream stream)
        {
            using var data = Sk.Encode(SKEncodedImageFormat.Png, quality);
            data.SaveTo(stream);
            return true;
        }

        public void Dispose() => Sk.Dispose();
    }

    public sealed class Canvas : IDisposable
    {
        private readonly SKCanvas _sk;
        public Canvas(Bitmap bitmap) => _sk = new SKCanvas(bitmap.Sk);
        public void DrawColor(Color color) => _sk.Clear(color.Value);
        public void DrawPath(Path path, Paint paint) => _sk.DrawPath(path.Sk, paint.Sk);
        public void Dispose() => _sk.Dispose();
    }

    [Flags]
    public enum PaintFlags { AntiAlias = 1 }

    public sealed class Paint : IDisposable
    {
        public enum Style { Fill, Stroke, FillAndStroke }
        public enum Join { Miter, Round, Bevel }
        public enum Cap { Butt, Round, Square }

        internal readonly SKPaint Sk = new();

        public Paint(PaintFlags flags) => Sk.IsAntialias = flags.HasFlag(PaintFlags.AntiAlias);

        public Color Color { set => Sk.Color = value.Value; }
        public float StrokeWidth { get => Sk.StrokeWidth; set => Sk.StrokeWidth = value; }
        public Join StrokeJoin { set => Sk.StrokeJoin = (SKStrokeJoin)value; }
        public Cap StrokeCap { set => Sk.StrokeCap = (SKStrokeCap)value; }

        public void SetStyle(Style style) => Sk.Style = (SKPaintStyle)style;

        public void Dispose() => Sk.Dispose();
    }

    public sealed class Path : IDisposable
    {
        internal readonly SKPath Sk = new();
        public void MoveTo(float x, float y) => Sk.MoveTo(x, y);
        public void LineTo(float x, float y) => Sk.LineTo(x, y);
        public void Dispose() => Sk.Dispose();
    }
}
