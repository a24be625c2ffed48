/*
 * Builds WPF broadcast graphics (clocks, titles, RSS tickers, layered CG pages and timers) from
 * document objects, each wrapped in a StudioVisual whose children sit on a canvas of size
 * StudioVisual.CW by CH. Every builder creates its element tree, positions it, often through
 * Place, and registers it with AddTarget, which leaves it invisible until Run plays an enter or
 * exit transition on the registered targets. Live content is driven by DispatcherTimers and
 * animations that start only from the visual's OnLoadedActions; the timers stop through
 * OnUnloadedActions, so the host must invoke both lists. Build picks the builder from the
 * document's runtime type, and the RSS cache is static and shared by every ticker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows.Threading;

namespace SeldaNex
{
    public static class StudioRenderer
    {
        /// <summary>
        /// Italian culture used both to format the clock's date line and to upper-case it, so month
        /// and day names come out in that language.
        /// </summary>
        static readonly System.Globalization.CultureInfo It = new System.Globalization.CultureInfo("it-IT");

        /// <summary>
        /// Accepts any string ColorConverter understands, such as named colors or # hex forms.
        /// Null, blank or unparseable input returns the fallback, because the conversion exception
        /// is swallowed.
        /// </summary>
        public static Color ParseColor(string? s, Color fallback)
        {
            try { if (!string.IsNullOrWhiteSpace(s)) return (Color)ColorConverter.ConvertFromString(s!); } catch { }
            return fallback;
        }

        /// <summary>
        /// The opacity is clamped to 0..1 and multiplied into the parsed alpha, so a translucent
        /// color gets dimmer still: alpha 128 with opacity 0.5 gives round(255*0.5*128/255) = 64.
        /// The brush is frozen, so it can be shared and used across threads but never modified
        /// afterwards.
        /// </summary>
        public static SolidColorBrush Solid(string? hex, double opacity, Color fallback)
        {
            var c = ParseColor(hex, fallback);
            var b = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * Math.Max(0, Math.Min(1, opacity)) * c.A / 255.0), c.R, c.G, c.B));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Blank names fall back to Segoe UI, and so does any exception thrown while constructing
        /// the FontFamily.
        /// </summary>
        static FontFamily Fam(string? name)
        {
            try { return new FontFamily(string.IsNullOrWhiteSpace(name) ? "Segoe UI" : name!); }
            catch { return new FontFamily("Segoe UI"); }
        }

        /// <summary>
        /// Only the exact strings "Sinistra" and "Destra" give left and right alignment. Every
        /// other value, null included, centers the text.
        /// </summary>
        static TextAlignment Align(string a) => a == "Sinistra" ? TextAlignment.Left : a == "Destra" ? TextAlignment.Right : TextAlignment.Center;

        // ---------------------------------------------------------- animation -

        // Concrete (non-generic) transform targets, so binding an animation to
        // a typed property is statically safe (the translate target is a
        // TranslateTransform, the scale target a ScaleTransform).
        static StudioAnimTarget AddTarget(StudioVisual v, FrameworkElement el,
            string animIn, string animOut, int ms, int delay,
            double l, double t, double w, double h, double rotation = 0, double targetOpacity = 1)
        {
            // The group applies scale, then rotation, then translation. Because translation comes
            // last, the pixel offsets Run animates are not affected by the element's scale or
            // rotation. The origin (0.5, 0.5) makes scale and rotation pivot on the element's
            // center. Rotation is set once here and Run never animates it.
            var sc = new ScaleTransform(1, 1);
            var rot = new RotateTransform(rotation);
            var tr = new TranslateTransform();
            var tg = new TransformGroup();
            tg.Children.Add(sc); tg.Children.Add(rot); tg.Children.Add(tr);
            el.RenderTransformOrigin = new Point(0.5, 0.5);
            el.RenderTransform = tg;
            // Starting at opacity 0 keeps the element hidden until Run is called with entering
            // true. The stored TargetOpacity is the value that entrance animates up to.
            el.Opacity = 0;
            var target = new StudioAnimTarget
            {
                El = el, Sc = sc, Tr = tr, In = animIn, Out = animOut,
                Ms = ms, Delay = delay, L = l, T = t, W = w, H = h,
                TargetOpacity = targetOpacity,
            };
            // Targets collects every transition target of the visual, in the order the builders
            // register them.
            v.Targets.Add(target);
            return target;
        }

        // Off-screen offset (pixels in final 1080p space) for a slide/zoom
        // that starts/ends outside the frame. dx/dy add on top of the canvas
        // transform; the element keeps its normal transform at rest.
        static void Hidden(string kind, StudioAnimTarget t, out double dx, out double dy, out double s)
        {
            // Defaults mean no offset and scale 1. Any kind not listed, including "Nessuna" and
            // "Dissolvenza", becomes a pure fade. Example: with L = 100 and W = 300, "Scorri da
            // sinistra" gives dx = -420, which puts the element's right edge 20 px beyond the left
            // edge. "Scorri da destra" gives dx = CW - L + 20, which puts its left edge 20 px past
            // the right edge.
            dx = dy = 0; s = 1;
            switch (kind)
            {
                case "Scorri da sinistra": dx = -(t.L + t.W + 20); break;
                case "Scorri da destra": dx = (StudioVisual.CW - t.L) + 20; break;
                case "Scorri dall'alto": dy = -(t.T + t.H + 20); break;
                case "Scorri dal basso": dy = (StudioVisual.CH - t.T) + 20; break;
                case "Zoom": s = 0.01; break;
                case "Rimbalzo": s = 0.2; break;
            }
        }

        // Runs a single enter or exit transition for one target. `entering`
        // true -> from the hidden pose to rest; false -> rest to the pose.
        public static void Run(StudioAnimTarget t, bool entering, Action completed)
        {
            // An entrance uses the target's In kind and an exit uses its Out kind, and both are
            // resolved to the same hidden pose.
            var kind = entering ? t.In : t.Out;
            Hidden(kind, t, out var dx, out var dy, out var s);
            // 'Nessuna' is an instant toggle: a 1ms transition.
            double keep = kind == "Nessuna" ? 1 : t.Ms;
            // The floor of 1 ms also guards against a zero or negative Ms.
            var dur = TimeSpan.FromMilliseconds(Math.Max(1, keep));
            // The configured delay applies only to entrances. Exits start at once.
            var begin = entering ? TimeSpan.FromMilliseconds(Math.Max(0, t.Delay)) : TimeSpan.Zero;
            IEasingFunction ease;
            // The bounce applies only on entry. An exit uses an ease-in curve, so the element
            // accelerates away instead of decelerating.
            if (entering && kind == "Rimbalzo") ease = new BounceEase { EasingMode = EasingMode.EaseOut, Bounces = 2, Bounciness = 3 };
            else if (entering) ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            else ease = new CubicEase { EasingMode = EasingMode.EaseIn };

            // Every movement shares one duration, start time and easing. HoldEnd keeps the final
            // value after finishing, so an exited element stays transparent and displaced until
            // the next Run.
            DoubleAnimation Anim(double from, double to)
            {
                return new DoubleAnimation(from, to, dur) { BeginTime = begin, EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd };
            }

            // The opacity fade has no easing, so it is linear. It is the only animation that
            // carries the completion callback; since all the animations share duration and start,
            // its Completed marks the end of the whole transition.
            var op = new DoubleAnimation(entering ? 0 : t.TargetOpacity, entering ? t.TargetOpacity : 0, dur) { BeginTime = begin, FillBehavior = FillBehavior.HoldEnd };
            // A null callback is tolerated here, so callers may pass null to skip notification.
            if (completed != null) op.Completed += (_, _) => completed();
            t.El.BeginAnimation(UIElement.OpacityProperty, op);
            // BeginAnimation replaces any animation already running on the same property, so
            // calling Run mid-transition restarts from these explicit from values rather than the
            // current pose.
            t.Tr.BeginAnimation(TranslateTransform.XProperty, Anim(entering ? dx : 0, entering ? 0 : dx));
            t.Tr.BeginAnimation(TranslateTransform.YProperty, Anim(entering ? dy : 0, entering ? 0 : dy));
            t.Sc.BeginAnimation(ScaleTransform.ScaleXProperty, Anim(entering ? s : 1, entering ? 1 : s));
            t.Sc.BeginAnimation(ScaleTransform.ScaleYProperty, Anim(entering ? s : 1, entering ? 1 : s));
        }

        // --------------------------------------------------------------- shared -

        static Brush? BackBrush(string mode, string? color, double opacity)
            => mode == "Nessuno" ? null : Solid(color, opacity, Colors.Black);

        /// <summary>
        /// Only "Arrotondato" rounds the corners, using 0.9×pad with a minimum of 8: pad 20 gives
        /// 18 and pad 5 gives 8. Every other mode has square corners.
        /// </summary>
        static CornerRadius Radius(string mode, double pad) => mode == "Arrotondato" ? new CornerRadius(Math.Max(8, pad * 0.9)) : new CornerRadius(0);

        // Places an element on the 1920x1080 canvas using normalized coords.
        static void Place(FrameworkElement el, double nx, double ny, out double l, out double t, out double w, out double h)
        {
            // Measuring first gives the desired size before any layout pass. The clamped
            // normalized coordinates then pick a point within the free space, so an element
            // smaller than the canvas never extends past it. Example: w = 400 and nx = 0.5 give l
            // = (CW - 400)/2, which centers it. If w exceeds CW, the free space clamps to 0 and l
            // becomes 0.
            el.Measure(new Size(StudioVisual.CW, StudioVisual.CH));
            w = el.DesiredSize.Width; h = el.DesiredSize.Height;
            l = Math.Max(0, Math.Min(1, nx)) * Math.Max(0, StudioVisual.CW - w);
            t = Math.Max(0, Math.Min(1, ny)) * Math.Max(0, StudioVisual.CH - h);
            Canvas.SetLeft(el, l); Canvas.SetTop(el, t);
        }

        // ----------------------------------------------------------------- clock

        public static StudioVisual BuildClock(StudioClockDoc d)
        {
            // A style of exactly "Analogico" selects the dial. Any other style builds the digital
            // readout. Clocks register with no delay and no rotation.
            var v = new StudioVisual { DocName = d.Name };
            FrameworkElement shell = d.Style == "Analogico" ? BuildAnalog(d, v) : BuildDigital(d, v);
            v.Children.Add(shell);
            Place(shell, d.X, d.Y, out double l, out double t, out double w, out double h);
            AddTarget(v, shell, d.AnimIn, d.AnimOut, d.AnimMs, 0, l, t, w, h, 0, 1);
            return v;
        }

        static FrameworkElement BuildDigital(StudioClockDoc d, StudioVisual v)
        {
            // Twelve-hour formats use "tt" with the invariant culture, so the suffix reads AM or
            // PM.
            string fmt = d.Format24 ? (d.ShowSeconds ? "HH:mm:ss" : "HH:mm") : (d.ShowSeconds ? "hh:mm:ss tt" : "hh:mm tt");
            // The text starts as placeholder 8s shaped like the chosen format, so the box can be
            // sized before real digits arrive.
            var tb = new TextBlock
            {
                FontFamily = Fam(d.Font), FontSize = Math.Max(10, d.Size),
                FontWeight = d.Bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = Solid(d.TextColor, 1, Colors.White), HorizontalAlignment = HorizontalAlignment.Center,
                Text = (d.Format24 ? "88:88" : "88:88") + (d.ShowSeconds ? ":88" : "") + (d.Format24 ? "" : " PM"),
            };
            var stack = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(tb);
            TextBlock? dt = null;
            if (d.ShowDate)
            {
                // The date line is 30% of the clock size, at least 8. Its sample text is only used
                // for measurement until Tick replaces it.
                dt = new TextBlock
                {
                    FontFamily = Fam(d.Font), FontSize = Math.Max(8, d.Size * 0.3),
                    Foreground = Solid(d.TextColor, 1, Colors.White), HorizontalAlignment = HorizontalAlignment.Center,
                    Text = "mercoledì 28 settembre 2026".ToUpper(It),
                };
                stack.Children.Add(dt);
            }
            // The border gets a fixed Width and Height from the measured placeholder plus padding
            // on both sides. Later text changes therefore never resize the box; the stack stays
            // centered inside it.
            stack.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var sz = stack.DesiredSize;
            var shell = new Border
            {
                Width = sz.Width + 2 * d.Padding, Height = sz.Height + 2 * d.Padding,
                Background = BackBrush(d.BackMode, d.BackColor, d.BackOpacity), CornerRadius = Radius(d.BackMode, d.Padding),
                BorderBrush = Solid(d.BorderColor, 1, Colors.White), BorderThickness = new Thickness(Math.Max(0, d.BorderThickness)),
                Child = stack,
            };
            // Time digits use the invariant culture. The date uses the Italian culture and is
            // upper-cased with that same culture.
            void Tick()
            {
                var now = DateTime.Now;
                tb.Text = now.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
                if (dt != null) dt.Text = now.ToString("dddd d MMMM yyyy", It).ToUpper(It);
            }
            // Running Tick once here shows real time in the first frame, even before the load
            // actions fire.
            Tick();
            // A 200 ms interval means a new second appears at most 0.2 s late.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (_, _) => Tick();
            // The timer runs only between the host's load and unload calls. If the host never runs
            // OnLoadedActions, the clock stays frozen at the time it was built.
            v.OnLoadedActions.Add(() => { Tick(); timer.Start(); });
            v.OnUnloadedActions.Add(() => timer.Stop());
            return shell;
        }

        static FrameworkElement BuildAnalog(StudioClockDoc d, StudioVisual v)
        {
            // The dial is drawn in a size×size canvas centered at (R, R), with size at least 60.
            double size = Math.Max(60, d.Size);
            double R = size / 2;
            var face = new Canvas { Width = size, Height = size };
            // The face fill is dropped when BackMode is "Nessuno". Otherwise its opacity has a
            // floor of 0.05, so the face never becomes fully invisible.
            var ellipse = new Ellipse { Width = size, Height = size, Fill = d.BackMode == "Nessuno" ? null : Solid(d.FaceColor, Math.Max(0.05, d.BackOpacity), Colors.Black), Stroke = Solid(d.BorderColor, 1, Colors.White), StrokeThickness = Math.Max(0, d.BorderThickness) };
            face.Children.Add(ellipse);
            var faceBrush = Solid(d.HandColor, 1, Colors.White);
            // Sixty ticks are placed 6° apart, with angles measured clockwise from 12 o'clock;
            // hence x = R + sin and y = R − cos, since screen y grows downward. Every fifth tick
            // is a major one: it starts at 0.86R instead of 0.92R, so it is longer, and it is
            // thicker.
            for (int i = 0; i < 60; i++)
            {
                bool major = i % 5 == 0;
                double ang = i * 6 * Math.PI / 180;
                double rOut = R * (major ? 0.86 : 0.92), rIn = R * 0.96;
                face.Children.Add(new Line
                {
                    X1 = R + Math.Sin(ang) * rOut, Y1 = R - Math.Cos(ang) * rOut,
                    X2 = R + Math.Sin(ang) * rIn, Y2 = R - Math.Cos(ang) * rIn,
                    Stroke = faceBrush, StrokeThickness = major ? Math.Max(2, size * 0.012) : Math.Max(1, size * 0.004),
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                });
            }
            if (d.ShowNumbers)
            {
                // Numerals sit every 30° on a 0.72R circle and are centered on their point by
                // subtracting half of their measured size. For k = 3 the angle is 90°, so x =
                // 1.72R and y = R, which is the right edge.
                for (int k = 1; k <= 12; k++)
                {
                    double ang = k * 30 * Math.PI / 180;
                    var num = new TextBlock
                    {
                        Text = k.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        FontFamily = Fam(d.Font), FontSize = size * 0.09,
                        FontWeight = d.Bold ? FontWeights.Bold : FontWeights.Normal,
                        Foreground = Solid(d.TextColor, 1, Colors.White),
                    };
                    num.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double rr = R * 0.72;
                    Canvas.SetLeft(num, R + Math.Sin(ang) * rr - num.DesiredSize.Width / 2);
                    Canvas.SetTop(num, R - Math.Cos(ang) * rr - num.DesiredSize.Height / 2);
                    face.Children.Add(num);
                }
            }
            // Three independent hands rotating around the center pivot.
            RotateTransform Hand(double len, double thick, string color, double tail)
            {
                var rt = new RotateTransform(0, R, R);
                var l = new Line { X1 = R, Y1 = R + tail, X2 = R, Y2 = R - len, Stroke = Solid(color, 1, Colors.White), StrokeThickness = thick, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, RenderTransform = rt };
                face.Children.Add(l);
                return rt;
            }
            var hourRot = Hand(R * 0.5, Math.Max(4, size * 0.035), d.HandColor, 0);
            var minRot = Hand(R * 0.74, Math.Max(3, size * 0.022), d.HandColor, 0);
            // The second hand is optional and gets a tail of 0.14R past the center. secRot stays
            // null when the hand is hidden, and Tick checks for that.
            RotateTransform? secRot = d.ShowSecondHand ? Hand(R * 0.84, Math.Max(2, size * 0.009), d.SecondHandColor, R * 0.14) : null;
            double dot = Math.Max(8, size * 0.04);
            // The pivot dot takes the second-hand color when that hand is shown. It is added last,
            // so it is drawn over the hands.
            var pivot = new Ellipse { Width = dot, Height = dot, Fill = Solid(d.ShowSecondHand ? d.SecondHandColor : d.HandColor, 1, Colors.Red) };
            Canvas.SetLeft(pivot, R - dot / 2); Canvas.SetTop(pivot, R - dot / 2);
            face.Children.Add(pivot);

            void Tick()
            {
                var now = DateTime.Now;
                // Each unit includes the fractions of the smaller ones, so the hands sweep instead
                // of jumping. Example: at 3:30:00, hr = 3.5 gives 105° and min = 30 gives 180°.
                double sec = now.Second + now.Millisecond / 1000.0;
                double min = now.Minute + sec / 60.0;
                double hr = now.Hour % 12 + min / 60.0;
                hourRot.Angle = hr * 30;
                minRot.Angle = min * 6;
                if (secRot != null) secRot.Angle = sec * 6;
            }
            Tick();
            // The 40 ms interval gives about 25 updates per second for a smooth sweep of the
            // second hand.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            timer.Tick += (_, _) => Tick();
            v.OnLoadedActions.Add(() => { Tick(); timer.Start(); });
            v.OnUnloadedActions.Add(() => timer.Stop());
            return face;
        }

        // ----------------------------------------------------------------- title

        public static StudioVisual BuildTitle(StudioTitleDoc d)
        {
            var v = new StudioVisual { DocName = d.Name };
            // A null mode is treated as "Fisso". Any mode that is not one of the two scrolling
            // modes falls through to the static box below.
            string mode = d.Mode ?? "Fisso";
            var tb = new TextBlock
            {
                FontFamily = Fam(d.Font), FontSize = Math.Max(10, d.Size),
                FontWeight = d.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = d.Italic ? FontStyles.Italic : FontStyles.Normal,
                Foreground = Solid(d.TextColor, 1, Colors.White), TextAlignment = Align(d.Align),
            };
            if (d.Shadow)
                tb.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 4, Opacity = 0.85, Color = Colors.Black };

            double pad = Math.Max(0, d.Padding);
            // "Barra intera" is mapped to "Rettangolo" only to obtain a background brush. Radius
            // later sees the real mode, so the full bar keeps square corners.
            var bgBrush = BackBrush(d.BackMode == "Barra intera" ? "Rettangolo" : d.BackMode, d.BackColor, d.BackOpacity);
            var strokeB = Solid(d.BorderColor, 1, Colors.White);
            var thick = new Thickness(Math.Max(0, d.BorderThickness));

            FrameworkElement shell;
            if (mode == "Scorrimento orizzontale")
            {
                // Carriage returns are removed and each line feed becomes five spaces, so the
                // crawl is a single line. It is measured without limits to get its natural width.
                tb.Text = (d.Text ?? "").Replace("\r", "").Replace("\n", "     ");
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double tw = tb.DesiredSize.Width, th = tb.DesiredSize.Height;
                // The clipping canvas spans the full width at the text's height, so text outside
                // it is hidden as it slides.
                var clip = new Canvas { Width = StudioVisual.CW, Height = th, ClipToBounds = true };
                clip.Children.Add(tb);
                Canvas.SetTop(tb, 0);
                // The bar is padded only above and below, because the text travels across the
                // whole width.
                var bar = new Border { Width = StudioVisual.CW, Background = bgBrush, BorderBrush = strokeB, BorderThickness = thick, Padding = new Thickness(0, pad, 0, pad) };
                bar.Child = clip;
                shell = bar;
                // The speed is in pixels per second, at least 20. The text starts just off the
                // right edge and ends fully off the left, so the distance is CW + tw. Example: a
                // distance of 3000 px at speed 100 takes 30 s.
                double speed = Math.Max(20, d.Speed);
                double dur = (StudioVisual.CW + tw) / speed;
                var anim = new DoubleAnimation(StudioVisual.CW, -tw, TimeSpan.FromSeconds(dur))
                {
                    RepeatBehavior = d.Loop ? RepeatBehavior.Forever : new RepeatBehavior(1),
                };
                // Starting the text at CW keeps it hidden before the animation begins on load.
                Canvas.SetLeft(tb, StudioVisual.CW);
                v.OnLoadedActions.Add(() => tb.BeginAnimation(Canvas.LeftProperty, anim));
            }
            else if (mode == "Scorrimento verticale")
            {
                // The text wraps at 60% of CW and is measured under that constraint. It then
                // scrolls up through a window 80% of CH tall, from just below the window (Top =
                // viewH) until it is fully above it (Top = -th).
                tb.TextWrapping = TextWrapping.Wrap;
                tb.MaxWidth = StudioVisual.CW * 0.6;
                tb.Text = d.Text ?? "";
                tb.Measure(new Size(tb.MaxWidth, double.PositiveInfinity));
                double tw = tb.DesiredSize.Width, th = tb.DesiredSize.Height;
                double viewH = StudioVisual.CH * 0.8;
                var clip = new Canvas { Width = tw, Height = viewH, ClipToBounds = true };
                clip.Children.Add(tb);
                // Pinning Width to the measured width makes the canvas lay the text out exactly as
                // it was measured.
                tb.Width = tw;
                Canvas.SetTop(tb, viewH);
                var box = new Border { Background = bgBrush, BorderBrush = strokeB, BorderThickness = thick, Padding = new Thickness(pad), CornerRadius = Radius(d.BackMode, pad) };
                box.Child = clip;
                shell = box;
                double speed = Math.Max(20, d.Speed);
                // Distance viewH + th at the clamped speed: a 400 px window with 600 px of text at
                // 50 px/s takes 20 s.
                var anim = new DoubleAnimation(viewH, -th, TimeSpan.FromSeconds((viewH + th) / speed))
                {
                    RepeatBehavior = d.Loop ? RepeatBehavior.Forever : new RepeatBehavior(1),
                };
                v.OnLoadedActions.Add(() => tb.BeginAnimation(Canvas.TopProperty, anim));
            }
            else
            {
                // The text wraps at 94% of the canvas minus padding on both sides, never narrower
                // than 200.
                tb.TextWrapping = TextWrapping.Wrap;
                tb.MaxWidth = Math.Max(200, StudioVisual.CW * 0.94 - 2 * pad);
                tb.Text = d.Text ?? "";
                var box = new Border { Background = bgBrush, BorderBrush = strokeB, BorderThickness = thick, Padding = new Thickness(pad), CornerRadius = Radius(d.BackMode, pad) };
                box.Child = tb;
                shell = box;
                // The box is widened to the full canvas. The text must be detached from the border
                // before the grid can adopt it, because a WPF element can have only one parent.
                // Its horizontal alignment copies the text alignment, so the text block sits left,
                // right or centered inside the bar.
                if (d.BackMode == "Barra intera")
                {
                    box.MinWidth = StudioVisual.CW;
                    // full-width bar anchored left/right via grid instead
                    box.Child = null;
                    var grid = new Grid();
                    grid.Children.Add(tb);
                    box.Child = grid;
                    tb.HorizontalAlignment = tb.TextAlignment == TextAlignment.Left ? HorizontalAlignment.Left : tb.TextAlignment == TextAlignment.Right ? HorizontalAlignment.Right : HorizontalAlignment.Center;
                }
            }
            v.Children.Add(shell);
            // Full-width bars and horizontal crawls span the canvas, so only their vertical
            // position is taken from the document.
            double nx = (d.BackMode == "Barra intera" || mode == "Scorrimento orizzontale") ? 0 : d.X;
            Place(shell, nx, d.Y, out double l, out double t, out double w, out double h);
            // AddTarget runs after Place, so the stored rectangle is the final one that Hidden
            // uses for off-screen offsets.
            AddTarget(v, shell, d.AnimIn, d.AnimOut, d.AnimMs, 0, l, t, w, h, 0, 1);
            return v;
        }

        // ------------------------------------------------------------------ RSS

        static readonly Dictionary<string, (DateTime when, List<string> titles)> RssCache = new Dictionary<string, (DateTime, List<string>)>();

        /// <summary>
        /// Only enabled sources with a non-blank URL are read. The cache is keyed by the exact URL
        /// string. A failed load is not stored, so the next refresh retries it. Blank titles are
        /// dropped, and each source contributes at least one item even when MaxItemsPerSource is 0
        /// or negative. Example: two sources with a maximum of 3, one returning ten titles and one
        /// failing, yield three headlines.
        /// </summary>
        static async System.Threading.Tasks.Task<List<string>> FetchHeadlines(StudioRssDoc d)
        {
            // Sources are read one after another in the order they are listed;
            // each one is cached for a minute and a failing source adds nothing.
            var all = new List<string>();
            foreach (var src in d.Sources.Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Url)))
            {
                List<string>? titles = null;
                lock (RssCache)
                {
                    // An entry younger than 60 seconds is reused as is; the stored list instance
                    // itself is returned.
                    if (RssCache.TryGetValue(src.Url, out var c) && (DateTime.Now - c.when).TotalSeconds < 60) titles = c.titles;
                }
                if (titles == null)
                {
                    try
                    {
                        titles = (await RssReader.LoadAsync(src.Url)).Select(x => x.Title).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                        lock (RssCache) RssCache[src.Url] = (DateTime.Now, titles);
                    }
                    catch { titles = new List<string>(); }
                }
                all.AddRange(titles.Take(Math.Max(1, d.MaxItemsPerSource)));
            }
            return all;
        }

        /// <summary>
        /// Builds a full-width ticker: an optional label column of automatic width, followed by a
        /// clipped lane that fills the remaining width. The initial text is a loading message when
        /// at least one usable source exists, and a hint to add one otherwise.
        /// </summary>
        public static StudioVisual BuildRss(StudioRssDoc d)
        {
            var v = new StudioVisual { DocName = d.Name };
            double size = Math.Max(12, d.Size);
            var tb = new TextBlock
            {
                FontFamily = Fam(d.Font), FontSize = size,
                FontWeight = d.Bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = Solid(d.TextColor, 1, Colors.White),
                Text = d.Sources.Any(s => s.Enabled && !string.IsNullOrWhiteSpace(s.Url)) ? "Caricamento notizie…" : "Aggiungi una fonte RSS per vedere le notizie",
            };
            // The row height comes from one measured line of the placeholder, and the lane keeps
            // that height.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double rowH = tb.DesiredSize.Height;
            double pad = size * 0.35;

            var labelBar = new Border
            {
                Background = Solid(d.LabelColor, 1, Colors.Gold),
                Padding = new Thickness(size * 0.6, pad, size * 0.6, pad),
                Child = new TextBlock { Text = d.Label ?? "", FontFamily = Fam(d.Font), FontSize = size, FontWeight = FontWeights.Bold, Foreground = Brushes.Black, VerticalAlignment = VerticalAlignment.Center },
                Visibility = string.IsNullOrWhiteSpace(d.Label) ? Visibility.Collapsed : Visibility.Visible,
            };
            // A blank label is collapsed and counts as zero width, so the lane, and the scroll
            // distance derived from it, takes the whole CW.
            labelBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double labelW = string.IsNullOrWhiteSpace(d.Label) ? 0 : labelBar.DesiredSize.Width;
            double laneW = StudioVisual.CW - labelW;

            var lane = new Canvas { Width = laneW, Height = rowH, ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center };
            lane.Children.Add(tb);
            // The text starts at the lane's right edge, so nothing is visible until scrolling
            // begins.
            Canvas.SetLeft(tb, laneW);

            var bar = new Grid { Width = StudioVisual.CW, Background = Solid(d.BackColor, d.BackOpacity, Colors.Black) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var laneBox = new Border { Padding = new Thickness(0, pad, 0, pad), Child = lane };
            Grid.SetColumn(labelBar, 0); Grid.SetColumn(laneBox, 1);
            bar.Children.Add(labelBar);
            bar.Children.Add(laneBox);

            // Remeasures the current text and starts a new endless scroll, which replaces the
            // running one and restarts from the right edge. Example: laneW = 1600, tw = 2400 and
            // speed 100 give one pass every 40 s.
            void StartScroll()
            {
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double tw = tb.DesiredSize.Width;
                double speed = Math.Max(20, d.Speed);
                var anim = new DoubleAnimation(laneW, -tw, TimeSpan.FromSeconds((laneW + tw) / speed))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                tb.BeginAnimation(Canvas.LeftProperty, anim);
            }
            // With no usable source, Refresh only restarts the hint's scroll. Otherwise, after the
            // fetch, the headlines are joined with the separator, and the separator is also
            // appended, so the seam between the last headline and the next loop's first one is
            // separated too. An empty result shows a "no news" message.
            async void Refresh()
            {
                if (!d.Sources.Any(s => s.Enabled && !string.IsNullOrWhiteSpace(s.Url))) { StartScroll(); return; }
                var titles = await FetchHeadlines(d);
                tb.Text = titles.Count == 0 ? "Nessuna notizia disponibile" : string.Join(d.Separator ?? "   ●   ", titles) + (d.Separator ?? "   ●   ");
                StartScroll();
            }
            // The interval is at least 60 s, the same length as the cache lifetime, so each
            // refresh can obtain fresh data.
            var refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(60, d.RefreshSeconds)) };
            refresh.Tick += (_, _) => Refresh();
            // On load the placeholder starts scrolling at once, the first fetch begins, and then
            // periodic refreshes start.
            v.OnLoadedActions.Add(() =>
            {
                StartScroll();
                Refresh();
                refresh.Start();
            });
            v.OnUnloadedActions.Add(() => refresh.Stop());
            v.Children.Add(bar);

            // The ticker is pinned to x = 0; only its vertical position comes from the document.
            Place(bar, 0, d.Y, out double l, out double t, out double w, out double h);
            AddTarget(v, bar, d.AnimIn, d.AnimOut, d.AnimMs, 0, l, t, w, h, 0, 1);
            return v;
        }

        // -------------------------------------------------------------------- CG

        public static StudioVisual BuildCg(StudioCgDoc d)
        {
            // The full-frame background depends on BackMode. An unrecognized mode, or an image
            // that fails to load, leaves no background. The 90° gradient runs top to bottom from
            // BackColor (fallback Navy) to BackColor2.
            var v = new StudioVisual { DocName = d.Name, HoldSeconds = d.HoldSeconds };
            FrameworkElement? bg = null;
            switch (d.BackMode)
            {
                case "Colore":
                    bg = new Rectangle { Width = StudioVisual.CW, Height = StudioVisual.CH, Fill = Solid(d.BackColor, d.BackOpacity, Colors.Black) };
                    break;
                case "Gradiente":
                    bg = new Rectangle { Width = StudioVisual.CW, Height = StudioVisual.CH, Opacity = 1, Fill = new LinearGradientBrush(ParseColor(d.BackColor, Colors.Navy), ParseColor(d.BackColor2, Colors.Black), 90) };
                    break;
                case "Immagine":
                    var img = LoadImage(d.BackImage);
                    if (img != null) bg = new Image { Width = StudioVisual.CW, Height = StudioVisual.CH, Source = img, Stretch = Stretch.UniformToFill };
                    break;
            }
            if (bg != null)
            {
                v.Children.Add(bg);
                Canvas.SetLeft(bg, 0); Canvas.SetTop(bg, 0);
                // The background always fades in and out over 400 ms, whatever the layers use,
                // because "Dissolvenza" has no hidden pose in Hidden.
                AddTarget(v, bg, "Dissolvenza", "Dissolvenza", 400, 0, 0, 0, StudioVisual.CW, StudioVisual.CH, 0, d.BackMode == "Gradiente" ? 1 : 1);
            }
            // Layers are added in list order, so later layers are drawn over earlier ones.
            foreach (var layer in d.Layers)
            {
                FrameworkElement child;
                // Any kind other than the three listed is rendered as text.
                switch (layer.Kind)
                {
                    case "Rettangolo":
                        child = new Border
                        {
                            Background = Solid(layer.Fill, 1, Colors.White),
                            BorderBrush = Solid(layer.Stroke, 1, Colors.Black), BorderThickness = new Thickness(Math.Max(0, layer.StrokeThickness)),
                            CornerRadius = new CornerRadius(Math.Max(0, layer.CornerRadius)),
                        };
                        break;
                    case "Ellisse":
                        child = new Ellipse
                        {
                            Fill = Solid(layer.Fill, 1, Colors.White), Stroke = Solid(layer.Stroke, 1, Colors.Black), StrokeThickness = Math.Max(0, layer.StrokeThickness),
                        };
                        break;
                    case "Immagine":
                        // A missing or unreadable image leaves Source null, so the layer shows
                        // nothing.
                        child = new Image { Source = LoadImage(layer.ImagePath), Stretch = Stretch.Uniform };
                        break;
                    default:
                        var tb = new TextBlock
                        {
                            Text = layer.Text ?? "", FontFamily = Fam(layer.Font), FontSize = Math.Max(6, layer.FontSize),
                            FontWeight = layer.Bold ? FontWeights.Bold : FontWeights.Normal,
                            FontStyle = layer.Italic ? FontStyles.Italic : FontStyles.Normal,
                            Foreground = Solid(layer.Fill, 1, Colors.White), TextAlignment = Align(layer.Align),
                            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
                        };
                        // For text, StrokeThickness drives a drop shadow rather than an outline: a
                        // value of 2 gives blur 6 and depth 2, in the Stroke color.
                        if (layer.StrokeThickness > 0)
                            tb.Effect = new DropShadowEffect { BlurRadius = layer.StrokeThickness * 3, ShadowDepth = layer.StrokeThickness, Opacity = 0.9, Color = ParseColor(layer.Stroke, Colors.Black) };
                        child = tb;
                        break;
                }
                // This static opacity sits on the child, while Run animates the host's opacity, so
                // the two multiply: a 0.5 layer reaches 0.5 when fully entered.
                child.Opacity = Math.Max(0, Math.Min(1, layer.Opacity));
                // Layer coordinates are absolute canvas pixels rather than Place's normalized
                // ones. The host is at least 1×1, and only "Testo" layers are clipped to it.
                var hostL = new Grid { Width = Math.Max(1, layer.W), Height = Math.Max(1, layer.H), ClipToBounds = layer.Kind == "Testo" };
                hostL.Children.Add(child);
                Canvas.SetLeft(hostL, layer.X); Canvas.SetTop(hostL, layer.Y);
                v.Children.Add(hostL);
                AddTarget(v, hostL, layer.AnimIn, layer.AnimOut, layer.DurationMs, layer.DelayMs, layer.X, layer.Y, layer.W, layer.H, layer.Rotation, 1);
                // Continuous looping effects layered on top of the element's
                // own in/out transition, starting once the entrance has finished.
                if (layer.Loop == "Pulsazione")
                {
                    // The pulse uses its own ScaleTransform on the child, so it stacks with the
                    // host's transition scale instead of fighting it. It grows to 1.07 over 800 ms
                    // and back, starting after the layer's delay plus its entrance duration.
                    var pulseSc = new ScaleTransform(1, 1);
                    child.RenderTransformOrigin = new Point(0.5, 0.5);
                    child.RenderTransform = pulseSc;
                    v.OnLoadedActions.Add(() =>
                    {
                        var pa = new DoubleAnimation(1, 1.07, TimeSpan.FromMilliseconds(800))
                        {
                            AutoReverse = true,
                            RepeatBehavior = RepeatBehavior.Forever,
                            BeginTime = TimeSpan.FromMilliseconds(layer.DelayMs + layer.DurationMs),
                            EasingFunction = new SineEase(),
                        };
                        pulseSc.BeginAnimation(ScaleTransform.ScaleXProperty, pa);
                        pulseSc.BeginAnimation(ScaleTransform.ScaleYProperty, pa);
                    });
                }
                else if (layer.Loop == "Lampeggio")
                {
                    // The blink fades from the layer's own opacity down to a tenth of it, 500 ms
                    // each way, after the entrance has finished. It replaces the child's static
                    // opacity while it runs.
                    double baseOp = child.Opacity;
                    v.OnLoadedActions.Add(() =>
                    {
                        var pa = new DoubleAnimation(baseOp, baseOp * 0.1, TimeSpan.FromMilliseconds(500))
                        {
                            AutoReverse = true,
                            RepeatBehavior = RepeatBehavior.Forever,
                            BeginTime = TimeSpan.FromMilliseconds(layer.DelayMs + layer.DurationMs),
                        };
                        child.BeginAnimation(UIElement.OpacityProperty, pa);
                    });
                }
            }
            return v;
        }

        /// <summary>
        /// Returns null for blank or missing paths and for any load failure; a relative path also
        /// fails, because the Uri must be absolute. OnLoad reads the whole file during EndInit, and
        /// Freeze makes the bitmap usable from other threads.
        /// </summary>
        public static BitmapImage? LoadImage(string? path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
                var bi = new BitmapImage();
                bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.UriSource = new Uri(path!, UriKind.Absolute); bi.EndInit(); bi.Freeze();
                return bi;
            }
            catch { return null; }
        }

        /// <summary>
        /// Dispatches on the document's runtime type. An unknown type yields an empty visual.
        /// </summary>
        public static StudioVisual Build(object doc) => doc switch
        {
            StudioClockDoc c => BuildClock(c),
            StudioTitleDoc t => BuildTitle(t),
            StudioRssDoc r => BuildRss(r),
            StudioCgDoc cg => BuildCg(cg),
            StudioTimerDoc tm => BuildTimer(tm),
            _ => new StudioVisual(),
        };

        // ---------------------------------------------------------------- timer

        public static StudioVisual BuildTimer(StudioTimerDoc d)
        {
            // When the controller reports Finished, the sound plays. With "Togli dall'onda",
            // removal is requested 4 seconds later through a one-shot timer that stops itself; a
            // null RequestRemove is skipped.
            var v = new StudioVisual { DocName = d.Name };
            var ctl = new StudioTimerController(d);
            v.Timer = ctl;
            ctl.Finished += () =>
            {
                StudioSound.Play(d);
                if (d.EndBehavior == "Togli dall'onda")
                {
                    var remove = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                    remove.Tick += (_, _) => { remove.Stop(); v.RequestRemove?.Invoke(); };
                    remove.Start();
                }
            };
            FrameworkElement shell = d.Style == "Analogico" ? BuildTimerAnalog(d, v, ctl) : BuildTimerDigital(d, v, ctl);
            v.Children.Add(shell);
            Place(shell, d.X, d.Y, out double l, out double t, out double w, out double h);
            AddTarget(v, shell, d.AnimIn, d.AnimOut, d.AnimMs, 0, l, t, w, h, 0, 1);
            // The flag is captured per visual, so AutoStart triggers only on the first load and a
            // later reload does not restart the timer.
            bool autoDone = false;
            v.OnLoadedActions.Add(() => { if (autoDone) return; autoDone = true; if (d.AutoStart) ctl.Start(); });
            return v;
        }

        /// <summary>
        /// Toggles every 450 ms of system uptime: true for 450 ms, then false for 450 ms. Every
        /// blinking element reads the same clock, so they blink in step.
        /// </summary>
        static bool Blink() => Environment.TickCount64 / 450 % 2 == 0;

        static FrameworkElement BuildTimerDigital(StudioTimerDoc d, StudioVisual v, StudioTimerController ctl)
        {
            var normal = Solid(d.TextColor, 1, Colors.White);
            var warn = Solid(d.WarnColor, 1, Colors.Red);
            // For countdowns the sample is the text of a separate, freshly built controller for
            // the same document. Count-ups use a fixed minutes:seconds sample. Every digit becomes
            // 8 before measuring, and the text block's width is fixed to the result, so changing
            // digits do not make it reflow.
            string sample = System.Text.RegularExpressions.Regex.Replace(ctl.Countdown ? new StudioTimerController(d).Text(d.ShowTenths) : (d.ShowTenths ? "00:00.0" : "00:00"), "[0-9]", "8");
            var tb = new TextBlock
            {
                FontFamily = Fam(d.Font), FontSize = Math.Max(10, d.Size),
                FontWeight = d.Bold ? FontWeights.Bold : FontWeights.Normal,
                Foreground = normal, HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Text = sample,
            };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            tb.Width = tb.DesiredSize.Width;
            var shell = new Border
            {
                Background = BackBrush(d.BackMode, d.BackColor, d.BackOpacity), CornerRadius = Radius(d.BackMode, d.Padding),
                BorderBrush = Solid(d.BorderColor, 1, Colors.White), BorderThickness = new Thickness(Math.Max(0, d.BorderThickness)),
                Padding = new Thickness(d.Padding),
                Child = tb,
            };
            void Tick()
            {
                ctl.Tick();
                tb.Text = ctl.Text(d.ShowTenths);
                // && binds tighter than ||, so the warning is on either for a running countdown
                // with a total and at most WarnSeconds left, or for any ended countdown. Example:
                // with WarnSeconds 10 and 8 s left it turns warning-colored while running, but not
                // while paused.
                bool warning = ctl.Countdown && ctl.Total > 0 && ctl.Remaining <= d.WarnSeconds && ctl.Running || (ctl.Ended && ctl.Countdown);
                tb.Foreground = warning ? warn : normal;
                // The readout dims to 0.15 during the blink's off half, only for an ended
                // countdown set to "Lampeggia a zero".
                tb.Opacity = ctl.Ended && ctl.Countdown && d.EndBehavior == "Lampeggia a zero" && !Blink() ? 0.15 : 1;
            }
            Tick();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            timer.Tick += (_, _) => Tick();
            v.OnLoadedActions.Add(() => { Tick(); timer.Start(); });
            v.OnUnloadedActions.Add(() => timer.Stop());
            return shell;
        }

        /// <summary>
        /// Draws a clockwise arc from 12 o'clock covering frac of the circle. Values near 0 give
        /// nothing, and values near 1 give a full ellipse, because an arc whose start equals its
        /// end would draw nothing. The large-arc flag is set past the half. Example: frac 0.25 ends
        /// at (cx + r, cy), which is the 3 o'clock position.
        /// </summary>
        static Geometry ArcGeometry(double cx, double cy, double r, double frac)
        {
            frac = Math.Max(0, Math.Min(1, frac));
            if (frac <= 0.0005) return Geometry.Empty;
            if (frac >= 0.9995) return new EllipseGeometry(new Point(cx, cy), r, r);
            double a = frac * Math.PI * 2;
            var end = new Point(cx + r * Math.Sin(a), cy - r * Math.Cos(a));
            var fig = new PathFigure { StartPoint = new Point(cx, cy - r) };
            fig.Segments.Add(new ArcSegment(end, new Size(r, r), 0, frac > 0.5, SweepDirection.Clockwise, true));
            var g = new PathGeometry();
            g.Figures.Add(fig);
            return g;
        }

        /// <summary>
        /// The face is at least 120 px and has minute and second hands but no hour hand. Its
        /// numerals count in fives, with 60 at the top in place of 0.
        /// </summary>
        static FrameworkElement BuildTimerAnalog(StudioTimerDoc d, StudioVisual v, StudioTimerController ctl)
        {
            double size = Math.Max(120, d.Size);
            double R = size / 2;
            var face = new Canvas { Width = size, Height = size };
            face.Children.Add(new Ellipse { Width = size, Height = size, Fill = d.BackMode == "Nessuno" ? null : Solid(d.FaceColor, Math.Max(0.05, d.BackOpacity), Colors.Black), Stroke = Solid(d.BorderColor, 1, Colors.White), StrokeThickness = Math.Max(0, d.BorderThickness) });
            var faceBrush = Solid(d.HandColor, 1, Colors.White);
            for (int i = 0; i < 60; i++)
            {
                bool major = i % 5 == 0;
                double ang = i * 6 * Math.PI / 180;
                double rOut = R * (major ? 0.86 : 0.92), rIn = R * 0.96;
                face.Children.Add(new Line { X1 = R + Math.Sin(ang) * rOut, Y1 = R - Math.Cos(ang) * rOut, X2 = R + Math.Sin(ang) * rIn, Y2 = R - Math.Cos(ang) * rIn, Stroke = faceBrush, StrokeThickness = major ? Math.Max(2, size * 0.012) : Math.Max(1, size * 0.004), StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            }
            if (d.ShowNumbers)
            {
                for (int k = 1; k <= 12; k++)
                {
                    double ang = k * 30 * Math.PI / 180;
                    var num = new TextBlock { Text = ((k * 5) % 60 == 0 ? 60 : k * 5).ToString(System.Globalization.CultureInfo.InvariantCulture), FontFamily = Fam(d.Font), FontSize = size * 0.065, FontWeight = d.Bold ? FontWeights.Bold : FontWeights.Normal, Foreground = Solid(d.TextColor, 1, Colors.White) };
                    num.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double rr = R * 0.76;
                    Canvas.SetLeft(num, R + Math.Sin(ang) * rr - num.DesiredSize.Width / 2);
                    Canvas.SetTop(num, R - Math.Cos(ang) * rr - num.DesiredSize.Height / 2);
                    face.Children.Add(num);
                }
            }
            // 60-second progress ring.
            double ringR = R * 0.64;
            double thick = Math.Max(4, size * 0.03);
            // A track ring at 25% opacity sits behind the progress arc at 0.64R. ShowRing hides
            // both together.
            var trackRing = new Ellipse { Width = ringR * 2, Height = ringR * 2, Stroke = Solid(d.RingColor, 0.25, Colors.DodgerBlue), StrokeThickness = thick, Visibility = d.ShowRing ? Visibility.Visible : Visibility.Collapsed };
            Canvas.SetLeft(trackRing, R - ringR); Canvas.SetTop(trackRing, R - ringR);
            face.Children.Add(trackRing);
            var ring = new System.Windows.Shapes.Path { Stroke = Solid(d.RingColor, 1, Colors.DodgerBlue), StrokeThickness = thick, StrokeStartLineCap = PenLineCap.Flat, StrokeEndLineCap = PenLineCap.Flat, Visibility = d.ShowRing ? Visibility.Visible : Visibility.Collapsed };
            face.Children.Add(ring);
            // Centered hands.
            RotateTransform Hand(double len, double thk, string color, double tail)
            {
                var rt = new RotateTransform(0, R, R);
                var l = new Line { X1 = R, Y1 = R + tail, X2 = R, Y2 = R - len, Stroke = Solid(color, 1, Colors.White), StrokeThickness = thk, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, RenderTransform = rt };
                face.Children.Add(l); return rt;
            }
            var minRot = Hand(R * 0.52, Math.Max(4, size * 0.028), d.HandColor, 0);
            var secRot = Hand(R * 0.84, Math.Max(2, size * 0.012), d.SecondHandColor, R * 0.14);
            double dot = Math.Max(8, size * 0.04);
            var pivot = new Ellipse { Width = dot, Height = dot, Fill = Solid(d.SecondHandColor, 1, Colors.Red) };
            Canvas.SetLeft(pivot, R - dot / 2); Canvas.SetTop(pivot, R - dot / 2);
            face.Children.Add(pivot);
            // Large readout under the face.
            var readout = new TextBlock
            {
                Width = size, TextAlignment = TextAlignment.Center,
                FontFamily = Fam(d.Font), FontSize = size * 0.10, FontWeight = FontWeights.Bold,
                Foreground = Solid(d.TextColor, 1, Colors.White),
                Visibility = d.ShowReadout ? Visibility.Visible : Visibility.Collapsed,
            };
            // The readout spans the face's width and starts 1.22R down, below the center.
            Canvas.SetLeft(readout, 0); Canvas.SetTop(readout, R * 1.22);
            face.Children.Add(readout);
            var ringNormal = Solid(d.RingColor, 1, Colors.DodgerBlue);
            var warnBrush = Solid(d.WarnColor, 1, Colors.Red);
            var textBrush = Solid(d.TextColor, 1, Colors.White);

            void Tick()
            {
                ctl.Tick();
                // The hands follow the controller's Shown value and return to zero once a
                // countdown ends. Example: 150 s gives sec = 30, which is 180°, and min = 2.5,
                // which is 15°, so the minute hand sweeps smoothly.
                double elapsed = ctl.Shown;
                if (ctl.Countdown && ctl.Ended) elapsed = 0;
                double sec = elapsed % 60;
                double min = (elapsed / 60) % 60;
                minRot.Angle = min * 6;
                secRot.Angle = sec * 6;
                // Ring: countdown drains out as time passes; count-up fills as time passes.
                double frac = ctl.Total > 0 ? (ctl.Countdown ? ctl.Remaining / ctl.Total : Math.Min(1, ctl.Elapsed / ctl.Total)) : sec / 60;
                if (ctl.Countdown && ctl.Ended) frac = 0;
                ring.Data = ArcGeometry(R, R, ringR, frac);
                bool warning = ctl.Countdown && ctl.Total > 0 && ctl.Remaining <= d.WarnSeconds && ctl.Running || (ctl.Ended && ctl.Countdown);
                ring.Stroke = warning ? warnBrush : ringNormal;
                readout.Text = ctl.Text(d.ShowTenths);
                readout.Foreground = warning ? warnBrush : textBrush;
                readout.Opacity = ctl.Ended && ctl.Countdown && d.EndBehavior == "Lampeggia a zero" && !Blink() ? 0.15 : 1;
                // The ring blinks in phase with the readout: it is fully opaque when the readout
                // is, and at 0.15 when the readout is dimmed.
                if (ctl.Ended && ctl.Countdown && d.EndBehavior == "Lampeggia a zero")
                    ring.Opacity = Blink() ? 1 : 0.15;
                else
                    ring.Opacity = 1;
            }
            Tick();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            timer.Tick += (_, _) => Tick();
            v.OnLoadedActions.Add(() => { Tick(); timer.Start(); });
            v.OnUnloadedActions.Add(() => timer.Stop());
            return face;
        }
    }
}
