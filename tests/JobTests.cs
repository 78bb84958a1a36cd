using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Belrolin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belrolin.Tests
{
    /// <summary>
    /// One test a job, through a shown MainForm against the stand-ins that stubs/run starts.
    /// </summary>
    public class JobTests : IDisposable
    {
        static readonly string Base = Environment.GetEnvironmentVariable("BELROLIN_BASE");
        const string WebSid = "76561198000000003";
        readonly MainForm f;
        readonly System.Windows.Forms.Timer answer;

        public JobTests()
        {
            if (Base == null) throw new InvalidOperationException("BELROLIN_BASE is unset: run the tests as `stubs/run dotnet test tests`.");
            f = new MainForm();
            f.Show();
            // Answers every dialog the form opens with OK, as a user would.
            answer = new System.Windows.Forms.Timer { Interval = 300 };
            answer.Tick += (a, b) => { foreach (Form o in Application.OpenForms.Cast<Form>().ToList()) if (o != f) o.DialogResult = DialogResult.OK; };
            answer.Start();
            Until(() => f.ModeCount() > 0, "the home page's servers");
        }

        public void Dispose()
        {
            if (f.inRoom) { f.LeaveRoom(true); Thread.Sleep(300); }
            Post("/api/voice", "{\"action\":\"logout\",\"uid\":\"web1\"}");
            answer.Stop();
            f.Close();
            f.Dispose();
        }

        static void Until(Func<bool> cond, string what, int ms = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!cond())
            {
                if (DateTime.Now > end) throw new TimeoutException("waited for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static string Post(string path, string json)
        {
            using (var wc = new WebClient { Encoding = Encoding.UTF8 }) return wc.UploadString(Base + path, json);
        }

        static string Launches()
        {
            string steam = (string)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", "");
            string p = Path.Combine(steam, "launches.log");
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }

        bool Logged(string part) { return f.logLines.Any(l => l.Contains(part)); }
        string SeatName(int i) { return MainForm.S(f.seats[i] as Dictionary<string, object>, "name"); }
        string Shown() { return f.Controls.Cast<Control>().Single(c => c.Visible).GetType().Name; }

        void Enter()
        {
            f.EnterRoom();
            Until(() => f.inRoom && f.mySeat >= 0, "entering the room and an automatic seat");
        }

        static string WebJoins()
        {
            return Post("/api/voice/login", "{\"uid\":\"web1\",\"code\":\"" + WebSid + "\",\"client\":\"web\"}");
        }

        [Fact]
        public void StartShowsTheWindowAndTheMostRecentSteamUser()
        {
            Assert.Equal("cynotec", f.Text);
            Assert.Equal(new System.Drawing.Size(1120, 700), f.ClientSize);
            Until(() => f.userName == "Alice" && f.avatar != null, "the user and avatar of the MostRecent login");
        }

        [Fact]
        public void HomeListsTheServers()
        {
            Assert.Equal(3, f.ModeCount());
            Assert.Equal("man10", f.ModeId(0));
            Assert.True(f.ModeOnline(1));
            Assert.Equal("127.0.0.1:27016", f.ModeAddress("ze"));
        }

        [Fact]
        public void OpeningACardShowsTheDetailPageAndTriesTheWorkshop()
        {
            f.OpenMode("ze");
            Assert.Equal("ModePage", Shown());
            Assert.True(Logged("资源包"));
            f.ShowHome();
            Assert.Equal("HomePage", Shown());
        }

        [Fact]
        public void JoiningAServerStartsSteam()
        {
            f.LaunchGame(f.ModeAddress("ze"));
            Until(() => Launches().EndsWith("-applaunch 730 -worldwide -novid +connect 127.0.0.1:27016\n"), "steam.exe's launch");
        }

        [Fact]
        public void AnInvalidAddressIsLoggedAndNothingStarts()
        {
            string before = Launches();
            f.LaunchGame("bad host:99999");
            Assert.True(Logged("服务器地址无效"));
            Thread.Sleep(500);
            Assert.Equal(before, Launches());
        }

        [Fact]
        public void TheMan10CardEntersTheRoomAndSeats()
        {
            f.OpenMode("man10");
            Until(() => f.inRoom && f.mySeat >= 0, "entering the room and an automatic seat");
            Assert.Equal("RoomPage", Shown());
            Assert.Equal("Alice", SeatName(f.mySeat));
        }

        [Fact]
        public void TheRoomIsPolled()
        {
            Enter();
            WebJoins();
            Until(() => f.spectators.Count == 1 && f.specCount == 1, "the poll to show the web member", 8000);
        }

        [Fact]
        public void TakingAndLeavingASeat()
        {
            Enter();
            int free = f.mySeat == 9 ? 8 : 9;
            f.TakeSeat(free);
            Until(() => f.mySeat == free, "the chosen seat");
            f.VoiceAction("leave");
            Until(() => f.mySeat == -1 && Logged("已下麦"), "leaving the seat");
        }

        [Fact]
        public void ATakenSeatIsRefused()
        {
            Enter();
            WebJoins();
            int taken = f.mySeat == 9 ? 8 : 9, mine = f.mySeat;
            Post("/api/voice", "{\"action\":\"seat\",\"uid\":\"web1\",\"seat\":" + taken + "}");
            f.TakeSeat(taken);
            Until(() => Logged("占麦失败"), "the refusal");
            Assert.Equal(mine, f.mySeat);
        }

        [Fact]
        public void TheHostFillsShufflesAndKicks()
        {
            Enter();
            WebJoins();
            f.PollRoom();
            Until(() => f.spectators.Count == 1, "the spectator");
            Assert.True(f.canManage);
            int seat = f.mySeat == 9 ? 8 : 9;
            f.FillSeat(seat, "web1");
            Until(() => !f.SeatEmpty(seat) && f.spectators.Count == 0, "the filled seat");
            f.VoiceAction("shuffle");
            Until(() => Logged("已随机打乱麦位"), "the shuffle");
            int web = Enumerable.Range(0, 10).Single(i => !f.SeatEmpty(i) && i != f.mySeat);
            f.KickSeat(web);
            Until(() => f.SeatEmpty(web) && f.spectators.Count == 0 && Logged("移出房间"), "the kick");
        }

        [Fact]
        public void TheHostStartsAndStopsTheMatchAndLeavingIsRefusedMeanwhile()
        {
            Enter();
            f.DoStart();
            Until(() => f.matchLive && f.matchText.Contains("已下发 1 人"), "the live match");
            f.LeaveRoom(true);
            Assert.True(f.inRoom);
            Assert.True(Logged("不能退出房间"));
            f.DoStop();
            Until(() => !f.matchLive, "the stopped match");
        }

        [Fact]
        public void AnAdminWhoIsNotTheHostStartsAndStopsTheMatch()
        {
            WebJoins();
            typeof(MainForm).GetField("steamId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, "76561198000000009");
            Enter();
            Assert.True(f.isAdminMe && !f.isHostMe);
            f.DoStart();
            Until(() => f.matchLive, "the live match");
            f.DoStop();
            Until(() => !f.matchLive, "the stopped match");
        }

        [Fact]
        public void JoiningTheRoomsServer()
        {
            Enter();
            f.LaunchGame(f.RoomAddr());
            Until(() => Launches().EndsWith("+connect 127.0.0.1:27015\n"), "steam.exe's launch");
        }

        [Fact]
        public void LeavingTheRoomLogsOut()
        {
            Enter();
            WebJoins();
            f.LeaveRoom(true);
            Assert.False(f.inRoom);
            Assert.Equal("HomePage", Shown());
            Until(() => WebJoins().Contains("\"is_host\": true"), "the host to pass on");
        }

        [Fact]
        public void TheSameAccountFromTheWebSendsTheLauncherHome()
        {
            Enter();
            Post("/api/voice/login", "{\"uid\":\"web-alice\",\"code\":\"76561198000000001\",\"client\":\"web\"}");
            Until(() => !f.inRoom && Logged("已退回大厅"), "the launcher to go home", 8000);
            Assert.Equal("HomePage", Shown());
            Post("/api/voice", "{\"action\":\"logout\",\"uid\":\"web-alice\"}");
        }
    }
}
