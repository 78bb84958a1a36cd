/*
 * Paints the detail screen for one mode, chosen by the `Id` string set through `Show`. The screen
 * has a back link, the mode's cover with its title and description over a darkening gradient, a
 * server info card, and two buttons. `OnPaint` first calls `Shell`, which clears the page's hit
 * list, and then registers each clickable rectangle with `AddHit`. The base `Page` maps mouse
 * clicks on those rectangles to `OnHit` keys, which return home, launch the game at the mode's
 * address, or open the site. The label, description, status, map, player count and address are
 * read from `F` on each paint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Belrolin
{
    internal class ModePage : Page
    {
        private string Id = "";
        public ModePage(MainForm f) : base(f) { }
        /// <summary>
        /// Invalidate is needed because everything painted depends on Id; without it the previous
        /// mode stays on screen until some other repaint.
        /// </summary>
        public void Show(string id) { Id = id; Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Shell must come before any AddHit, because it clears the hit list; hits added
            // earlier would be lost.
            Shell(g);
            var bk = new Rectangle(28, 94, 96, 24);
            Ui.TxtL(g, "‹ 返回大厅", Ui.F(11.5f), Hover == "back" ? Ui.Txt : Ui.Muted, 28, 96);
            // The 96×24 rectangle at y 94 is the click area for the back label drawn at y 96.
            AddHit("back", bk);
            // cover
            var cv = new Rectangle(28, 126, 660, 371);
            Cover.Draw(g, cv, Id, false);
            using (var p = new Pen(Ui.Line, 1f)) using (var path = Ui.Round(cv, 18)) g.DrawPath(p, path);
            // The gradient covers the bottom 180 px of the cover and runs top to bottom at 90°,
            // from alpha 0 to 240. For cv.Bottom 497 the band starts at 317, so the title at 413
            // and the description at 451 sit on the darkest part.
            using (var g3 = new LinearGradientBrush(new Rectangle(cv.X, cv.Bottom - 180, cv.Width, 180),
                Color.FromArgb(0, 4, 5, 8), Color.FromArgb(240, 4, 5, 8), 90f))
                g.FillRectangle(g3, cv.X, cv.Bottom - 180, cv.Width, 180);
            Ui.Tx(g, F.ModeLabelById(Id), Ui.F(20, true), Ui.Txt, 52, cv.Bottom - 84, cv.Width - 80, 34,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            Ui.Tx(g, F.ModeDescById(Id), Ui.F(12f), Ui.Muted, 52, cv.Bottom - 46, cv.Width - 80, 26,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // info card
            var info = new Rectangle(704, 126, 388, 371);
            using (var gb = new LinearGradientBrush(info, Color.FromArgb(22, 31, 47), Color.FromArgb(11, 16, 26), 90f))
                Ui.FillRound(g, info, 18, gb);
            Ui.StrokeRound(g, info, 18, Ui.Line, 1f);
            Ui.TxtL(g, "服务器信息", Ui.F(12.5f, true), Ui.Txt, info.X + 18, info.Y + 16);
            bool online = F.ModeOnlineById(Id);
            // The rows are 40 px apart from info.Y + 52, at 178, 218, 258 and 298. Labels sit at X
            // + 18 and values at X + 100.
            int ly = info.Y + 52;
            Ui.TxtL(g, "状态", Ui.F(11.5f), Ui.Dim, info.X + 18, ly);
            Ui.TxtL(g, online ? "● 在线" : "○ 离线", Ui.F(11.5f, true), online ? Ui.Green : Ui.Muted, info.X + 100, ly);
            ly += 40;
            Ui.TxtL(g, "地图", Ui.F(11.5f), Ui.Dim, info.X + 18, ly);
            Ui.Tx(g, F.ModeMapById(Id), Ui.F(11.5f, true), Ui.Txt, info.X + 100, ly, 270, 22,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            ly += 40;
            Ui.TxtL(g, "人数", Ui.F(11.5f), Ui.Dim, info.X + 18, ly);
            Ui.TxtL(g, F.ModePlayersById(Id), Ui.F(11.5f, true), Ui.Txt, info.X + 100, ly);
            ly += 40;
            Ui.TxtL(g, "地址", Ui.F(11.5f), Ui.Dim, info.X + 18, ly);
            Ui.Tx(g, F.ModeAddress(Id), Ui.F(11.5f, true), Ui.Txt, info.X + 100, ly, 270, 22,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // The join button starts at info.Y + 222 (348), below the last info row. The site
            // button follows 20 px after it ends.
            var go = new Rectangle(info.X + 18, info.Y + 222, info.Width - 36, 44);
            var site = new Rectangle(info.X + 18, info.Y + 286, info.Width - 36, 40);
            Ui.Primary(g, go, "加入服务器", true, Hover, "go");
            Ui.Ghost(g, site, "打开网页", Hover, "site", null);
            AddHit("go", go); AddHit("site", site);
            Ui.TxtL(g, "同一账号，网页与启动器同时只能一端在房间", Ui.F(11f), Ui.Dim, 28, 522);
        }
        protected override void OnHit(string key)
        {
            if (key == "back") { F.ShowHome(); return; }
            // The address is read again at click time, so the launch uses the current value rather
            // than the one last painted.
            if (key == "go") { F.LaunchGame(F.ModeAddress(Id)); return; }
            if (key == "site")
            { try { System.Diagnostics.Process.Start(MainForm.BASE + "/"); } catch { } }
        }
    }
}
