/*
 * Paints the launcher's surfaces in code with WPF drawing primitives. It builds one cached
 * backdrop bitmap, frozen DrawingBrushes for the header, panel and footer, a frozen progress brush
 * and animatable button brushes. Angle-based linear gradients and corner-sized radial glows are
 * laid out in absolute coordinates of a caller-given box. The backdrop and the panel's blurred
 * glow are rasterised once into pixel arrays, post-processed by hand and cached in static fields.
 * Each button brush's inner gradient is kept unfrozen and recorded in a weak table, so SetMotion
 * can later start or stop its sliding animation.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace UpdaterInterface
{
    public static class SitePaint
    {
        /// <summary>
        /// Filled on the first LaunchGlow call, frozen, then reused by every later Panel call.
        /// </summary>
        private static BitmapSource launchGlow;
        /// <summary>
        /// Filled on the first Backdrop call; later calls return the same frozen bitmap.
        /// </summary>
        private static BitmapSource backdrop;

        /// <summary>
        /// Alpha is a 0..1 fraction scaled and rounded to a byte, e.g. a = 0.075 gives
        /// round(19.125) = 19.
        /// </summary>
        private static Color Rgba(int r, int g, int b, double a)
        {
            return Color.FromArgb((byte)Math.Round(a * 255), (byte)r, (byte)g, (byte)b);
        }

        private static Color Rgb(int r, int g, int b)
        {
            return Rgba(r, g, b, 1);
        }

        /// <summary>
        /// Keeps the RGB and zeroes only the alpha, so a fade toward this colour changes only
        /// opacity.
        /// </summary>
        private static Color Clear(Color c)
        {
            return Color.FromArgb(0, c.R, c.G, c.B);
        }

        private static GradientStop Stop(Color color, double position)
        {
            return new GradientStop(color, position);
        }

        /// <summary>
        /// Degrees work like a CSS angle: 0 runs bottom to top, 90 left to right, 180 top to
        /// bottom. The line passes through the box centre with length |w·sinθ| + |h·cosθ|, so the
        /// stops at 0 and 1 touch opposite corners. Example: 135° on a 100×50 box gives length
        /// 106.07 and points (12.5, -12.5) to (87.5, 62.5).
        /// </summary>
        private static LinearGradientBrush Linear(Rect box, double degrees, params GradientStop[] stops)
        {
            double rad = degrees * Math.PI / 180;
            double dx = Math.Sin(rad);
            double dy = -Math.Cos(rad);
            double len = Math.Abs(box.Width * dx) + Math.Abs(box.Height * dy);
            double cx = box.X + box.Width / 2;
            double cy = box.Y + box.Height / 2;
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.MappingMode = BrushMappingMode.Absolute;
            brush.StartPoint = new Point(cx - dx * len / 2, cy - dy * len / 2);
            brush.EndPoint = new Point(cx + dx * len / 2, cy + dy * len / 2);
            brush.ColorInterpolationMode = ColorInterpolationMode.SRgbLinearInterpolation;
            brush.SpreadMethod = GradientSpreadMethod.Pad;
            foreach (GradientStop stop in stops)
            {
                brush.GradientStops.Add(stop);
            }
            // Frozen brushes are immutable and shareable; Button clones its result to get an
            // unfrozen copy it can animate.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// x and y are fractions of the box for the centre, and the radius reaches the farthest
        /// corner. Example: a 100×50 box with x = 0.5, y = 0 gives centre (50, 0) and radius √(50²
        /// + 50²) ≈ 70.7, which the stop offsets scale.
        /// </summary>
        private static RadialGradientBrush Circle(Rect box, double x, double y, params GradientStop[] stops)
        {
            double cx = box.X + x * box.Width;
            double cy = box.Y + y * box.Height;
            double rx = Math.Max(Math.Abs(cx - box.Left), Math.Abs(cx - box.Right));
            double ry = Math.Max(Math.Abs(cy - box.Top), Math.Abs(cy - box.Bottom));
            double radius = Math.Sqrt(rx * rx + ry * ry);
            RadialGradientBrush brush = new RadialGradientBrush();
            brush.MappingMode = BrushMappingMode.Absolute;
            brush.Center = new Point(cx, cy);
            brush.GradientOrigin = new Point(cx, cy);
            brush.RadiusX = radius;
            brush.RadiusY = radius;
            brush.ColorInterpolationMode = ColorInterpolationMode.SRgbLinearInterpolation;
            brush.SpreadMethod = GradientSpreadMethod.Pad;
            foreach (GradientStop stop in stops)
            {
                brush.GradientStops.Add(stop);
            }
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A glow fades from the colour at the centre to its transparent twin at the end offset,
        /// and padding keeps it transparent beyond that.
        /// </summary>
        private static RadialGradientBrush Glow(Rect box, double x, double y, Color color, double end)
        {
            return Circle(box, x, y, Stop(color, 0), Stop(Clear(color), end));
        }

        private static void Fill(DrawingContext dc, Brush brush, Rect box)
        {
            dc.DrawRectangle(brush, null, box);
        }

        /// <summary>
        /// Draws a one-unit white line along the top edge of the box at the given alpha.
        /// </summary>
        private static void Highlight(DrawingContext dc, Rect box, double alpha)
        {
            Fill(dc, new SolidColorBrush(Rgba(255, 255, 255, alpha)), new Rect(box.X, box.Y, box.Width, 1));
        }

        /// <summary>
        /// The viewbox is exactly 0,0,w,h and the viewport is the whole target, so the drawing is
        /// stretched to whatever element it paints. Button passes freeze = false because freezing
        /// would also freeze the gradient inside, which SetMotion animates.
        /// </summary>
        private static Brush Finish(DrawingGroup group, double w, double h, bool freeze = true)
        {
            DrawingBrush brush = new DrawingBrush(group);
            brush.ViewboxUnits = BrushMappingMode.Absolute;
            brush.Viewbox = new Rect(0, 0, w, h);
            brush.ViewportUnits = BrushMappingMode.RelativeToBoundingBox;
            brush.Viewport = new Rect(0, 0, 1, 1);
            brush.Stretch = Stretch.Fill;
            brush.AlignmentX = AlignmentX.Left;
            brush.AlignmentY = AlignmentY.Top;
            brush.TileMode = TileMode.None;
            if (freeze) brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Zero or negative sizes throw before any drawing is built.
        /// </summary>
        private static Rect Box(double w, double h)
        {
            if (w <= 0 || h <= 0)
            {
                throw new ArgumentOutOfRangeException("w", "Surface dimensions must be positive.");
            }
            return new Rect(0, 0, w, h);
        }

        /// <summary>
        /// Renders a fixed 1042×739 picture in two layers, screen-blends them per pixel, darkens
        /// three shadow regions and caches the result.
        /// </summary>
        public static BitmapSource Backdrop()
        {
            if (backdrop != null) return backdrop;

            const double bw = 1042, bh = 739;
            Rect clip = new Rect(0, 0, bw, bh);
            // Both rects reach well past the clip, so gradient offsets are measured over their
            // full extent and only a slice of each shows inside the 1042×739 area.
            Rect bg = new Rect(-438.5, -1280, 1919, 6577.296875);
            Rect hero = new Rect(-438.5, -292, 1919, 1224);
            DrawingVisual rear = new DrawingVisual();
            using (DrawingContext dc = rear.RenderOpen())
            {
                dc.PushClip(new RectangleGeometry(clip));
                Fill(dc, Linear(bg, 180, Stop(Rgb(13, 7, 11), 0), Stop(Rgb(20, 9, 15), 0.42), Stop(Rgb(7, 5, 8), 1)), bg);
                Fill(dc, Glow(bg, 0.90, 0.66, Rgba(114, 255, 119, 0.075), 0.30), bg);
                Fill(dc, Glow(bg, 0.08, 0.56, Rgba(82, 44, 30, 0.18), 0.34), bg);
                Fill(dc, Glow(bg, 0.12, 0.14, Rgba(102, 58, 34, 0.22), 0.32), bg);
                Fill(dc, Circle(bg, 0.74, -0.04,
                    Stop(Rgba(39, 86, 55, 0.24), 0), Stop(Rgba(39, 86, 55, 0.24), 0.12),
                    Stop(Rgba(18, 53, 36, 0.14), 0.20), Stop(Rgba(0, 0, 0, 0), 0.43)), bg);
                // The mask keeps the hero layer fully opaque down to 52% of its height, then fades
                // it out at the bottom.
                dc.PushOpacityMask(Linear(hero, 180, Stop(Rgb(255, 255, 255), 0), Stop(Rgb(255, 255, 255), 0.52), Stop(Rgba(255, 255, 255, 0), 1)));
                // Lines start at -438.5 and step 84 units while x < 1480.5, giving 23 lines,
                // several of them outside the clip.
                for (double x = hero.X; x < hero.Right; x += 84)
                {
                    Fill(dc, new SolidColorBrush(Rgba(255, 255, 255, 0.024)), new Rect(x, hero.Y, 1, hero.Height));
                }
                Fill(dc, Glow(hero, 0.5, 0, Rgba(42, 95, 58, 0.10), 0.5), hero);
                Fill(dc, Linear(hero, 90, Stop(Rgba(0, 0, 0, 0.62), 0), Stop(Rgba(0, 0, 0, 0), 0.26),
                    Stop(Rgba(0, 0, 0, 0), 0.7), Stop(Rgba(0, 0, 0, 0.72), 1)), hero);
                // Each Push needs a matching Pop: these close the opacity mask and then the clip.
                dc.Pop();
                dc.Pop();
            }

            DrawingVisual light = new DrawingVisual();
            using (DrawingContext dc = light.RenderOpen())
            {
                dc.PushClip(new RectangleGeometry(clip));
                // This opacity applies to the whole warm layer, on top of each glow's own alpha.
                dc.PushOpacity(0.58);
                dc.PushOpacityMask(Linear(hero, 180, Stop(Rgb(255, 255, 255), 0), Stop(Rgb(255, 255, 255), 0.88), Stop(Rgba(255, 255, 255, 0), 1)));
                Fill(dc, Glow(hero, 0.28, 0.84, Rgba(255, 77, 46, 0.10), 0.30), hero);
                Fill(dc, Glow(hero, 0.68, 0.72, Rgba(248, 200, 90, 0.11), 0.32), hero);
                Fill(dc, Glow(hero, 0.82, 0.28, Rgba(80, 45, 30, 0.14), 0.27), hero);
                Fill(dc, Glow(hero, 0.16, 0.38, Rgba(104, 59, 34, 0.18), 0.28), hero);
                dc.Pop();
                dc.Pop();
                // Three pops undo the mask, the opacity and the clip, in that order.
                dc.Pop();
            }

            // Rendering the layers separately lets them be combined with a blend that
            // DrawingContext does not offer.
            byte[] pixels = RenderPixels(rear, (int)bw, (int)bh);
            byte[] warmth = RenderPixels(light, (int)bw, (int)bh);
            // Screen blend per channel, p + w·(1 − p/255), on bytes 0..2 (blue, green, red in
            // Pbgra32), leaving alpha unchanged. Example: p = 40 and w = 100 give 40 + 84.3 → 124.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                for (int c = 0; c < 3; c++)
                {
                    pixels[i + c] = (byte)Math.Min(255, Math.Round(pixels[i + c] + warmth[i + c] * (1 - pixels[i + c] / 255.0)));
                }
            }
            // Each call darkens only pixels outside its rounded box; with radius 0 the whole first
            // strip's interior is left alone.
            AddBackdropShadow(pixels, (int)bw, (int)bh, new Rect(0, 0, bw, 32), 0, 60, 16, 0.36);
            AddBackdropShadow(pixels, (int)bw, (int)bh, new Rect(26, 48, 989, 58), 19, 60, 16, 0.36);
            AddBackdropShadow(pixels, (int)bw, (int)bh, new Rect(26, 448, 989, 278), 18, 80, 24, 0.34);
            // The stride is the width times four bytes per Pbgra32 pixel.
            backdrop = BitmapSource.Create((int)bw, (int)bh, 96, 96, PixelFormats.Pbgra32, null, pixels, (int)bw * 4);
            backdrop.Freeze();
            return backdrop;
        }

        /// <summary>
        /// Rasterises the visual at 96 DPI and copies it out as tightly packed Pbgra32 rows.
        /// </summary>
        private static byte[] RenderPixels(Visual visual, int width, int height)
        {
            RenderTargetBitmap target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            byte[] pixels = new byte[width * height * 4];
            target.CopyPixels(pixels, width * 4, 0);
            return pixels;
        }

        /// <summary>
        /// Renders a black rounded rectangle with a drop shadow, then multiplies the colour
        /// channels of pixels by (1 − shadow alpha). Pixels whose centres fall inside the rounded
        /// shape are skipped, so only the shadow outside the shape darkens the backdrop.
        /// </summary>
        private static void AddBackdropShadow(
            byte[] pixels, int width, int height, Rect box, double radius, double blur, double depth, double opacity)
        {
            DrawingVisual shape = new DrawingVisual();
            // Direction 270 points straight down, so depth moves the shadow that many units below
            // the shape.
            shape.Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                ShadowDepth = depth,
                Direction = 270,
                BlurRadius = blur,
                Opacity = opacity,
                RenderingBias = RenderingBias.Quality
            };
            using (DrawingContext dc = shape.RenderOpen())
            {
                dc.DrawRoundedRectangle(Brushes.Black, null, box, radius, radius);
            }
            byte[] shadow = RenderPixels(shape, width, height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int o = (y * width + x) * 4;
                    // Fully transparent shadow pixels would leave the pixel unchanged, so they are
                    // skipped early.
                    if (shadow[o + 3] == 0) continue;
                    double px = x + 0.5, py = y + 0.5;
                    // ox and oy measure how far the pixel centre sits into a corner zone beyond
                    // the radius inset. Example: radius 19 on a box at (26, 48) with centre (27.5,
                    // 49.5) gives ox = oy = 17.5, and 612.5 > 361, so that corner pixel is outside
                    // the curve and gets darkened.
                    if (px >= box.Left && px <= box.Right && py >= box.Top && py <= box.Bottom)
                    {
                        double ox = Math.Max(0, Math.Max(box.Left + radius - px, px - box.Right + radius));
                        double oy = Math.Max(0, Math.Max(box.Top + radius - py, py - box.Bottom + radius));
                        if (ox * ox + oy * oy <= radius * radius) continue;
                    }
                    // Only B, G and R are scaled; the backdrop's alpha byte is left as it was.
                    double remaining = 1 - shadow[o + 3] / 255.0;
                    for (int c = 0; c < 3; c++)
                    {
                        pixels[o + c] = (byte)Math.Round(pixels[o + c] * remaining);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a frozen top-to-bottom tinted brush with a faint top highlight, stretched to its
        /// target.
        /// </summary>
        public static Brush Header(double w, double h)
        {
            Rect box = Box(w, h);
            DrawingGroup d = new DrawingGroup();
            using (DrawingContext dc = d.Open())
            {
                dc.PushClip(new RectangleGeometry(box));
                Fill(dc, Linear(box, 180, Stop(Rgba(39, 21, 23, 0.78), 0), Stop(Rgba(17, 10, 14, 0.64), 1)), box);
                Highlight(dc, box, 0.08);
                dc.Pop();
            }
            return Finish(d, w, h, true);
        }

        public static Brush Panel(double w, double h)
        {
            Rect box = Box(w, h);
            DrawingGroup d = new DrawingGroup();
            using (DrawingContext dc = d.Open())
            {
                dc.PushClip(new RectangleGeometry(box));
                Fill(dc, Linear(box, 135, Stop(Rgba(39, 19, 22, 0.78), 0), Stop(Rgba(15, 8, 12, 0.62), 1)), box);
                Fill(dc, Glow(box, 0.82, 0.82, Rgba(255, 77, 46, 0.16), 0.38), box);
                Fill(dc, Glow(box, 0.09, 0.12, Rgba(255, 206, 98, 0.15), 0.34), box);
                Highlight(dc, box, 0.07);
                // Places the cached 296×296 glow mostly above the top edge, so the clip shows only
                // its lower part. Example: w = 989 puts the image's left edge at 473.6 and spans y
                // from -198 to 98.
                double px = w * 0.76 - 260;
                dc.DrawImage(LaunchGlow(), new Rect(px - 18, -198, 296, 296));
                dc.Pop();
            }
            return Finish(d, w, h, true);
        }

        public static Brush Footer(double w, double h)
        {
            Rect box = Box(w, h);
            DrawingGroup d = new DrawingGroup();
            using (DrawingContext dc = d.Open())
            {
                dc.PushClip(new RectangleGeometry(box));
                Fill(dc, Linear(box, 145, Stop(Rgba(50, 28, 27, 0.7), 0), Stop(Rgba(22, 11, 15, 0.78), 1)), box);
                Fill(dc, Glow(box, 0.24, 0, Rgba(255, 247, 232, 0.10), 0.34), box);
                Highlight(dc, box, 0.055);
                // A 1-unit inset; Math.Max keeps the size non-negative when w or h is below 2.
                Rect inner = new Rect(1, 1, Math.Max(0, w - 2), Math.Max(0, h - 2));
                dc.PushOpacity(0.72);
                Fill(dc, Linear(inner, 135, Stop(Rgba(255, 255, 255, 0.055), 0), Stop(Rgba(0, 0, 0, 0), 0.42),
                    Stop(Rgba(248, 200, 90, 0.035), 1)), inner);
                dc.Pop();
                // This halo box sticks out past the top-right corner, and the outer clip trims it.
                Rect halo = new Rect(w - 82, -34, 110, 110);
                Fill(dc, Glow(halo, 0.5, 0.5, Rgba(248, 200, 90, 0.11), 0.66), halo);
                dc.Pop();
            }
            return Finish(d, w, h, true);
        }

        /// <summary>
        /// Same as a flow position of 0, the unshifted gradient.
        /// </summary>
        public static Brush Button(double w, double h, bool primary)
        {
            return Button(w, h, primary, 0);
        }

        /// <summary>
        /// The gradient spans a box 1.8 times the button's size, shifted left by
        /// 0.8·w·flowPosition, so only part of it shows through the button.
        /// </summary>
        public static Brush Button(double w, double h, bool primary, double flowPosition)
        {
            Rect box = Box(w, h);
            DrawingGroup d = new DrawingGroup();
            // Values outside 0..1 are clamped.
            flowPosition = Math.Max(0, Math.Min(1, flowPosition));
            Rect motionBox = new Rect(-0.8 * w * flowPosition, -0.4 * h, w * 1.8, h * 1.8);
            // Clone gives an unfrozen copy of the frozen gradient, which BeginAnimation needs.
            LinearGradientBrush gradient = primary
                ? Linear(motionBox, 135, Stop(Rgb(75, 23, 22), 0), Stop(Rgb(148, 60, 32), 0.48), Stop(Rgb(217, 120, 46), 1)).Clone()
                : Linear(motionBox, 135, Stop(Rgba(94, 59, 42, 0.94), 0), Stop(Rgba(53, 35, 32, 0.92), 0.48), Stop(Rgba(20, 12, 14, 0.96), 1)).Clone();
            using (DrawingContext dc = d.Open())
            {
                dc.PushClip(new RectangleGeometry(box));
                Fill(dc, gradient, box);
                Highlight(dc, box, primary ? 0.22 : 0.10);
                dc.PushOpacity(0.36);
                Fill(dc, Linear(box, 180, Stop(Rgba(255, 255, 255, 0.07), 0), Stop(Rgba(255, 255, 255, 0), 0.54)), box);
                Fill(dc, Glow(box, 0.24, 0.08, Rgba(255, 226, 154, 0.18), 0.32), box);
                dc.Pop();
                dc.Pop();
            }
            // Left unfrozen, so this brush and its gradient stay tied to the thread that created
            // them.
            Brush brush = Finish(d, w, h, false);
            // Keyed by the returned brush; each call makes a new brush, so Add never meets a
            // duplicate key. Travel is always -0.8·w from the recorded points.
            motions.Add(brush, new ButtonMotion
            {
                Gradient = gradient,
                Start = gradient.StartPoint,
                End = gradient.EndPoint,
                Travel = -0.8 * w
            });
            return brush;
        }

        /// <summary>
        /// Starts or stops the sliding gradient of a brush made by Button. Null, unregistered
        /// brushes and a request for the current state do nothing.
        /// </summary>
        public static void SetMotion(Brush brush, bool enabled)
        {
            ButtonMotion motion;
            if (brush == null || !motions.TryGetValue(brush, out motion) || motion.Enabled == enabled) return;
            motion.Enabled = enabled;
            if (enabled)
            {
                motion.Gradient.BeginAnimation(LinearGradientBrush.StartPointProperty, Flow(motion.Start, motion.Travel));
                motion.Gradient.BeginAnimation(LinearGradientBrush.EndPointProperty, Flow(motion.End, motion.Travel));
            }
            else
            {
                // Passing null removes each animation; the stored points are then written back as
                // base values.
                motion.Gradient.BeginAnimation(LinearGradientBrush.StartPointProperty, null);
                motion.Gradient.BeginAnimation(LinearGradientBrush.EndPointProperty, null);
                motion.Gradient.StartPoint = motion.Start;
                motion.Gradient.EndPoint = motion.End;
            }
        }

        /// <summary>
        /// Keeps the live gradient, its resting points, the horizontal travel and whether animation
        /// is running.
        /// </summary>
        private sealed class ButtonMotion
        {
            public LinearGradientBrush Gradient;
            public Point Start, End;
            public double Travel;
            public bool Enabled;
        }

        /// <summary>
        /// Weak keys let a button brush be collected together with its entry, with no explicit
        /// removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Brush, ButtonMotion> motions = new ConditionalWeakTable<Brush, ButtonMotion>();

        /// <summary>
        /// Eases from `from` to `from + dx` horizontally over 3.25 s with the ease-in-out spline,
        /// then auto-reverses, so a full cycle takes 6.5 s and repeats forever.
        /// </summary>
        private static PointAnimationUsingKeyFrames Flow(Point from, double dx)
        {
            PointAnimationUsingKeyFrames flow = new PointAnimationUsingKeyFrames();
            flow.Duration = TimeSpan.FromSeconds(3.25);
            flow.AutoReverse = true;
            flow.RepeatBehavior = RepeatBehavior.Forever;
            flow.KeyFrames.Add(new LinearPointKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            flow.KeyFrames.Add(new SplinePointKeyFrame(
                new Point(from.X + dx, from.Y),
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.25)),
                new KeySpline(0.42, 0, 0.58, 1)));
            return flow;
        }

        /// <summary>
        /// A plain frozen left-to-right gradient in absolute coordinates; an element larger than
        /// w×h gets the end colours padded past the box instead of stretching.
        /// </summary>
        public static Brush Progress(double w, double h)
        {
            return Linear(Box(w, h), 90, Stop(Rgb(168, 72, 37), 0), Stop(Rgb(255, 142, 37), 0.68), Stop(Rgb(248, 200, 90), 1));
        }

        /// <summary>
        /// Draws a soft radial glow, blurs it in software with a separable Gaussian and caches the
        /// frozen 296×296 result.
        /// </summary>
        private static BitmapSource LaunchGlow()
        {
            if (launchGlow != null) return launchGlow;
            DrawingVisual shape = new DrawingVisual();
            using (DrawingContext dc = shape.RenderOpen())
            {
                // The 18-unit inset on every side matches the blur's half-width of 18 taps.
                Rect box = new Rect(18, 18, 260, 260);
                Fill(dc, Glow(box, 0.5, 0.5, Rgba(248, 200, 90, 0.22), 0.64), box);
            }
            RenderTargetBitmap target = new RenderTargetBitmap(296, 296, 96, 96, PixelFormats.Pbgra32);
            target.Render(shape);
            byte[] pixels = new byte[296 * 296 * 4];
            target.CopyPixels(pixels, 296 * 4, 0);
            // The 37 taps use exp(−i²/72), a Gaussian with sigma 6. Their sum is about 15, so
            // after normalising the centre weight is about 0.066.
            double[] kernel = new double[37];
            double sum = 0;
            for (int i = -18; i <= 18; i++)
            {
                double v = Math.Exp(-(i * i) / 72.0);
                kernel[i + 18] = v;
                sum += v;
            }
            for (int i = 0; i < kernel.Length; i++) kernel[i] /= sum;
            // The horizontal pass stays in doubles, so rounding happens only once, after the
            // vertical pass.
            double[] horizontal = new double[pixels.Length];
            byte[] output = new byte[pixels.Length];
            for (int y = 0; y < 296; y++)
            {
                for (int x = 0; x < 296; x++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        double total = 0;
                        for (int k = -18; k <= 18; k++)
                        {
                            int sample = x + k;
                            // Samples past the image edge are skipped without renormalising, so
                            // they count as transparent.
                            if (sample < 0 || sample >= 296) continue;
                            total += pixels[(y * 296 + sample) * 4 + c] * kernel[k + 18];
                        }
                        horizontal[(y * 296 + x) * 4 + c] = total;
                    }
                }
            }
            for (int y = 0; y < 296; y++)
            {
                for (int x = 0; x < 296; x++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        double total = 0;
                        for (int k = -18; k <= 18; k++)
                        {
                            int sample = y + k;
                            if (sample < 0 || sample >= 296) continue;
                            total += horizontal[(sample * 296 + x) * 4 + c] * kernel[k + 18];
                        }
                        // Rounded and clamped to 0..255 before storing as a byte.
                        output[(y * 296 + x) * 4 + c] = (byte)Math.Max(0, Math.Min(255, Math.Round(total)));
                    }
                }
            }
            launchGlow = BitmapSource.Create(296, 296, 96, 96, PixelFormats.Pbgra32, null, output, 296 * 4);
            launchGlow.Freeze();
            return launchGlow;
        }
    }
}
