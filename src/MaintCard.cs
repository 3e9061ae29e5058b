/*
 * Draws an animated status card over a strip of its parent. ShowMessage stores the text and starts
 * the roll-in. The timer calls Step, which moves the phase from In to Shown, fires idle jolts, and
 * after Dismiss runs Out until the card is Hidden. OnPaint turns the phase and the clock into a
 * reveal progress p. Each paint redraws the whole card into the cached face bitmap and then either
 * copies it whole or passes it through DrawGlitch. Step, Burst and OnPaint share the phase, jolt
 * and frame fields, all timed by one Stopwatch.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace EvtaNix.Launcher
{
    /// <summary>
    /// A maintenance card drawn over the parent's background image.
    /// Rolls in, jolts like a bad contact once every 5 to 10 seconds while shown,
    /// bursts sooner when new information comes in, and dissolves horizontally
    /// when dismissed. The timer stops once the card is hidden.
    /// </summary>
    internal sealed class MaintCard : Control
    {
        /// <summary>
        /// Hidden paints only the parent's background. In and Shown count as Showing. Out still
        /// paints while the card dissolves.
        /// </summary>
        private enum Phase { Hidden, In, Shown, Out }

        /// <summary>
        /// Over InMs, p rises from 0 to 1. Over OutMs, it falls from 1 to 0.
        /// </summary>
        private const int InMs = 800, OutMs = 650;
        /// <summary>
        /// Both ranges are inclusive, because rnd.Next excludes its upper bound and every call adds
        /// 1.
        /// </summary>
        private const int BurstMinMs = 300, BurstMaxMs = 600;
        private const int GapMinMs = 5000, GapMaxMs = 10000;

        private readonly float S;
        /// <summary>
        /// Equals Outer's inflation. The face is drawn inset by this much on each side, which
        /// leaves room for glitch slices to drift sideways.
        /// </summary>
        private readonly int margin;
        private readonly Timer timer = new Timer { Interval = FrameMs };
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private Phase phase = Phase.Hidden;
        /// <summary>
        /// The clock time in milliseconds at which the current phase began.
        /// </summary>
        private long phaseAt;
        /// <summary>
        /// The clock time at which Step fires the next idle burst while Shown.
        /// </summary>
        private long nextJolt;
        /// <summary>
        /// A value of -1 means no burst is in progress. Otherwise it holds the burst's start time,
        /// and the burst lasts joltMs.
        /// </summary>
        private long joltAt = -1;
        private long joltMs;
        private string title = "MAINTENANCE";
        private string body = "";
        private string foot = "";
        private bool waiting;
        private Bitmap face;          // the card's pixels at full charge
        /// <summary>
        /// Advanced once per Step. It seeds the jolt flicker and the glitch layout, so repaints
        /// within one frame look the same.
        /// </summary>
        private int frame;
        private readonly Random rnd = new Random();

        /// <summary>Freezes the card for the screenshot test; the value is the reveal progress.</summary>
        public double? TestFreeze;

        /// <summary>
        /// Roughly 30 frames a second. The steady Shown phase doubles it to 66 ms.
        /// </summary>
        private const int FrameMs = 33;

        public MaintCard(float scale)
        {
            S = scale;
            margin = P(22);
            // User painting with double buffering; the card stays invisible until ShowMessage.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Visible = false;
            TabStop = false;
            timer.Tick += delegate { Step(); };
        }

        /// <summary>
        /// Rounds to the nearest pixel. For example, with S = 1.5, P(22) = 33.
        /// </summary>
        private int P(float v) { return (int)Math.Round(v * (double)S); }

        /// <summary>The card inflated horizontally to its animation bounds.</summary>
        public static Rectangle Outer(Rectangle card, float scale)
        {
            // Uses the same rounding as margin. With scale 1.25, both give 28, so a 400-wide card
            // becomes 456 wide, and OnPaint's inset brings it back to 400.
            int m = (int)Math.Round(22f * scale);
            return Rectangle.Inflate(card, m, 0);
        }

        public bool Showing { get { return phase == Phase.In || phase == Phase.Shown; } }

        public void ShowMessage(string newTitle, string newBody, string newFoot, bool isWaiting)
        {
            // Compares before null is replaced with "", so passing null when "" is stored counts
            // as a change.
            bool changed = newTitle != title || newBody != body || newFoot != foot || isWaiting != waiting;
            title = newTitle ?? ""; body = newBody ?? ""; foot = newFoot ?? ""; waiting = isWaiting;
            // Restarts the roll-in from p = 0, even when a dissolve is only half done.
            if (phase == Phase.Hidden || phase == Phase.Out)
            {
                phase = Phase.In; phaseAt = clock.ElapsedMilliseconds;
                Visible = true; BringToFront();
                // Shown may have left the interval at 66 ms, so the roll-in goes back to the full
                // frame rate.
                timer.Interval = FrameMs; timer.Start();
            }
            else if (changed)
            {
                // New information lands on a slightly faster beat than the background flicker.
                Burst(clock.ElapsedMilliseconds);
            }
            Invalidate();
        }

        public void Dismiss()
        {
            // Repeated calls do nothing, so they can't restart a dissolve that is already running.
            if (phase == Phase.Hidden || phase == Phase.Out) return;
            phase = Phase.Out; phaseAt = clock.ElapsedMilliseconds;
            timer.Interval = FrameMs; timer.Start();
        }

        private void Step()
        {
            // The frame count advances even while frozen, but the frozen paint path ignores it.
            long now = clock.ElapsedMilliseconds; frame++;
            // While frozen, the phase never advances and the interval stays as it is; the tick
            // only repaints.
            if (!TestFreeze.HasValue)
            {
                // The first idle jolt comes 5 to 10 seconds after the roll-in ends.
                if (phase == Phase.In && now - phaseAt >= InMs)
                {
                    phase = Phase.Shown;
                    nextJolt = now + rnd.Next(GapMinMs, GapMaxMs + 1);
                    timer.Interval = FrameMs * 2;
                }
                else if (phase == Phase.Out && now - phaseAt >= OutMs)
                {
                    // Returns before Invalidate, because a hidden control has nothing left to
                    // animate.
                    phase = Phase.Hidden; timer.Stop(); Visible = false;
                    return;
                }
                else if (phase == Phase.Shown && joltAt < 0 && now >= nextJolt)
                {
                    Burst(now);
                }
                // Ends the burst once joltMs has passed since joltAt.
                if (joltAt >= 0 && now - joltAt >= joltMs) joltAt = -1;
                // Back to the steady 15fps scan once a burst is over.
                timer.Interval = (phase == Phase.Shown && joltAt < 0) ? FrameMs * 2 : FrameMs;
            }
            // Repaints on every tick, because the face's dots, streams and sweep move with the
            // clock even when p stays at 1.
            Invalidate();
        }

        private void Burst(long now)
        {
            // Pushes the next idle jolt past this burst. For example, now = 20000, joltMs = 450
            // and a gap of 7000 give nextJolt = 27450.
            joltAt = now;
            joltMs = rnd.Next(BurstMinMs, BurstMaxMs + 1);
            nextJolt = now + joltMs + rnd.Next(GapMinMs, GapMaxMs + 1);
        }

        protected override void Dispose(bool disposing)
        {
            // The face bitmap belongs to this control and goes away with the timer.
            if (disposing) { timer.Dispose(); if (face != null) face.Dispose(); }
            base.Dispose(disposing);
        }

        // The parent's background is painted in OnPaint instead.
        protected override void OnPaintBackground(PaintEventArgs e) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Copies the rectangle of the parent's image at the control's own position. This
            // matches what lies under the card when the parent draws that image at its origin at
            // native size.
            Image bg = Parent != null ? Parent.BackgroundImage : null;
            if (bg != null)
                g.DrawImage(bg, ClientRectangle, new Rectangle(Left, Top, Width, Height), GraphicsUnit.Pixel);
            else
                g.Clear(Theme.Bg);
            if (phase == Phase.Hidden) return;

            // The card is inset horizontally (`margin`), never vertically.
            int cw = Width - margin * 2, ch = Height;
            // Very small sizes skip the card and leave only the background.
            if (cw < 20 || ch < 20) return;
            // Time in seconds drives the dots, streams, sweep and blink. Freezing pins it at 3.7
            // so these effects come out the same on every frozen paint.
            double t = TestFreeze.HasValue ? 3.7 : (clock.ElapsedMilliseconds / 1000.0);

            DrawFace(cw, ch, t);

            long now = clock.ElapsedMilliseconds;
            double p;
            // A frozen card skips the flicker so it never depends on which frame the clock is on.
            if (TestFreeze.HasValue) p = TestFreeze.Value;
            else if (phase == Phase.In) p = Math.Min(1.0, (now - phaseAt) / (double)InMs);
            else if (phase == Phase.Out) p = Math.Max(0.0, 1.0 - (now - phaseAt) / (double)OutMs);
            else if (joltAt >= 0)
            {
                // Picks a flicker value from the frame count. When u < 0.18 the card shows whole;
                // otherwise p lies between 0.5 and 0.88. Frame 3 gives 23757 % 1000 = 757, so p is
                // about 0.788.
                double u = ((frame * 7919L) % 1000) / 1000.0;
                p = u < 0.18 ? 1.0 : 0.5 + 0.38 * u;
            }
            else p = 1.0;
            // The frozen seed is fixed, so the frozen glitch image repeats exactly.
            if (p >= 1.0) { g.DrawImageUnscaled(face, margin, 0); }
            else DrawGlitch(g, cw, ch, p, TestFreeze.HasValue ? 777 : frame * 7919 + 13);
        }

        /// <summary>
        /// Reuses the bitmap until the size changes. Everything drawn before ResetClip is clipped
        /// to the chamfered outline.
        /// </summary>
        private void DrawFace(int w, int h, double t)
        {
            if (face == null || face.Width != w || face.Height != h)
            {
                if (face != null) face.Dispose();
                face = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            }
            // Amber while waiting, Theme.Error otherwise. This colour tints the accent bar, the
            // status dot, the title and the rule.
            Color sev = waiting ? Color.FromArgb(255, 190, 70) : Theme.Error;
            using (Graphics g = Graphics.FromImage(face))
            using (GraphicsPath path = Theme.Chamfer(new RectangleF(0.5f, 0.5f, w - 1, h - 1), P(16)))
            {
                // Clearing to transparent keeps the clipped-off corners see-through when the face
                // is drawn over the background.
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.SetClip(path);

                // Deep slate.
                using (LinearGradientBrush grain = new LinearGradientBrush(
                    new Rectangle(0, 0, w, h),
                    Color.FromArgb(232, 4, 11, 22), Color.FromArgb(232, 7, 24, 40), LinearGradientMode.Vertical))
                    g.FillRectangle(grain, 0, 0, w, h);

                using (GraphicsPath bloom = new GraphicsPath())
                {
                    // The ellipse spans from -0.15w to 1.15w, so the glow reaches both side edges.
                    bloom.AddEllipse(-w * 0.15f, h * 0.05f, w * 1.30f, h * 1.10f);
                    using (PathGradientBrush pb = new PathGradientBrush(bloom)
                    { CenterColor = Color.FromArgb(60, 24, 170, 190), SurroundColors = new[] { Color.FromArgb(0, 24, 170, 190) } })
                        g.FillPath(pb, bloom);
                }

                // Antialiasing is off so the grid dots stay sharp single squares.
                g.SmoothingMode = SmoothingMode.None;
                int cell = Math.Max(6, P(9));
                int dot = Math.Max(1, P(2));
                // Changes four times a second, which re-rolls n for every cell.
                int flick = (int)(t * 4);
                using (SolidBrush quiet = new SolidBrush(Color.FromArgb(46, 60, 210, 255)))
                using (SolidBrush faint = new SolidBrush(Color.FromArgb(150, 60, 210, 255)))
                using (SolidBrush bright = new SolidBrush(Color.FromArgb(190, 150, 240, 255)))
                {
                    int row = 0;
                    for (int y = cell / 2; y < h; y += cell, row++)
                        for (int x = cell / 2, col = 0; x < w; x += cell, col++)
                        {
                            // k stays fixed per cell. Cells where k is divisible by 23 alternate
                            // between bright and faint; the rest are quiet, except when n % 61 is
                            // 0.
                            uint k = Hash((uint)(col * 73856093) ^ (uint)(row * 19349663));
                            uint n = Hash(k ^ (uint)(flick * 83492791));
                            Brush b = (k % 23u == 0u) ? (n % 3u == 0u ? (Brush)bright : faint)
                                : ((n % 61u == 0u) ? (Brush)faint : quiet);
                            g.FillRectangle(b, x, y, dot, dot);
                        }
                }

                // A few data streams falling down columns behind the text.
                for (int i = 0; i < 9; i++)
                {
                    // Each of the nine streams takes its column, a speed of 28 to 73, a length of
                    // P(26) to P(65) and a phase from a hash of its index, so only time moves it.
                    uint hh = Hash((uint)(i * 2654435761 + 17));
                    int cx = (int)(hh % (uint)Math.Max(1, w / cell)) * cell + cell / 2;
                    double speed = 28 + (hh % 46);
                    int len = P((float)(26 + (hh % 40)));
                    // The head wraps every h + len pixels, so the tail clears the bottom before
                    // the stream restarts. The hh % 997 term staggers the streams.
                    int head = (int)((t * speed * S + (hh % 997)) % (h + len)) - len / 4;
                    for (int j = 0; j < len; j += cell)
                    {
                        int y = head - j;
                        // Skips dots above or below the card.
                        if (y < 0 || y >= h) continue;
                        // Alpha fades from 170 at the head to 0 at the tail, and y snaps to the
                        // grid so stream dots line up with the background dots.
                        using (SolidBrush dotb = new SolidBrush(Color.FromArgb(Math.Max(0, 170 - 170 * j / len), 90, 230, 255)))
                            g.FillRectangle(dotb, cx, y - (y % cell) + cell / 2, dot, dot + 1);
                    }
                }

                // A 160-unit band crosses from left to right every 6.25 seconds, starting fully
                // off the left edge.
                double sweepX = ((t * 0.16) % 1.0) * (w + P(160)) - P(160);
                using (LinearGradientBrush sweep = new LinearGradientBrush(
                    new RectangleF((float)sweepX, 0, P(160), h),
                    Color.FromArgb(0, 120, 230, 255), Color.FromArgb(26, 120, 230, 255), 20f)
                { WrapMode = WrapMode.TileFlipX })
                    g.FillRectangle(sweep, (float)sweepX, 0, P(160), h);

                // Darkens every third row to give a scanline look.
                using (SolidBrush scan = new SolidBrush(Color.FromArgb(34, 0, 0, 0)))
                    for (int y = 0; y < h; y += 3) g.FillRectangle(scan, 0, y, w, 1);
                // Dims the text area, from P(40) down to P(12) above the bottom, inset P(10) on
                // each side.
                using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(0, 0, w, h),
                    Color.FromArgb(150, 3, 8, 14), Color.FromArgb(90, 3, 8, 14), LinearGradientMode.Vertical))
                    g.FillRectangle(fade, P(10), P(40), w - P(20), h - P(52));
                // Removes the clip so the border pen isn't cut in half along the path.
                g.ResetClip();

                // ---- type

                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen bp = new Pen(Color.FromArgb(190, Theme.Cyan), 1f)) g.DrawPath(bp, path);

                using (SolidBrush sevb = new SolidBrush(sev))
                {
                    g.FillRectangle(sevb, P(16), P(15), P(3), P(18));
                    // The status dot is lit during every other half second, and always lit when
                    // frozen.
                    if (((int)(t * 2) % 2) == 0 || TestFreeze.HasValue) g.FillEllipse(sevb, w - P(28), P(19), P(9), P(9));
                }
                using (Font tf = Theme.Font(12.5f, FontStyle.Bold))
                using (SolidBrush tb = new SolidBrush(sev))
                    g.DrawString(title, tf, tb, P(26), P(12));

                using (LinearGradientBrush ruleB = new LinearGradientBrush(
                    new Rectangle(P(16), P(40), w - P(32), 1), Color.FromArgb(200, sev), Color.FromArgb(0, sev), LinearGradientMode.Horizontal)
                { WrapMode = WrapMode.TileFlipX })
                    g.FillRectangle(ruleB, P(16), P(40), w - P(32), Math.Max(1, P(1)));

                // ---- body: auto-fit inside its own gap
                RectangleF bodyBox = new RectangleF(P(18), P(50), w - P(36), h - P(50) - P(30));
                // Tries sizes from largest to smallest and draws the first one whose wrapped
                // height fits. 8 pt is drawn in any case, trimmed at a word with an ellipsis and
                // centred vertically.
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord })
                using (SolidBrush bodyb = new SolidBrush(Color.FromArgb(240, 246, 250)))
                {
                    foreach (float size in new[] { 11.5f, 10.5f, 9.5f, 8.75f, 8.0f })
                        using (Font bf = Theme.Font(size, FontStyle.Regular))
                        {
                            SizeF need = g.MeasureString(body, bf, (int)bodyBox.Width, sf);
                            if (need.Height <= bodyBox.Height || size == 8.0f) { g.DrawString(body, bf, bodyb, bodyBox, sf); break; }
                        }
                }

                // A single unwrapped line in the bottom strip, cut off with an ellipsis.
                using (Font ff = Theme.Font(8f))
                using (SolidBrush fb = new SolidBrush(Color.FromArgb(200, Theme.Muted)))
                using (StringFormat fsf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                    g.DrawString(foot, ff, fb, new RectangleF(P(18), h - P(25), w - P(36), P(16)), fsf);
            }
        }

        /// <summary>
        /// Mixes x with shifts and multiplies so that nearby inputs spread far apart. This gives
        /// stable pseudo-random values for each cell and each stream.
        /// </summary>
        private static uint Hash(uint x) { x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16; return x; }

        /// <summary>
        /// Rebuilds the card from horizontal slices of its own pixels.
        /// Red and cyan ghosts split off in opposite directions while the
        /// segments drift apart, with a white copy between them. Near the end
        /// all that is left is a single white line where the card was.
        /// </summary>
        private void DrawGlitch(Graphics g, int w, int h, double p, int seed)
        {
            // This local generator shadows the field. The same seed always lays out the same
            // slices.
            Random rnd = new Random(seed);
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            // Nearest-neighbour sampling with a half-pixel offset keeps the shifted slices sharp.
            g.PixelOffsetMode = PixelOffsetMode.Half;

            if (p < 0.14)
            {
                // Below 0.14 only a line grows out from the centre. For example, p = 0.07 gives a
                // line half the card's width.
                int half = (int)(w * (p / 0.14));
                using (SolidBrush b = new SolidBrush(Color.FromArgb(230, 170, 240, 255)))
                    g.FillRectangle(b, margin + (w - half) / 2, h / 2 - 1, half, Math.Max(2, P(2)));
                using (SolidBrush halo = new SolidBrush(Color.FromArgb(70, 60, 210, 255)))
                    g.FillRectangle(halo, margin + (w - half) / 2, h / 2 - P(4), half, P(8));
                return;
            }
            // Maps p from 0.14..1 onto u in 0..1. Spread eases out and reaches full height at u =
            // 0.45; u = 0.2 gives 0.444, which the easing turns into 0.691.
            double u = (p - 0.14) / 0.86;
            double spread = Math.Min(1.0, u / 0.45);
            spread = 1.0 - (1.0 - spread) * (1.0 - spread);
            // As u rises, drift falls from margin to 0 and the ghost offset from P(5) + 0.5 to
            // 0.5. The chance of dropping a slice falls from 0.38 to 0, and alpha rises to 1, with
            // some frames dimmed to 60%.
            double drift = Math.Pow(1.0 - u, 1.4) * margin;
            double ghost = (1.0 - u) * P(5) + 0.5;
            double hold = 0.38 * (1.0 - u);
            float alpha = (float)Math.Min(1.0, 0.62 + 0.4 * u) * (rnd.NextDouble() < 0.18 * (1 - u) ? 0.6f : 1f);

            // The band of slices is centred and covers spread × h rows.
            int halfBand = (int)(h / 2.0 * spread);
            int top = h / 2 - halfBand, bottom = h / 2 + halfBand;
            using (ImageAttributes red = Channel(1f, 0f, 0f, 0.55f * alpha))
            using (ImageAttributes cyan = Channel(0f, 1f, 1f, 0.55f * alpha))
            using (ImageAttributes white = Channel(1f, 1f, 1f, 0.85f * alpha))
            {
                while (top < bottom)
                {
                    // Slices are P(5) to P(5) + P(22) - 1 rows tall, and the last one is cut at
                    // the band's bottom.
                    int sh = Math.Min(bottom - top, P(5) + rnd.Next(P(22)));
                    // Sideways shifts become less likely as u rises, falling from 0.85 to 0.25.
                    bool shifted = rnd.NextDouble() < 0.25 + 0.6 * (1 - u);
                    int x = shifted ? (int)((rnd.NextDouble() * 2 - 1) * drift) : 0;
                    // A kept slice draws red shifted left, cyan shifted right and white between
                    // them.
                    if (rnd.NextDouble() >= hold)
                    {
                        int off = (int)Math.Round(ghost + (shifted ? rnd.Next(3) : 0.0));
                        Slice(g, red, top, sh, w, margin + x - off);
                        Slice(g, cyan, top, sh, w, margin + x + off);
                        Slice(g, white, top, sh, w, margin + x);
                    }
                    top += sh;
                }
            }

            // Stray coloured lines fall from four at the start to none near the end.
            int noisy = (int)Math.Round(4.0 * (1.0 - u));
            for (int i = 0; i < noisy; i++)
            {
                int y2 = h / 2 - halfBand + rnd.Next(Math.Max(1, 2 * halfBand));
                int x2 = margin + (int)((rnd.NextDouble() * 2 - 1) * drift);
                int len = (int)(w * (0.3 + 0.7 * rnd.NextDouble()));
                using (SolidBrush mote = new SolidBrush(i % 2 == 0 ? Color.FromArgb(170, 90, 235, 255) : Color.FromArgb(150, 255, 70, 190)))
                    g.FillRectangle(mote, x2 + rnd.Next(Math.Max(1, w - len)), y2, len, Math.Max(1, P(2)));
            }
        }

        private void Slice(Graphics g, ImageAttributes ia, int y, int sh, int w, int x)
        {
            // Copies rows y to y + sh of the face onto the same rows, moved sideways by x, through
            // the colour matrix.
            g.DrawImage(face, new Rectangle(x, y, w, sh), 0, y, w, sh, GraphicsUnit.Pixel, ia);
        }

        private static ImageAttributes Channel(float r, float gr, float b, float a)
        {
            // The diagonal scales each channel. For example, red keeps only red, at 0.55 × alpha
            // opacity.
            ColorMatrix m = new ColorMatrix(new float[][]
            {
                new[] { r, 0f, 0f, 0f, 0f }, new[] { 0f, gr, 0f, 0f, 0f }, new[] { 0f, 0f, b, 0f, 0f },
                new[] { 0f, 0f, 0f, a, 0f }, new[] { 0f, 0f, 0f, 0f, 1f },
            });
            ImageAttributes ia = new ImageAttributes();
            ia.SetColorMatrix(m, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
            return ia;
        }
    }
}
