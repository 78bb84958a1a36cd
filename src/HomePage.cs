/*
 * Draws the home page: a header with the count of online modes, then up to three mode cards side
 * by side. Each card shows a cover, a badge, details and an action label. Each card registers a
 * hit area under the key card:<id>, and OnHit turns such a key into F.OpenMode with that id.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Belrolin {
    /// <summary>
    /// Pairs a hit key with its rectangle.
    /// </summary>
    internal class Hit { public Rectangle R; public string Key; public Hit(string k,Rectangle r){Key=k;R=r;} }

    internal class HomePage : Page {
        public HomePage(MainForm f) : base(f) { }

        /// <summary>
        /// Cards are 342 wide with 18 px gaps, starting at x 28, so card i starts at 28 + 360*i:
        /// 28, 388 and 748.
        /// </summary>
        private Rectangle CardRect(int i) {
            int cw = 342, gap = 18, y = 136;
            // A hovered card is drawn 3 px higher; its hit area keeps the 3 px below it (see AddHit
            // in OnPaint), so the hover is not lost under a resting cursor.
            if (Hover == "card:" + F.ModeId(i)) y -= 3;
            return new Rectangle(28 + i * (cw + gap), y, cw, 470);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Shell(g);
            Ui.TxtL(g, "全部服务器", Ui.F(17, true), Ui.Txt, 28, 100);
            int on = 0;
            // Counts every mode, while the loop below draws at most three cards.
            for (int i = 0; i < F.ModeCount(); i++) if (F.ModeOnline(i)) on++;
            Ui.TxtR(g, on + " / " + F.ModeCount() + " 个服务器在线 · 自动刷新", Ui.F(11.5f), Ui.Muted, Width - 28, 106, 420);

            for (int i = 0; i < F.ModeCount() && i < 3; i++) {
                Rectangle r = CardRect(i);
                bool h = Hover == "card:" + F.ModeId(i);
                using (LinearGradientBrush cb = new LinearGradientBrush(r, Color.FromArgb(20, 27, 40), Color.FromArgb(10, 15, 24), 90f))
                    Ui.FillRound(g, r, 18, cb);
                Ui.StrokeRound(g, r, 18, h ? Color.FromArgb(80, 130, 160, 210) : Color.FromArgb(28, 40, 58), h ? 1.4f : 1f);
                // A hovered card also gets a faint white wash over its rounded shape.
                if (h) using (SolidBrush wb = new SolidBrush(Color.FromArgb(10, 255, 255, 255))) { using (GraphicsPath p = Ui.Round(r, 18)) g.FillPath(wb, p); }

                // 640x360 插图区（模式美术 + 定向插图）
                Rectangle coverR = new Rectangle(r.X, r.Y, r.Width, (int)(r.Width * 9f / 16f));
                // coverR is 342 * 9/16 = 192.375, truncated to 192 px high. Cover.Draw is called
                // in its form that overlays the title text.
                Cover.Draw(g, coverR, F.ModeId(i));
                DrawCoverBadge(g, coverR, F.ModeBadge(i), F.ModeOnline(i));

                int px = r.X + 18;
                Ui.Tx(g, F.ModeLabel(i), Ui.F(14, true), Ui.Txt, px, r.Y + 206, r.Width - 36, 28, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                Ui.Tx(g, F.ModeDesc(i), Ui.F(11.5f), Ui.Muted, px, r.Y + 236, r.Width - 36, 40, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
                using (Font lf = Ui.F(11f)) {
                    Ui.TxtL(g, "地图", lf, Ui.Dim, px, r.Y + 300);
                    Ui.TxtL(g, F.ModeMap(i), Ui.F(11, true), Ui.Txt, px + 30, r.Y + 300);
                    Ui.TxtL(g, "人数", lf, Ui.Dim, px + 160, r.Y + 300);
                    Ui.TxtL(g, F.ModePlayers(i), Ui.F(11, true), Ui.Txt, px + 190, r.Y + 300);
                }
                // Every id other than man10 and hextech takes the last string.
                string pack = F.ModeId(i) == "man10" ? "3787486618" : (F.ModeId(i) == "hextech" ? "3839570646" : "3807163504 · 3793406382");
                using (Font lf = Ui.F(11f, false)) { Ui.TxtL(g, "资源包", lf, Ui.Dim, px, r.Y + 330); Ui.TxtL(g, pack, Ui.F(11), Color.FromArgb(150, 165, 186), px + 44, r.Y + 330); }
                using (Pen dp = new Pen(Color.FromArgb(12, 255, 255, 255), 1f)) g.DrawLine(dp, px, r.Y + 362, r.Right - 18, r.Y + 362);
                string act = F.ModeId(i) == "man10" ? "进入房间  ›" : "查看服务器  ›";
                Ui.TxtR(g, act, Ui.F(12, true), h ? Ui.Orange : Color.FromArgb(120, 138, 165), r.Right - 18, r.Bottom - 40, 200);
                AddHit("card:" + F.ModeId(i), h ? new Rectangle(r.X, r.Y, r.Width, r.Height + 3) : r);
            }
        }

        /// <summary>
        /// Keys without the card: prefix are ignored. Substring(5) drops that five-character prefix
        /// to leave the mode id.
        /// </summary>
        protected override void OnHit(string key) {
            if (key.StartsWith("card:")) F.OpenMode(key.Substring(5));
        }
    }
}
