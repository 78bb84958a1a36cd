using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Belrolin
{
    /// <summary>
    /// The voice room: ten seats in two teams of five, the spectators, the match state and the
    /// log. Every click calls MainForm's room members; the page only draws what they hold.
    /// </summary>
    internal class RoomPage : Page
    {
        public RoomPage(MainForm f) : base(f) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Shell(g);
            Ui.TxtL(g, "‹ 返回大厅", Ui.F(11.5f), Hover == "back" ? Ui.Txt : Ui.Muted, 28, 96);
            AddHit("back", new Rectangle(28, 94, 96, 24));
            using (var tf = Ui.F(17, true))
            {
                Ui.TxtL(g, F.RoomTitle(), tf, Ui.Txt, 28, 124);
                int tw = TextRenderer.MeasureText(F.RoomTitle(), tf).Width;
                Ui.TxtL(g, "服务器 " + F.RoomServer(), Ui.F(11.5f), Ui.Muted, 28 + tw + 16, 132);
            }
            Ui.TxtR(g, F.matchText, Ui.F(12, true), F.matchLive ? Ui.Green : Ui.Muted, 716, 130, 320);

            // seats: 1-5 left, 6-10 right
            for (int t = 0; t < 2; t++)
            {
                int tx = 28 + t * 352;
                Ui.TxtL(g, t == 0 ? "A 队" : "B 队", Ui.F(12.5f, true), t == 0 ? Ui.Orange : Color.FromArgb(110, 170, 255), tx, 166);
                for (int k = 0; k < 5; k++) DrawSeat(g, t * 5 + k, new Rectangle(tx, 192 + k * 60, 336, 52));
            }

            // buttons
            int bx = 28, by = 500;
            var join = new Rectangle(bx, by, 160, 44); bx += 172;
            Ui.Primary(g, join, "加入服务器", true, Hover, "join"); AddHit("join", join);
            var auto = new Rectangle(bx, by, 116, 44); bx += 128;
            Ui.Ghost(g, auto, "自动上麦", Hover, "auto"); AddHit("auto", auto);
            var leave = new Rectangle(bx, by, 100, 44); bx += 112;
            Ui.Ghost(g, leave, "下麦", Hover, "leave"); AddHit("leave", leave);
            if (F.canManage)
            {
                var sh = new Rectangle(bx, by, 116, 44); bx += 128;
                Ui.Ghost(g, sh, "随机打乱", Hover, "shuffle"); AddHit("shuffle", sh);
            }
            var match = new Rectangle(bx, by, 140, 44);
            string mk = F.matchLive ? "stop" : "start";
            Ui.Ghost(g, match, F.matchLive ? "结束比赛" : "开始比赛", Hover, mk, F.matchLive ? Ui.Green : Ui.Orange);
            AddHit(mk, match);
            Ui.TxtL(g, "同一账号，网页与启动器同时只能一端在房间", Ui.F(11f), Ui.Dim, 28, 566);

            // spectators
            var sp = new Rectangle(744, 166, 348, 230);
            Panel(g, sp);
            Ui.TxtL(g, "观战席  " + F.specCount + " / " + F.specMax, Ui.F(12.5f, true), Ui.Txt, sp.X + 16, sp.Y + 14);
            int sy = sp.Y + 46;
            foreach (object o in F.spectators)
            {
                var s = o as Dictionary<string, object>;
                if (s == null) continue;
                if (sy > sp.Bottom - 28) break;
                bool host = MainForm.S(s, "uid") == F.hostUid && F.hostUid.Length > 0;
                Ui.TxtL(g, PlayerName(s), Ui.F(11.5f), Ui.Txt, sp.X + 16, sy);
                if (host) Ui.TxtR(g, "房主", Ui.F(10.5f, true), Ui.Orange, sp.Right - 16, sy, 60);
                sy += 28;
            }
            if (sy == sp.Y + 46) Ui.TxtL(g, "暂无观战", Ui.F(11.5f), Ui.Dim, sp.X + 16, sy);

            // log, newest last
            var lg = new Rectangle(744, 410, 348, 272);
            Panel(g, lg);
            Ui.TxtL(g, "房间日志", Ui.F(12.5f, true), Ui.Txt, lg.X + 16, lg.Y + 14);
            int n = 9, first = F.logLines.Count > n ? F.logLines.Count - n : 0;
            using (var lf = Ui.F(10.5f))
                for (int i = first; i < F.logLines.Count; i++)
                    Ui.Tx(g, F.logLines[i], lf, Ui.Muted, lg.X + 16, lg.Y + 44 + (i - first) * 24, lg.Width - 32, 22,
                        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        }

        private void DrawSeat(Graphics g, int i, Rectangle r)
        {
            bool empty = F.SeatEmpty(i);
            var s = !empty && i < F.seats.Count ? F.seats[i] as Dictionary<string, object> : null;
            bool mine = i == F.mySeat;
            bool h = Hover == "seat:" + i;
            using (var b = new LinearGradientBrush(r, Color.FromArgb(20, 27, 40), Color.FromArgb(12, 17, 27), 90f))
                Ui.FillRound(g, r, 12, b);
            if (h) Ui.FillRound(g, r, 12, Color.FromArgb(10, 255, 255, 255));
            Ui.StrokeRound(g, r, 12, mine ? Color.FromArgb(150, Ui.Orange) : (h ? Color.FromArgb(80, 130, 160, 210) : Ui.Line), mine ? 1.4f : 1f);
            Ui.TxtL(g, (i + 1) + " 号麦", Ui.F(11f), Ui.Dim, r.X + 14, r.Y + 17);
            if (empty)
            {
                Ui.TxtL(g, "空麦位 · 点击上麦", Ui.F(11.5f), h ? Ui.Txt : Ui.Dim, r.X + 78, r.Y + 16);
                AddHit("seat:" + i, r);
            }
            else
            {
                Ui.Dot(g, r.X + 84, r.Y + 26, 3, Ui.Green, true);
                Ui.Tx(g, PlayerName(s), Ui.F(12, true), Ui.Txt, r.X + 96, r.Y + 15, 150, 24,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            }
            string tag = mine ? "我" : "";
            if (s != null && F.hostUid.Length > 0 && MainForm.S(s, "uid") == F.hostUid) tag += tag.Length > 0 ? " · 房主" : "房主";
            if (!F.canManage || mine) { Ui.TxtR(g, tag, Ui.F(10.5f, true), Ui.Orange, r.Right - 14, r.Y + 17, 80); return; }
            Ui.TxtR(g, tag, Ui.F(10.5f, true), Ui.Orange, r.Right - 84, r.Y + 17, 80);
            var act = new Rectangle(r.Right - 72, r.Y + 11, 60, 30);
            string key = (empty ? "fill:" : "kick:") + i;
            Ui.Ghost(g, act, empty ? "补位" : "踢出", Hover, key, empty ? Ui.Green : Color.FromArgb(255, 110, 110));
            AddHit(key, act);
        }

        private static string PlayerName(Dictionary<string, object> s)
        {
            string n = MainForm.S(s, "name");
            return n.Length > 0 ? n : "玩家";
        }

        private static void Panel(Graphics g, Rectangle r)
        {
            using (var b = new LinearGradientBrush(r, Color.FromArgb(22, 31, 47), Color.FromArgb(11, 16, 26), 90f))
                Ui.FillRound(g, r, 18, b);
            Ui.StrokeRound(g, r, 18, Ui.Line, 1f);
        }

        protected override void OnHit(string key)
        {
            int c = key.IndexOf(':');
            int i = c > 0 ? int.Parse(key.Substring(c + 1)) : -1;
            switch (c > 0 ? key.Substring(0, c) : key)
            {
                case "back": F.LeaveRoom(true); break;
                case "seat": F.TakeSeat(i); break;
                case "kick": F.KickSeat(i); break;
                case "fill": F.ShowFillMenu(i, this); break;
                case "join": F.LaunchGame(F.RoomAddr()); break;
                case "auto": F.AutoSeat(); break;
                case "leave": F.VoiceAction("leave"); break;
                case "shuffle": F.VoiceAction("shuffle"); break;
                case "start": F.DoStart(); break;
                case "stop": F.DoStop(); break;
            }
        }
    }
}
