/*
 * Runs a launcher window that switches between three pages (home, room, mode) and keeps them in
 * step with an HTTP API. Network calls run on thread-pool workers. Their results come back to the
 * UI thread through BeginInvoke, where shared public fields such as seats, mySeat and roomState
 * are updated and the pages are invalidated so they repaint from those fields. A 3-second timer
 * polls the room snapshot while inRoom and refreshes home data every third tick. Responses go
 * through a small hand-written JSON reader that builds
 * Dictionary/ArrayList/long/double/string/bool trees, which are read through the S, I, B, L and D
 * helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Belrolin
{
    public class MainForm : Form
    {
        /// <summary>
        /// The BELROLIN_BASE environment variable overrides the default. Every API URL and the
        /// avatar URL are built by appending a path that starts with "/", so the base should have
        /// no trailing slash.
        /// </summary>
        public static readonly string BASE = Environment.GetEnvironmentVariable("BELROLIN_BASE") ?? "http://203.0.113.10";
        /// <summary>
        /// Ends with "steamid=" so RefreshHome can append the escaped SteamID directly.
        /// </summary>
        static readonly string API_HOME = BASE + "/api/app/home?steamid=";
        static readonly string API_LOGIN = BASE + "/api/voice/login";
        static readonly string API_VOICE = BASE + "/api/voice";
        // 资源包创意工坊：[模式ID, file_id...]
        static readonly string[][] WS_PACKS = new string[][] {
            new string[] { "man10", "3787486618" },
            new string[] { "hextech", "3839570646" },
            new string[] { "ze", "3807163504", "3793406382" },
        };
        /// <summary>
        /// Static set of workshop file ids whose subscribe page was already opened in this process.
        /// EnsureWorkshop uses it to open each missing pack's page at most once per run, even if
        /// the mode is opened again.
        /// </summary>
        static readonly HashSet<string> wsOpened = new HashSet<string>();

        /// <summary>
        /// Empty means no local Steam login was found. EnterRoom then refuses to log in, and
        /// WsAccountId returns "".
        /// </summary>
        string steamId = "";
        /// <summary>
        /// Set once per launch to a new GUID in "N" format (32 hex digits, no dashes). It is sent
        /// as uid on every voice call and in the PollRoom query, so a restart looks like a new
        /// client to the server.
        /// </summary>
        string token;
        public bool inRoom;
        /// <summary>
        /// -1 means no seat (spectating). Seats are zero-based here but shown one-based, so seat 0
        /// is displayed as "1 号麦".
        /// </summary>
        public int mySeat = -1;
        /// <summary>
        /// Blocks overlapping EnterRoom logins. It is set on the UI thread and cleared only inside
        /// the BeginInvoke callbacks of that login.
        /// </summary>
        bool busy;
        /// <summary>
        /// Counts timer ticks so OnTick can refresh home data on every third tick.
        /// </summary>
        int tick;

        HomePage home;
        RoomPage room;
        ModePage mode;
        /// <summary>
        /// Whole payload of the last successful home refresh, kept as parsed.
        /// </summary>
        public Dictionary<string, object> lastHome;
        /// <summary>
        /// RefreshHome replaces this list wholesale on the UI thread. Each element is read as a
        /// dictionary with id, label, desc, online, map, players, max and address keys.
        /// </summary>
        ArrayList modesData = new ArrayList();
        public string userName = "";
        public string userAvatarUrl = "";
        public int balance;
        public string roomState = "未进入房间";
        public Image avatar;

        // from /api/voice snapshot
        public ArrayList seats = new ArrayList();
        public ArrayList spectators = new ArrayList();
        /// <summary>
        /// ApplyRoom restores the default of 6 when the snapshot's spec_max is missing or zero.
        /// </summary>
        public int specCount, specMax = 6;
        public string matchText = "比赛未开始";
        public bool matchLive;
        public bool meInMatch;
        public bool isHostMe;
        public bool isAdminMe;
        public bool canManage;
        public string hostUid = "";
        /// <summary>
        /// Log caps this list at 60 lines and drops the oldest first.
        /// </summary>
        public List<string> logLines = new List<string>();

        Timer timer;

        public MainForm()
        {
            Text = "cynotec";
            ClientSize = new Size(1120, 700);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Ui.Bg;
            ForeColor = Ui.Txt;
            Font = Ui.F(12);
            DoubleBuffered = true;

            // If icon extraction fails, the form silently keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            home = new HomePage(this);
            room = new RoomPage(this);
            mode = new ModePage(this);
            // Home is added last and then brought to front, so it is the visible page at startup
            // while room and mode stay hidden.
            Controls.Add(room);
            Controls.Add(mode);
            Controls.Add(home);
            room.Visible = false;
            mode.Visible = false;
            home.BringToFront();

            token = Guid.NewGuid().ToString("N");
            steamId = ReadSteamId();
            // A "-sid:" argument overrides the id read from the Steam files, and the last such
            // argument wins. A bare "-sid:" is skipped by the length check, but "-sid:   " trims
            // down to "".
            foreach (string a in Environment.GetCommandLineArgs())
            {
                if (a.StartsWith("-sid:") && a.Length > 5)
                {
                    steamId = a.Substring(5).Trim();
                }
            }
            Log(steamId.Length > 0 ? "启动器已就绪" : "启动器已就绪（未找到本机 Steam 登录）");

            timer = new Timer();
            timer.Interval = 3000;
            // WinForms Timer ticks on the UI thread, so OnTick can touch fields and controls
            // directly.
            timer.Tick += (a, b) => OnTick();
            timer.Start();
            // Called once at startup because the timer's own refresh first happens at tick 3,
            // about 9 s later.
            RefreshHome();

            // Comparing IndexOf with > 0 skips index 0, the executable path, so only a real
            // "-room" argument counts. The one-shot timer stops itself before calling EnterRoom,
            // so EnterRoom runs once after 1.2 s.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-room") > 0)
            {
                Timer t0 = new Timer();
                t0.Interval = 1200;
                t0.Tick += (a, b) => { t0.Stop(); EnterRoom(); };
                t0.Start();
            }
            // Each "-mode:" argument schedules its own one-shot 1.5 s timer that calls OpenMode
            // with that id.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg.StartsWith("-mode:"))
                {
                    string mid = arg.Substring(6).Trim();
                    Timer t1 = new Timer();
                    t1.Interval = 1500;
                    t1.Tick += (a, b) => { t1.Stop(); OpenMode(mid); };
                    t1.Start();
                }
            }
        }

        // ---- modes (from API) ----
        public int ModeCount() { return modesData.Count; }
        /// <summary>
        /// The index-based accessors fall back to placeholders ("", "—" or false) when i is past
        /// the end of modesData, e.g. before the first home refresh arrives.
        /// </summary>
        public string ModeId(int i) { return i < modesData.Count ? S(D(modesData[i]), "id") : ""; }
        public string ModeLabel(int i) { return i < modesData.Count ? S(D(modesData[i]), "label") : "—"; }
        public string ModeDesc(int i) { return i < modesData.Count ? S(D(modesData[i]), "desc") : ""; }
        public bool ModeOnline(int i) { return i < modesData.Count && B(D(modesData[i]), "online"); }
        /// <summary>
        /// An empty map string is shown as "—".
        /// </summary>
        public string ModeMap(int i) { string m = i < modesData.Count ? S(D(modesData[i]), "map") : ""; return m.Length > 0 ? m : "—"; }
        public string ModePlayers(int i) { if (i >= modesData.Count) return "—"; Dictionary<string, object> m = D(modesData[i]); return I(m, "players") + "/" + I(m, "max"); }
        /// <summary>
        /// Linear search that returns the address of the first mode with this id, or "" when none
        /// matches.
        /// </summary>
        public string ModeAddress(string id)
        {
            foreach (object o in modesData) { Dictionary<string, object> m = D(o); if (S(m, "id") == id) return S(m, "address"); }
            return "";
        }
        /// <summary>
        /// Only the three known mode ids get a specific badge; any other id, including "" for an
        /// out-of-range index, gets "服务器".
        /// </summary>
        public string ModeBadge(int i)
        {
            switch (ModeId(i)) { case "man10": return "10 人满十"; case "ze": return "ZE 模式"; case "hextech": return "娱乐模式"; }
            return "服务器";
        }
        /// <summary>
        /// Returns null when no mode has this id. The *ById helpers below turn that null into the
        /// same placeholders the index-based accessors use.
        /// </summary>
        public Dictionary<string, object> ModeById(string id)
        {
            foreach (object o in modesData) { Dictionary<string, object> m = D(o); if (S(m, "id") == id) return m; }
            return null;
        }
        public string ModeLabelById(string id) { Dictionary<string, object> m = ModeById(id); return m != null ? S(m, "label") : "—"; }
        public string ModeDescById(string id) { Dictionary<string, object> m = ModeById(id); return m != null ? S(m, "desc") : ""; }
        public string ModeMapById(string id) { Dictionary<string, object> m = ModeById(id); string s = m != null ? S(m, "map") : ""; return s.Length > 0 ? s : "—"; }
        public bool ModeOnlineById(string id) { Dictionary<string, object> m = ModeById(id); return m != null && B(m, "online"); }
        public string ModePlayersById(string id) { Dictionary<string, object> m = ModeById(id); if (m == null) return "—"; return I(m, "players") + "/" + I(m, "max"); }

        // ---- room info ----
        public string RoomTitle() { return "满十开打"; }
        /// <summary>
        /// Uses the man10 mode's address from the latest home data, and falls back to a fixed
        /// default when it is absent or empty.
        /// </summary>
        public string RoomAddr() { string a = ModeAddress("man10"); return a.Length > 0 ? a : "203.0.113.20:27015"; }
        public string RoomServer() { return RoomAddr(); }

        // ---- steam id & minimal json & http ----
        static string ReadSteamId()
        {
            // Any file or parse failure yields "", which the rest of the form treats as no local
            // login.
            try
            {
                string p = Path.Combine(GetSteamPath(), "config", "loginusers.vdf");
                if (!File.Exists(p)) return "";
                string t = File.ReadAllText(p);
                string first = "";
                // Matches each quoted 17-digit id beginning 7656119 followed by a brace block with
                // no nested braces; group 2 is that block's body. The account flagged "MostRecent"
                // "1" wins, otherwise the first listed id, otherwise "".
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(t, "\"(7656119\\d{10})\"\\s*\\{([^}]*)\\}"))
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(m.Groups[2].Value, "\"MostRecent\"\\s*\"1\""))
                        return m.Groups[1].Value;
                    if (first.Length == 0) first = m.Groups[1].Value;
                }
                return first;
            }
            catch { return ""; }
        }

        static string GetSteamPath()
        {
            try
            {
                // Reads SteamPath under the current user's Valve\Steam key. If it is missing or
                // unreadable, common install folders are tried in order. The final fallback is
                // returned even if it does not exist, so callers still check file existence.
                object v = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", null);
                if (v != null) return v.ToString();
            }
            catch { }
            string[] cand = new string[] { @"C:\Program Files (x86)\Steam", @"C:\Program Files\Steam", @"D:\Steam", @"E:\Steam" };
            foreach (string c in cand) if (Directory.Exists(c)) return c;
            return @"C:\Program Files (x86)\Steam";
        }

        /// <summary>
        /// 6 s timeout, no proxy, and the body decoded as UTF-8. A non-success status makes
        /// GetResponse throw WebException, which each caller's catch handles.
        /// </summary>
        static string HttpGet(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 6000;
            req.Proxy = null;
            req.UserAgent = "garsaTec/1.3";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        /// <summary>
        /// Same as HttpGet but with an 8 s timeout. The UTF-8 body length is set as Content-Length
        /// before the body is written.
        /// </summary>
        static string HttpPost(string url, string json)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Timeout = 8000;
            req.Proxy = null;
            req.UserAgent = "garsaTec/1.3";
            byte[] data = Encoding.UTF8.GetBytes(json);
            req.ContentLength = data.Length;
            using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        // very small JSON reader for our API payloads
        static Dictionary<string, object> Parse(string json)
        {
            // Returns null on any exception, on non-whitespace text after the first value, or when
            // the top-level value is not an object (an array, for example). Every caller treats
            // null as a failed response.
            try
            {
                int i = 0;
                object o = JsonParse(json, ref i);
                JsonWs(json, ref i);
                // For example, "{}x" leaves i at 2 of length 3, so the result is null.
                if (i < json.Length) return null;
                return o as Dictionary<string, object>;
            }
            catch { return null; }
        }

        static void JsonWs(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static string JsonStr(string s, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            i++; // skip opening quote
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c == '\\')
                {
                    if (i >= s.Length) break;
                    char e = s[i++];
                    switch (e)
                    {
                        case '"':
                        case '/':
                        case '\\': sb.Append(e); break;
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 > s.Length) return sb.ToString();
                            int code = Convert.ToInt32(s.Substring(i, 4), 16);
                            sb.Append((char)code);
                            i += 4;
                            break;
                        default: break;
                    }
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Recursive descent that advances i past the value it returns, and returns null at end of
        /// input.
        /// </summary>
        static object JsonParse(string s, ref int i)
        {
            JsonWs(s, ref i);
            if (i >= s.Length) return null;
            char ch = s[i];
            if (ch == '{')
            {
                i++;
                Dictionary<string, object> o = new Dictionary<string, object>();
                JsonWs(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    JsonWs(s, ref i);
                    // Keys must be strings. Anything else throws FormatException, which Parse
                    // converts to null.
                    if (i >= s.Length || s[i] != '"') throw new FormatException();
                    string key = JsonStr(s, ref i);
                    JsonWs(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException();
                    i++;
                    // A duplicate key keeps the value parsed last.
                    o[key] = JsonParse(s, ref i);
                    JsonWs(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                // A missing closing brace is tolerated here. Leftover text then makes Parse's
                // trailing check reject the whole document.
                if (i < s.Length && s[i] == '}') i++;
                return o;
            }
            if (ch == '[')
            {
                i++;
                ArrayList a = new ArrayList();
                JsonWs(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(JsonParse(s, ref i));
                    JsonWs(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i < s.Length && s[i] == ']') i++;
                return a;
            }
            if (ch == '"') return JsonStr(s, ref i);
            // Literals are recognised by their first letter only, and a fixed length is skipped
            // without checking the remaining letters.
            if (ch == 't' && i + 4 <= s.Length) { i += 4; return true; }
            if (ch == 'f' && i + 5 <= s.Length) { i += 5; return false; }
            if (ch == 'n' && i + 4 <= s.Length) { i += 4; return null; }
            // Consumes any run of sign, digit, dot and exponent characters. "3" becomes 3L, "2.5"
            // becomes 2.5, and "1e3" fails long parsing and becomes 1000.0. An unexpected
            // character gives an empty run and null without moving i, so the enclosing container
            // stops there and Parse rejects the leftover text.
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string num = s.Substring(start, i - start);
            long lv;
            if (long.TryParse(num, out lv)) return lv;
            double dv;
            if (double.TryParse(num, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dv)) return dv;
            return null;
        }

        /// <summary>
        /// Null-safe lookup that returns null for a null dictionary or a missing key. The typed
        /// helpers below build their defaults on this.
        /// </summary>
        static object V(Dictionary<string, object> d, string k) { return d != null && d.ContainsKey(k) ? d[k] : null; }
        /// <summary>
        /// Non-string values use ToString, so 5L gives "5" and true gives "True".
        /// </summary>
        public static string S(Dictionary<string, object> d, string k) { object v = V(d, k); return v != null ? v.ToString() : ""; }
        /// <summary>
        /// Missing keys, bad formats and overflow all give 0. Doubles round to the nearest even
        /// integer, so 2.5 gives 2.
        /// </summary>
        static int I(Dictionary<string, object> d, string k) { object v = V(d, k); if (v == null) return 0; try { return Convert.ToInt32(v); } catch { return 0; } }
        /// <summary>
        /// Bools pass through, numbers are true when nonzero, "true"/"false" strings are parsed,
        /// and any other string falls into the catch and gives false.
        /// </summary>
        public static bool B(Dictionary<string, object> d, string k) { object v = V(d, k); if (v == null) return false; try { return Convert.ToBoolean(v); } catch { return false; } }
        /// <summary>
        /// Returns a fresh empty list when the value is missing or not an array, so callers can
        /// iterate without null checks.
        /// </summary>
        static ArrayList L(Dictionary<string, object> d, string k) { return V(d, k) as ArrayList ?? new ArrayList(); }
        static Dictionary<string, object> D(object o) { return o as Dictionary<string, object>; }

        /// <summary>
        /// Seat index from the "me" object. Missing, null or unconvertible values all mean -1, i.e.
        /// no seat.
        /// </summary>
        static int SeatOf(Dictionary<string, object> me)
        {
            object v = V(me, "seat");
            if (v == null) return -1;
            try { return Convert.ToInt32(v); } catch { return -1; }
        }

        // ---- home ----
        public void RefreshHome()
        {
            // steamId is captured before queuing, so the worker uses the value as it was at call
            // time.
            string sid = steamId;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    // Data is applied only when parsing succeeds and "ok" is true. Otherwise the
                    // previous home data stays in place without a message.
                    Dictionary<string, object> d = Parse(HttpGet(API_HOME + Uri.EscapeDataString(sid)));
                    if (d != null && B(d, "ok"))
                    {
                        Dictionary<string, object> user = D(V(d, "user"));
                        ArrayList modes = L(d, "modes");
                        // State changes are marshalled to the UI thread because the pages paint
                        // from these fields.
                        BeginInvoke(new Action(delegate
                        {
                            lastHome = d;
                            modesData = modes;
                            userName = S(user, "name");
                            balance = I(user, "balance");
                            string av = S(user, "avatar");
                            // The avatar is reloaded only when its full URL changes. LoadAvatar
                            // records the URL at once, so refreshes during a download do not start
                            // another one.
                            if (av.Length > 0 && BASE + av != userAvatarUrl) LoadAvatar(BASE + av);
                            home.Invalidate();
                            mode.Invalidate();
                        }));
                    }
                }
                catch (Exception x)
                {
                    // Log marshals itself to the UI thread, so calling it from the worker is
                    // allowed.
                    Log("大厅刷新失败：" + x.Message);
                }
            });
        }

        void LoadAvatar(string url)
        {
            // Set before the download starts. A failed download leaves it set, so the same URL is
            // not retried until the server sends a different one.
            userAvatarUrl = url;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        byte[] data = wc.DownloadData(url);
                        using (MemoryStream ms = new MemoryStream(data))
                        {
                            Image img;
                            // The decoded image is copied into a standalone Bitmap because a GDI+
                            // image loaded with FromStream needs its stream to stay open, and the
                            // MemoryStream is disposed right after.
                            using (Image tmp = Image.FromStream(ms)) img = new Bitmap(tmp);
                            BeginInvoke(new Action(delegate
                            {
                                // The previous avatar is disposed on the UI thread just before it
                                // is replaced, so no paint can run while it is half released.
                                if (avatar != null) avatar.Dispose();
                                avatar = img;
                                home.Invalidate();
                                room.Invalidate();
                                mode.Invalidate();
                            }));
                        }
                    }
                }
                catch { }
            });
        }

        // ---- navigation ----
        // SteamID（7656…）→ 分帐户的账号 ID（workshop / userdata 路径用它）
        string WsAccountId()
        {
            try
            {
                // Subtracts the SteamID64 base for individual accounts, so 76561197960265738 gives
                // "10". An empty or non-numeric id throws and is caught, and ids at or below the
                // base give "".
                ulong id = ulong.Parse(steamId);
                if (id > 76561197960265728UL) return (id - 76561197960265728UL).ToString();
            }
            catch { }
            return "";
        }

        bool WsInstalled(string root, string accountId, string fileId)
        {
            // A pack counts as installed if its folder exists under the app 730 workshop content
            // directory or under this account's userdata ugc directory.
            if (Directory.Exists(Path.Combine(root, "steamapps", "workshop", "content", "730", fileId))) return true;
            if (accountId.Length > 0 && Directory.Exists(Path.Combine(root, "userdata", accountId, "ugc", "730", fileId))) return true;
            return false;
        }

        /// <summary>
        /// Finds the WS_PACKS rows whose first element is modeId; the elements after it are file
        /// ids. For each pack not installed and not yet opened this run, it opens the Steam
        /// community file page. Modes without a row do nothing.
        /// </summary>
        void EnsureWorkshop(string modeId)
        {
            try
            {
                if (modeId == null || modeId.Length == 0) return;
                string root = GetSteamPath();
                string acct = WsAccountId();
                for (int p = 0; p < WS_PACKS.Length; p++)
                {
                    if (WS_PACKS[p][0] != modeId) continue;
                    for (int i = 1; i < WS_PACKS[p].Length; i++)
                    {
                        string fid = WS_PACKS[p][i];
                        if (!WsInstalled(root, acct, fid) && !wsOpened.Contains(fid))
                        {
                            // The id is recorded before Process.Start, so a failed start is not
                            // retried this run.
                            wsOpened.Add(fid);
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("steam://url/CommunityFilePage/" + fid) { UseShellExecute = true });
                            Log("资源包未安装，已打开 Steam 订阅页：" + fid);
                        }
                    }
                }
            }
            catch (Exception ex) { Log("打开资源包订阅页失败：" + ex.Message); }
        }
        /// <summary>
        /// The man10 id goes into the room login flow and never shows the mode page. All other ids
        /// show the mode page for that id.
        /// </summary>
        public void OpenMode(string id)
        {
            if (id == null || id.Length == 0) return;
            EnsureWorkshop(id);
            if (id == "man10")
            {
                EnterRoom();
                return;
            }
            mode.Show(id);
            home.Visible = false;
            room.Visible = false;
            mode.Visible = true;
            mode.BringToFront();
        }

        public void ShowHome()
        {
            room.Visible = false;
            mode.Visible = false;
            home.Visible = true;
            home.BringToFront();
            // Returning home also triggers a fresh home fetch.
            RefreshHome();
        }

        public void EnterRoom()
        {
            // Ignores calls while a login is in flight, e.g. a click that lands during the "-room"
            // startup login.
            if (busy) return;
            if (steamId.Length == 0)
            {
                MessageBox.Show(this, "没有检测到本机 Steam 登录信息，请先登录 Steam 客户端。", "cynotec");
                return;
            }
            busy = true;
            // "code" carries the SteamID and "uid" the per-launch token that later identifies this
            // client on the voice endpoint.
            string body = "{\"uid\":\"" + token + "\",\"code\":\"" + steamId + "\",\"client\":\"app\"}";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    Dictionary<string, object> d = Parse(HttpPost(API_LOGIN, body));
                    if (d == null)
                    {
                        BeginInvoke(new Action(delegate { busy = false; Log("登录房间失败：响应异常"); }));
                        return;
                    }
                    if (!B(d, "ok"))
                    {
                        string err = S(d, "error");
                        BeginInvoke(new Action(delegate { busy = false; MessageBox.Show(this, err, "cynotec"); }));
                        return;
                    }
                    // Set on the worker as soon as login succeeds, so the next timer tick may
                    // already poll before the UI callback below runs.
                    inRoom = true;
                    BeginInvoke(new Action(delegate
                    {
                        busy = false;
                        roomState = "房间中 · 满十开打";
                        ShowRoom(d);
                        // When the login snapshot shows no seat for this client, an autoseat
                        // request is sent at once.
                        if (SeatOf(D(V(d, "me"))) < 0) AutoSeat();
                    }));
                }
                catch (Exception ex)
                {
                    BeginInvoke(new Action(delegate { busy = false; Log("进入房间失败：" + ex.Message); }));
                }
            });
        }

        void ShowRoom(Dictionary<string, object> d)
        {
            home.Visible = false;
            mode.Visible = false;
            room.Visible = true;
            room.BringToFront();
            // A null snapshot only switches pages and leaves the room fields as they were.
            if (d != null) ApplyRoom(d);
        }

        static string Quote(string s)
        {
            if (s == null) s = "";
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') { sb.Append('\\').Append(c); continue; }
                if (c == '\n') { sb.Append("\\n"); continue; }
                if (c == '\r') { continue; }
                sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        // ---- polling ----
        public void PollRoom()
        {
            // Polls only while in the room, and identifies this client by the token in the query
            // string.
            if (!inRoom) return;
            string url = API_VOICE + "?uid=" + token;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    Dictionary<string, object> d = Parse(HttpGet(url));
                    if (d != null) BeginInvoke(new Action(delegate
                    {
                        // The server reports that this account entered the room elsewhere. Local
                        // state is reset directly rather than through LeaveRoom, so no logout is
                        // posted and the matchLive guard does not apply.
                        if (B(d, "kicked"))
                        {
                            inRoom = false; mySeat = -1; roomState = "未进入房间"; ShowHome();
                            Log("该账号已在网页进入房间，已退回大厅");
                            MessageBox.Show(this, "该账号已在网页进入房间，启动器已退回大厅。\n（同一时间只允许一端在房间）", "cynotec");
                            return;
                        }
                        // Poll errors and unparsable responses are ignored below, and the next
                        // tick simply tries again.
                        ApplyRoom(d);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Overwrites every room field from a snapshot. A missing "me" gives seat -1 and all flags
        /// false. canManage is true if any of can_manage, is_host or is_admin is. For example, live
        /// with mySeat 2 gives roomState "对局已开始 · 3 号麦".
        /// </summary>
        void ApplyRoom(Dictionary<string, object> d)
        {
            seats = L(d, "seats");
            Dictionary<string, object> me = D(V(d, "me"));
            mySeat = SeatOf(me);
            meInMatch = B(me, "in_match");
            isHostMe = B(me, "is_host");
            isAdminMe = B(me, "is_admin");
            canManage = B(me, "can_manage") || isHostMe || isAdminMe;
            Dictionary<string, object> h = D(V(d, "host"));
            hostUid = h != null ? S(h, "uid") : "";
            spectators = L(d, "spectators");
            specCount = I(d, "spec_count");
            specMax = I(d, "spec_max");
            if (specMax == 0) specMax = 6;
            Dictionary<string, object> m = D(V(d, "match"));
            matchLive = B(m, "live");
            // "issued" is read as the number of players the match was issued to; a missing value
            // shows 0.
            matchText = matchLive ? ("对局已开始 · 已下发 " + I(m, "issued") + " 人") : "比赛未开始";
            roomState = (matchLive ? "对局已开始 · " : "房间中 · ") + (mySeat >= 0 ? ((mySeat + 1) + " 号麦") : "观战");
            room.Invalidate();
        }

        // ---- actions ----
        public void VoiceAction(string action)
        {
            // The returned snapshot is applied whether or not "ok" is true, so the view follows
            // the server even after a refused action.
            if (!inRoom) return;
            string body = "{\"action\":\"" + action + "\",\"uid\":\"" + token + "\"}";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    Dictionary<string, object> d = Parse(HttpPost(API_VOICE, body));
                    // An unparsable response is dropped without a message, unlike network
                    // exceptions, which are logged.
                    if (d == null) return;
                    BeginInvoke(new Action(delegate
                    {
                        if (!B(d, "ok")) Log("操作失败：" + S(d, "error"));
                        else if (action == "shuffle") Log("已随机打乱麦位");
                        else if (action == "leave") Log("已下麦");
                        ApplyRoom(d);
                    }));
                }
                catch (Exception ex)
                {
                    Log("操作失败：" + ex.Message);
                }
            });
        }

        /// <summary>
        /// An index out of range counts as empty, as does an entry that is not an object or whose
        /// "online" is not true.
        /// </summary>
        public bool SeatEmpty(int idx)
        {
            if (idx < 0 || idx >= seats.Count) return true;
            Dictionary<string, object> s = seats[idx] as Dictionary<string, object>;
            return s == null || !B(s, "online");
        }

        /// <summary>
        /// Requires local manage rights. "boot" is sent as true with the seat index, and the
        /// message uses the one-based seat number.
        /// </summary>
        public void KickSeat(int seat)
        {
            if (!inRoom || !canManage) return;
            string body = "{\"action\":\"kick\",\"uid\":\"" + token + "\",\"seat\":" + seat + ",\"boot\":true}";
            PostRoom(body, "已把 " + (seat + 1) + " 号麦的玩家移出房间");
        }

        public void FillSeat(int seat, string targetUid)
        {
            // A null or empty target uid returns before anything is sent.
            if (!inRoom || !canManage || string.IsNullOrEmpty(targetUid)) return;
            string body = "{\"action\":\"fill\",\"uid\":\"" + token + "\",\"seat\":" + seat + ",\"target\":\"" + targetUid + "\"}";
            PostRoom(body, "已安排观战席玩家补位到 " + (seat + 1) + " 号麦");
        }

        public void DoStop()
        {
            if (!inRoom) return;
            // The host/admin check uses the flags from the last applied snapshot and asks for
            // confirmation before posting.
            if (!isHostMe && !isAdminMe) { MessageBox.Show(this, "只有房主或管理员可以结束比赛。", "cynotec"); return; }
            if (MessageBox.Show(this, "结束比赛会解锁阵营并恢复常规设置，确定？", "cynotec", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            string body = "{\"action\":\"stop\",\"uid\":\"" + token + "\"}";
            PostRoom(body, "比赛已结束，阵营已解锁");
        }

        /// <summary>
        /// Lists only spectators with a non-empty steamid. Each label is the name (or "玩家") plus
        /// the last four digits of the id, so an id ending 1234 shows "…1234". Each item captures
        /// its own uid, so a click fills the seat with that spectator.
        /// </summary>
        public void ShowFillMenu(int seat, Control owner)
        {
            if (!inRoom || !canManage) return;
            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Font = Ui.F(11);
            int n = 0;
            foreach (object o in spectators)
            {
                Dictionary<string, object> sp = o as Dictionary<string, object>;
                if (sp == null) continue;
                string sst = S(sp, "steamid");
                if (sst.Length == 0) continue;
                string suid = S(sp, "uid");
                string name = S(sp, "name");
                if (name.Length == 0) name = "玩家";
                string label = name + "  …" + (sst.Length > 4 ? sst.Substring(sst.Length - 4) : sst);
                ToolStripMenuItem mi = new ToolStripMenuItem(label);
                mi.Click += (a, b) => FillSeat(seat, suid);
                cm.Items.Add(mi);
                n++;
            }
            // With no eligible spectators, a single disabled item explains why the menu is empty.
            if (n == 0)
            {
                ToolStripMenuItem empty = new ToolStripMenuItem("观战席没有已验证 SteamID 的玩家");
                empty.Enabled = false;
                cm.Items.Add(empty);
            }
            // The menu opens at the current cursor position, converted into the owner's client
            // coordinates.
            cm.Show(owner, owner.PointToClient(Cursor.Position));
        }

        /// <summary>
        /// Shared poster for kick, fill and stop. A refusal goes to both the log and a message box,
        /// success logs okMsg, and the returned snapshot is applied either way.
        /// </summary>
        void PostRoom(string body, string okMsg)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    Dictionary<string, object> d = Parse(HttpPost(API_VOICE, body));
                    if (d == null) return;
                    BeginInvoke(new Action(delegate
                    {
                        if (!B(d, "ok")) { Log("操作失败：" + S(d, "error")); MessageBox.Show(this, S(d, "error"), "cynotec"); }
                        else Log(okMsg);
                        ApplyRoom(d);
                    }));
                }
                catch (Exception ex)
                {
                    Log("操作失败：" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Asks the server to pick a seat. Network errors are swallowed, and only a refusal in the
        /// response is logged.
        /// </summary>
        public void AutoSeat()
        {
            if (!inRoom) return;
            string body = "{\"action\":\"autoseat\",\"uid\":\"" + token + "\"}";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    Dictionary<string, object> d = Parse(HttpPost(API_VOICE, body));
                    if (d == null) return;
                    BeginInvoke(new Action(delegate
                    {
                        if (!B(d, "ok")) Log("上麦失败：" + S(d, "error"));
                        ApplyRoom(d);
                    }));
                }
                catch { }
            });
        }

        public void TakeSeat(int seat)
        {
            if (!inRoom) return;
            // seat is zero-based in the request, and the success message shows it one-based.
            string body = "{\"action\":\"seat\",\"uid\":\"" + token + "\",\"seat\":" + seat + "}";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    Dictionary<string, object> d = Parse(HttpPost(API_VOICE, body));
                    if (d == null) return;
                    BeginInvoke(new Action(delegate
                    {
                        if (!B(d, "ok")) Log("占麦失败：" + S(d, "error"));
                        else Log("已上 " + (seat + 1) + " 号麦");
                        ApplyRoom(d);
                    }));
                }
                catch { }
            });
        }

        public void DoStart()
        {
            if (!inRoom) return;
            // Same client-side host/admin gate and confirmation as DoStop, but failures are only
            // logged, not shown in a dialog.
            if (!isHostMe && !isAdminMe) { MessageBox.Show(this, "只有房主或管理员可以开始比赛。", "cynotec"); return; }
            if (MessageBox.Show(this, "开始比赛会把当前分队下发到服务器并锁定阵营，确定？", "cynotec", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            string body = "{\"action\":\"start\",\"uid\":\"" + token + "\"}";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                try
                {
                    Dictionary<string, object> d = Parse(HttpPost(API_VOICE, body));
                    if (d == null) return;
                    BeginInvoke(new Action(delegate
                    {
                        if (!B(d, "ok")) Log("开始比赛失败：" + S(d, "error"));
                        else Log("已下发分队，已在服的立即入队，未进服的进服后自动入队");
                        ApplyRoom(d);
                    }));
                }
                catch (Exception ex)
                {
                    Log("开始比赛失败：" + ex.Message);
                }
            });
        }

        public void LaunchGame(string addr)
        {
            // An empty address falls back to the fixed default and is validated before anything is
            // launched.
            if (addr == null || addr.Length == 0) addr = "203.0.113.20:27015";
            if (!IsServerAddress(addr)) { Log("服务器地址无效：" + addr); return; }
            try
            {
                string exe = Path.Combine(GetSteamPath(), "steam.exe");
                if (!File.Exists(exe)) { MessageBox.Show(this, "没找到 steam.exe", "cynotec"); return; }
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "-applaunch 730 -worldwide -novid +connect " + addr) { UseShellExecute = true });
                    Log("已启动 CS2（worldwide）并连接 " + addr);
                }
                catch (Exception e1)
                {
                    Log("-applaunch 启动失败，改用 connect 协议：" + e1.Message);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("steam://connect/" + addr) { UseShellExecute = true });
                    Log("已启动 CS2 并连接 " + addr);
                }
            }
            catch (Exception ex) { Log("启动失败：" + ex.Message); }
        }

        /// <summary>
        /// The part after the last colon is taken as the port only when that colon is the only one
        /// or follows "]". So "example.host:27015" splits into host and port, while a bare IPv6
        /// literal stays whole with no port. The port must be plain digits from 1 to 65535, and the
        /// host must be recognised by Uri.CheckHostName.
        /// </summary>
        static bool IsServerAddress(string addr)
        {
            string host = addr;
            string port = null;
            int c = addr.LastIndexOf(':');
            if (c > 0 && (addr.IndexOf(':') == c || addr[c - 1] == ']'))
            {
                host = addr.Substring(0, c);
                port = addr.Substring(c + 1);
            }
            ushort p;
            if (port != null && (!ushort.TryParse(port, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out p) || p == 0)) return false;
            return host.Length > 0 && Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }

        public void LeaveRoom(bool callLogout)
        {
            // Leaving is blocked while the last snapshot shows a live match, and the local state
            // is left unchanged.
            if (matchLive) { Log("对局已开始，本局结束前不能退出房间"); MessageBox.Show(this, "对局已开始，本局结束前不能退出房间 / 下麦。\n（本局结束后由房主结束比赛即可解锁）", "cynotec"); return; }
            if (callLogout && inRoom)
            {
                string body = "{\"action\":\"logout\",\"uid\":\"" + token + "\"}";
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
                {
                    // Logout is fire-and-forget. Local state below is reset right away whatever
                    // the server answers.
                    try { HttpPost(API_VOICE, body); } catch { }
                });
            }
            inRoom = false;
            mySeat = -1;
            roomState = "未进入房间";
            ShowHome();
        }

        /// <summary>
        /// Runs every 3 s. In the room it polls on each tick and refreshes home every third tick
        /// (about 9 s). Out of the room, only the visible home page refreshes every third tick, so
        /// the mode page outside a room gets no timed updates.
        /// </summary>
        void OnTick()
        {
            tick++;
            if (inRoom)
            {
                PollRoom();
                if (tick % 3 == 0) RefreshHome();
            }
            else if (home.Visible)
            {
                if (tick % 3 == 0) RefreshHome();
            }
        }

        public void Log(string msg)
        {
            try
            {
                // Callable from any thread. Worker calls are re-posted to the UI thread so
                // logLines is only changed there, and any failure, such as no window handle yet,
                // is swallowed.
                if (InvokeRequired) { BeginInvoke(new Action(delegate { Log(msg); })); return; }
                // Each line is prefixed with the local time as HH:mm and the room page is
                // repainted to show it.
                logLines.Add(DateTime.Now.ToString("HH:mm") + "  " + msg);
                while (logLines.Count > 60) logLines.RemoveAt(0);
                room.Invalidate();
            }
            catch { }
        }
    }
}
