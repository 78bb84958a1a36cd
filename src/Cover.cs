/*
 * Paints a mode's cover into a rounded rectangle, preferring a JPEG embedded as a manifest
 * resource over vector art drawn in code. Draw tries TryDrawPhoto first, which takes the image
 * from LoadCover's per-id cache. If there is no image, Draw renders DrawArt into an offscreen
 * bitmap and copies that in under a rounded clip. DrawArt and T lay out in a 640-wide design space
 * scaled to the target width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
namespace Belrolin {
    // 640x360 定向矢量美术 + 文字
    internal static class Cover {
        /// <summary>
        /// Decoded covers keyed by mode id. Misses are stored as null so the resource is not looked
        /// up again. Nothing here removes or disposes entries, and the same Bitmap is handed to
        /// every caller.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> _covers = new Dictionary<string, Bitmap>();

        // (g, r, id) 带模式标题；(g, r, id, withText:false) = 纯预览不叠字
        public static void Draw(Graphics g, Rectangle r, string id) { Draw(g, r, id, true); }
        public static void Draw(Graphics g, Rectangle r, string id, bool withText) {
            // The photo path does its own clipping and overlays, so nothing else runs when it
            // succeeds.
            if (TryDrawPhoto(g, r, id, withText)) return;
            // Math.Max keeps the Bitmap size non-zero. The art is drawn at the bitmap's origin, so
            // DrawArt never sees the caller's offset, and is then scaled back onto r.
            using (Bitmap bmp = new Bitmap(Math.Max(1, r.Width), Math.Max(1, r.Height))) {
                using (Graphics og = Graphics.FromImage(bmp)) {
                    og.SmoothingMode = SmoothingMode.AntiAlias;
                    og.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    DrawArt(og, new Rectangle(0, 0, r.Width, r.Height), id, withText);
                }
                // Graphics.Clip returns a copy, so the saved region is restored afterwards and
                // then disposed.
                Region clip = g.Clip;
                using (GraphicsPath p = Ui.Round(r, 18)) g.SetClip(p);
                g.DrawImage(bmp, r);
                g.Clip = clip;
                clip.Dispose();
            }
        }
        /// <summary>
        /// A null or empty id returns null without caching. A missing resource stream or a decode
        /// exception caches null.
        /// </summary>
        private static Bitmap LoadCover(string id) {
            if (id == null || id.Length == 0) return null;
            if (_covers.ContainsKey(id)) return _covers[id];
            Bitmap bmp = null;
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Belrolin.covers." + id + ".jpg")) {
                    // Copying detaches the cached image from the resource stream, which is closed
                    // when the using block ends.
                    if (s != null) { using (Bitmap tmp = new Bitmap(s)) bmp = new Bitmap(tmp); }
                }
            } catch { bmp = null; }
            _covers[id] = bmp;
            return bmp;
        }
        /// <summary>
        /// Returns false and draws nothing when LoadCover has no image. Otherwise it clips to a
        /// shape rounded only at the top and restores the clip in finally, even if drawing throws.
        /// The interpolation and pixel-offset settings stay on the caller's Graphics after it
        /// returns.
        /// </summary>
        private static bool TryDrawPhoto(Graphics g, Rectangle r, string id, bool withText) {
            Bitmap img = LoadCover(id); if (img == null) return false;
            Region oldClip = g.Clip;
            using (GraphicsPath p = Ui.RoundTop(r, 18)) {
                try {
                    g.SetClip(p);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    // Cover-fit: the larger ratio makes the image fill both sides, and the
                    // overflow is centred and clipped. For r 342x192 and a 640x360 image, scale is
                    // 342/640 = 0.534375, the drawn size is 342x193, and (192-193)/2 truncates to
                    // 0.
                    float scale = Math.Max(r.Width / (float)img.Width, r.Height / (float)img.Height);
                    int dw = (int)Math.Ceiling(img.Width * scale), dh = (int)Math.Ceiling(img.Height * scale);
                    g.DrawImage(img, new Rectangle(r.X + (r.Width - dw) / 2, r.Y + (r.Height - dh) / 2, dw, dh));
                    using (SolidBrush dim = new SolidBrush(Color.FromArgb(38, 6, 9, 14))) g.FillRectangle(dim, r);
                    // The bottom half fades downward to alpha 205, and the left 62% fades
                    // rightward from alpha 150, darkening the area behind the text.
                    Rectangle bot = new Rectangle(r.X, r.Y + r.Height / 2, r.Width, r.Height - r.Height / 2);
                    using (LinearGradientBrush lg = new LinearGradientBrush(bot, Color.FromArgb(0,6,10,16), Color.FromArgb(205,6,10,16), 90f)) g.FillRectangle(lg, bot);
                    Rectangle left = new Rectangle(r.X, r.Y, (int)(r.Width * 0.62f), r.Height);
                    using (LinearGradientBrush lg = new LinearGradientBrush(left, Color.FromArgb(150,6,10,16), Color.FromArgb(0,6,10,16), 0f)) g.FillRectangle(lg, left);
                    // Every id other than ze and hextech, man10 included, gets the 5V5 text.
                    if (withText) {
                        if (id == "ze") {
                            Ui.Tx(g, "ZE", Ui.F(44, true), Color.White, r.X + 22, r.Bottom - 104, r.Width - 44, 60, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                            Ui.TxtL(g, "僵尸逃跑 · 人类守点 / 僵尸推进", Ui.F(12), Color.FromArgb(190,255,255,255), r.X + 24, r.Bottom - 44);
                        } else if (id == "hextech") {
                            Ui.Tx(g, "HEXTECH", Ui.F(34, true), Color.White, r.X + 22, r.Bottom - 104, r.Width - 44, 52, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                            Ui.TxtL(g, "海克斯大乱斗 · 随机卡牌与英雄技能", Ui.F(12), Color.FromArgb(190,255,255,255), r.X + 24, r.Bottom - 44);
                        } else {
                            Ui.Tx(g, "5V5", Ui.F(44, true), Color.White, r.X + 22, r.Bottom - 104, r.Width - 44, 60, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                            Ui.TxtL(g, "满十开打 · 10 人齐即正式比赛", Ui.F(12), Color.FromArgb(190,255,255,255), r.X + 24, r.Bottom - 44);
                        }
                    }
                } finally { g.Clip = oldClip; oldClip.Dispose(); }
            }
            return true;
        }

        /// <summary>
        /// Sets antialiasing on g and clips to a top-rounded shape. It then draws the gradient, one
        /// decoration per mode, optional text and a bottom shade before restoring the clip. u
        /// scales the 640-wide design coordinates; a 320 px wide r gives u = 0.5.
        /// </summary>
        public static void DrawArt(Graphics g, Rectangle r, string id, bool withText) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float u = r.Width / 640f;
            Region oldClip = g.Clip;
            using (GraphicsPath p = Ui.RoundTop(r, 18)) g.SetClip(p);
            Color[] stops; float[] positions;
            if (id == "ze") { stops = new Color[]{Color.FromArgb(4,18,10),Color.FromArgb(13,51,32),Color.FromArgb(5,7,11)}; positions = new float[]{0,.6f,1}; }
            else if (id == "hextech") { stops = new Color[]{Color.FromArgb(10,10,30),Color.FromArgb(42,21,80),Color.FromArgb(7,7,15)}; positions = new float[]{0,.55f,1}; }
            else { stops = new Color[]{Color.FromArgb(26,18,7),Color.FromArgb(61,36,8),Color.FromArgb(11,13,18)}; positions = new float[]{0,.55f,1}; }
            // The brush is built with the end colours, then InterpolationColors replaces them with
            // all three stops at their positions.
            using (LinearGradientBrush bgb = new LinearGradientBrush(r, stops[0], stops[stops.Length-1], 45f)) {
                bgb.InterpolationColors = new ColorBlend(3) { Colors = stops, Positions = positions };
                g.FillRectangle(bgb, r);
            }
            // Two sine waves with period 240 and amplitude 30 design units, around y 300 and 330.
            // x runs to 720, past the 640 edge, so the clip cuts the curves off. Pen widths never
            // drop below 1.
            if (id == "ze") {
                Ui.Glow(g, r.X + (int)(0.75f*r.Width), r.Y + (int)(0.8f*r.Height), (int)(0.55f*r.Width), Color.FromArgb(120,61,220,151));
                using (Pen pen = new Pen(Color.FromArgb(120,61,220,151), Math.Max(1f,2f*u))) {
                    for (int k=0;k<2;k++) {
                        List<PointF> pts = new List<PointF>();
                        for (int x=0;x<=720;x+=12) { float yv = 300 + k*30 + (float)(Math.Sin(x/120.0*Math.PI)*30); pts.Add(new PointF(r.X + x*u, r.Y + yv*u)); }
                        g.DrawCurve(pen, pts.ToArray());
                    }
                }
            } else if (id == "hextech") {
                // An outlined hexagon centred at design (470,140), reaching 70 units to each side,
                // with a filled inner hexagon reaching 45 units to each side.
                Ui.Glow(g, r.X + (int)(0.7f*r.Width), r.Y + (int)(0.3f*r.Height), (int)(0.5f*r.Width), Color.FromArgb(150,139,92,246));
                Ui.Glow(g, r.X + (int)(0.735f*r.Width), r.Y + (int)(0.39f*r.Height), (int)(0.09f*r.Width), Color.FromArgb(200,103,232,249));
                PointF[] hex = new PointF[]{ new PointF(r.X+470*u,r.Y+60*u), new PointF(r.X+540*u,r.Y+100*u), new PointF(r.X+540*u,r.Y+180*u), new PointF(r.X+470*u,r.Y+220*u), new PointF(r.X+400*u,r.Y+180*u), new PointF(r.X+400*u,r.Y+100*u) };
                using (Pen pen = new Pen(Color.FromArgb(200,167,139,250), Math.Max(1f,2.2f*u))) g.DrawPolygon(pen,hex);
                PointF[] inner = new PointF[]{ new PointF(r.X+470*u,r.Y+95*u), new PointF(r.X+515*u,r.Y+120*u), new PointF(r.X+515*u,r.Y+170*u), new PointF(r.X+470*u,r.Y+195*u), new PointF(r.X+425*u,r.Y+170*u), new PointF(r.X+425*u,r.Y+120*u) };
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(32,103,232,249))) g.FillPolygon(sb, inner);
            } else {
                // Any other id gets a warm glow and three rings of radius 40, 80 and 120 design
                // units, centred at (470,270).
                Ui.Glow(g, r.X + (int)(0.3f*r.Width), r.Y + (int)(0.2f*r.Height), (int)(0.55f*r.Width), Color.FromArgb(130,255,154,46));
                using (Pen pen = new Pen(Color.FromArgb(90,255,179,71), Math.Max(1f,1.4f*u))) {
                    for (int k=1;k<=3;k++) { float rr = k*40*u; g.DrawEllipse(pen, r.X + 470*u - rr, r.Y + 270*u - rr, rr*2, rr*2); }
                }
            }
            // Only man10 and ze are tested, so every other id takes the HEXTECH branch.
            if (withText) {
                if (id == "man10") {
                    T(g, r, "5V5", 64, 48, 150, Color.FromArgb(242,255,217,160));
                    T(g, r, "满十开打 · 竞技", 30, 48, 212, Color.FromArgb(190,255,217,160));
                    T(g, r, "10 人准备 · 正式比赛规则", 18, 48, 300, Color.FromArgb(128,255,217,160));
                } else if (id == "ze") {
                    T(g, r, "ZE", 64, 48, 150, Color.FromArgb(242,201,255,230));
                    T(g, r, "僵尸逃跑", 30, 48, 212, Color.FromArgb(190,201,255,230));
                    T(g, r, "人类守点 · 僵尸推进", 18, 48, 300, Color.FromArgb(128,201,255,230));
                } else {
                    T(g, r, "HEXTECH", 58, 48, 150, Color.FromArgb(242,233,226,255));
                    T(g, r, "海克斯大乱斗", 30, 48, 208, Color.FromArgb(199,233,226,255));
                    T(g, r, "随机卡牌 · 英雄技能", 18, 48, 300, Color.FromArgb(128,233,226,255));
                }
            }
            // Drawn after the text, so anything in the bottom 70 design units is shaded, up to
            // alpha 120.
            using (LinearGradientBrush vig = new LinearGradientBrush(new Rectangle(r.X, r.Bottom - (int)(70*u), r.Width, (int)(70*u)), Color.FromArgb(0,8,12,20), Color.FromArgb(120,8,12,20), 90f))
                g.FillRectangle(vig, r.X, r.Bottom - (int)(70*u), r.Width, (int)(70*u));
            g.Clip = oldClip;
            oldClip.Dispose();
        }
        /// <summary>
        /// px is a size in design pixels; multiplying by 0.75 gives points at 96 dpi, and u then
        /// scales it. The text is lifted by 0.78 of the scaled size so that y acts roughly as a
        /// baseline. For example, px 64 at u 1 gives a 48 pt font with its top at 150 - 49.92 =
        /// 100.08.
        /// </summary>
        private static void T(Graphics g, Rectangle r, string s, float px, float x, float y, Color c) {
            float u = r.Width / 640f;
            using (Font f = new Font("Microsoft YaHei UI", px*0.75f*u, FontStyle.Bold, GraphicsUnit.Point))
            using (SolidBrush b = new SolidBrush(c)) {
                g.DrawString(s, f, b, r.X + x*u, r.Y + y*u - px*u*0.78f);
            }
        }
    }
}
