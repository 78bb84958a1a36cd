/*
 * Base for full-window, owner-drawn pages that keep their own click targets instead of child
 * controls. A subclass's paint calls `Shell`, which clears `Hits` and draws the shared background,
 * brand and user header. The subclass then adds a keyed rectangle for each clickable area. Mouse
 * move, leave and click consult that list: they update `Hover` and the cursor, and pass left
 * clicks to the subclass's `OnHit`. Hit testing therefore reflects the most recent paint. A click
 * before any paint finds nothing. `DrawAvatar` and `DrawCoverBadge` are shared drawing helpers for
 * subclasses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Belrolin
{
    internal abstract class Page : Control
    {
        protected MainForm F;
        public Page(MainForm f)
        {
            F = f;
            Dock = DockStyle.Fill;
            DoubleBuffered = true;
            // ResizeRedraw repaints on every resize, since layouts depend on Width. The buffering
            // and user-paint styles send all drawing through OnPaint to an off-screen buffer.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            BackColor = Ui.Bg;
        }
        protected readonly List<Hit> Hits = new List<Hit>();
        protected string Hover = "";
        protected void AddHit(string key, Rectangle r) { Hits.Add(new Hit(key, r)); }
        protected string HitAt(Point p)
        {
            // Searching from the end lets rectangles added later, which are drawn on top, win
            // where areas overlap.
            for (int i = Hits.Count - 1; i >= 0; i--) if (Hits[i].R.Contains(p)) return Hits[i].Key;
            // An empty string means no target; Hover uses the same convention.
            return "";
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            string k = HitAt(e.Location);
            // Hover, cursor and repaint change only when the key under the mouse changes, not on
            // every move.
            if (k != Hover) { Hover = k; Cursor = k.Length > 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            if (Hover.Length > 0) { Hover = ""; Invalidate(); }
            base.OnMouseLeave(e);
        }
        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                string k = HitAt(e.Location);
                // A click that hits a target returns without calling base, so the MouseClick event
                // is not raised for it.
                if (k.Length > 0) { OnHit(k); return; }
            }
            base.OnMouseClick(e);
        }
        protected abstract void OnHit(string key);
        protected void Shell(Graphics g)
        {
            Hits.Clear();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (var bg = new LinearGradientBrush(new Rectangle(0, 0, Width, Height),
                Color.FromArgb(7, 11, 18), Color.FromArgb(4, 6, 10), 90f))
                g.FillRectangle(bg, 0, 0, Width, Height);
            // The glows sit at 12% and 92% of the width, for example 134 and 1030 on a 1120 px
            // page, so they follow resizing.
            Ui.Glow(g, (int)(Width * 0.12), -60, 520, Color.FromArgb(46, 22, 48, 79));
            Ui.Glow(g, (int)(Width * 0.92), -80, 460, Color.FromArgb(40, 27, 43, 82));
            // brand
            Ui.TxtL(g, "97", Ui.F(21, true), Ui.Orange, 28, 20);
            Ui.TxtL(g, "启动器", Ui.F(21, true), Ui.Txt, 60, 20);
            Ui.TxtL(g, "CS2 社区服 · 满十 / ZE / 海克斯", Ui.F(11.5f), Ui.Muted, 29, 52);
            // avatar + user
            int rx = Width - 28;
            var av = new Rectangle(rx - 40, 20, 40, 40);
            DrawAvatar(g, av);
            // Right-aligned text ends at rx − 52, leaving the 40 px avatar plus a 12 px gap.
            Ui.TxtR(g, F.userName.Length > 0 ? F.userName : "读取中…", Ui.F(13.5f, true), Ui.Txt, rx - 52, 20, 200);
            // Zero or any non-positive balance is shown as 0.
            Ui.TxtR(g, F.balance > 0 ? "余额 " + F.balance : "余额 0",
                Ui.F(11.5f), Color.FromArgb(255, 212, 121), rx - 52, 42, 200);
            Ui.TxtR(g, F.roomState, Ui.F(11f), F.inRoom ? Ui.Green : Ui.Dim, rx, 62, 420);
            using (var pen = new Pen(Color.FromArgb(14, 255, 255, 255), 1f)) g.DrawLine(pen, 0, 84, Width, 84);
        }
        protected void DrawAvatar(Graphics g, Rectangle r)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (F.avatar != null)
            {
                // Graphics.Clip returns a copy, so the saved region is restored and then disposed.
                // The circular clip then does not affect later drawing.
                using (var m = new GraphicsPath()) { m.AddEllipse(r); var oldc = g.Clip; g.SetClip(m); g.DrawImage(F.avatar, r); g.Clip = oldc; oldc.Dispose(); }
            }
            else
            {
                using (var b = new SolidBrush(Color.FromArgb(26, 54, 40))) g.FillEllipse(b, r);
                // The first character of the name is used, or "97" before the name is known.
                string ch = F.userName.Length > 0 ? F.userName.Substring(0, 1) : "97";
                Ui.TxtC(g, ch, Ui.F(15, true), Ui.Green, r.X, r.Y + 1, r.Width, r.Height);
            }
            using (var pen = new Pen(Color.FromArgb(90, 120, 150, 190), 1.2f)) g.DrawEllipse(pen, r);
        }
        protected void DrawCoverBadge(Graphics g, Rectangle r, string badge, bool online)
        {
            using (var f = Ui.F(11f))
            {
                var tw = TextRenderer.MeasureText(badge, f);
                // The pill is the text width plus 18 px; for example, 60 px of text gives a 78 px
                // pill 12 px in from the cover's top-left.
                var br = new Rectangle(r.X + 12, r.Y + 12, tw.Width + 18, 24);
                Ui.FillRound(g, br, 12, Color.FromArgb(150, 0, 0, 0));
                Ui.StrokeRound(g, br, 12, Color.FromArgb(22, 255, 255, 255), 1f);
                Ui.TxtC(g, badge, f, Color.FromArgb(220, 232, 242), br.X, br.Y + 1, br.Width, br.Height);
            }
            var f2 = Ui.F(11f);
            string st = online ? "在线" : "离线";
            // The extra 34 px fits the dot at +12 and the text at +20. The pill is then
            // right-aligned 12 px from r.Right.
            int sw = TextRenderer.MeasureText(st, f2).Width + 34;
            var sr = new Rectangle(r.Right - 12 - sw, r.Y + 12, sw, 24);
            Ui.FillRound(g, sr, 12, Color.FromArgb(150, 0, 0, 0));
            Ui.StrokeRound(g, sr, 12, Color.FromArgb(22, 255, 255, 255), 1f);
            Ui.Dot(g, sr.X + 12, sr.Y + 12, 3, online ? Ui.Green : Ui.Muted, online);
            Ui.TxtL(g, st, f2, Color.FromArgb(210, 224, 238), sr.X + 20, sr.Y + 4);
        }
    }
}
