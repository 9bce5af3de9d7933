/*
 * Starts game clients for signed-in accounts, one process and window per Game, and talks to each
 * running game over its own named pipe. StartAsync checks the account session, prepares a
 * per-account, per-slot settings folder and ini, builds the command line, creates the pipe before
 * starting the process, and then leaves two background tasks running: the pipe server and a
 * three-minute connection watchdog. The pipe server accepts only a peer that EigenSpel ties to the
 * started game, and answers line-delimited JSON requests through VerwerkAsync using this client's
 * own Auth. The held character name is shared across all Game instances through one static lock
 * and the FindOpenCharacter callback. ExtraVenster reads, checks and clears saved window positions
 * and picks a start position for extra windows, while ClientSessions sums up the state of all
 * registered sessions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PelraRel
{
    /// <summary>
    /// Thread-safe registry of sessions; each query copies the list under the lock and then reads
    /// session properties outside it, so slow getters never hold sync.
    /// </summary>
    internal sealed class ClientSessions
    {
        private readonly List<IClientSession> clients = new List<IClientSession>();
        private readonly object sync = new object();

        public void Add(IClientSession client)
        {
            if (client == null) throw new ArgumentNullException("client");
            // The Contains check keeps one entry per session even when Add is called twice for it.
            lock (sync) { if (!clients.Contains(client)) clients.Add(client); }
        }
        /// <summary>
        /// The array copy lets callers iterate while other threads keep adding sessions.
        /// </summary>
        private IClientSession[] Snapshot() { lock (sync) return clients.ToArray(); }
        public bool Running { get { return Snapshot().Any(c => c.Loopt); } }
        public bool Starting { get { return Snapshot().Any(c => c.Start); } }
        /// <summary>
        /// True when any session reports Loopt or Start, that is, running or still starting up.
        /// </summary>
        public bool Active { get { return Snapshot().Any(c => c.Loopt || c.Start); } }
        public IClientSession[] ForAccount(string profile)
        {
            // Profiles are compared with ordinal equality, and only running or starting sessions
            // are returned, so a stopped window of the same account is left out.
            return Snapshot().Where(c => c.AccountProfile == profile && (c.Loopt || c.Start)).ToArray();
        }
    }

    /// <summary>Settings and window placement for extra client windows.</summary>
    static class ExtraVenster
    {
        public const int ZuinigKwaliteit = 1;
        /// <summary>
        /// Megabytes counted for each extra window in PastNog's memory check.
        /// </summary>
        public const int ZuinigNodigMb = 3273;
        public static readonly string[] ZuinigCvars = { "r.Nanite.Streaming.StreamingPoolSize=256" };

        /// <summary>
        /// Section header that both readers compare case-insensitively after trimming to decide
        /// which lines are in scope.
        /// </summary>
        private const string Engine = "[/Script/Engine.GameUserSettings]";
        /// <summary>
        /// Captures the first X= and Y= integers, which may be negative, on a WindowPositions line
        /// with an optional leading '+'; "+WindowPositions=(X=-1920,Y=40)" gives (-1920, 40).
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Plek =
            new System.Text.RegularExpressions.Regex(@"^\+?WindowPositions\s*=.*?X=(-?\d+).*?Y=(-?\d+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches every WindowPositions key line, including '+' and '!' forms, so removal drops
        /// lines that Plek would not parse as well.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PlekRegel =
            new System.Text.RegularExpressions.Regex(@"^[+!]?WindowPositions\s*=",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Reads the window position the game saved in the engine section of
        /// its settings file, or null when there is none.
        /// </summary>
        public static Point? BewaardePlek(string ini)
        {
            // A missing settings file simply means no saved position.
            if (!File.Exists(ini)) return null;
            var in_engine = false;
            foreach (var raw in File.ReadAllLines(ini))
            {
                // Trimming and stripping a byte-order mark lets a header on the first line of the
                // file still be recognised.
                var line = raw.Trim().TrimStart('\uFEFF');
                // Every header switches the state, so only lines under the engine section are ever
                // matched.
                if (line.StartsWith("[")) in_engine = line.Equals(Engine, StringComparison.OrdinalIgnoreCase);
                else
                {
                    var m = in_engine ? Plek.Match(line) : System.Text.RegularExpressions.Match.Empty;
                    // The first matching line wins; a digit run too long for int makes int.Parse
                    // throw an OverflowException to the caller.
                    if (m.Success) return new Point(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
                }
            }
            return null;
        }

        /// <summary>Height of the frame above the client area: the frame height
        /// less the half border width.</summary>
        public static int Boven(Size rand) { return rand.Height - rand.Width / 2; }

        /// <summary>Whether a 200x32 strip of the title bar at the saved position
        /// lies wholly on one of the work areas.</summary>
        public static bool Zichtbaar(Point p, IEnumerable<Rectangle> werk, int boven)
        {
            const int W = 200;
            // The whole strip must fall inside a single work area. With work area (0,0,1920,1040),
            // p=(1800,100) and boven 31, the overlap is only 120 wide, so the result is false. An
            // empty list also gives false.
            return werk.Any(w => { var doorsnede = Rectangle.Intersect(w, new Rectangle(p.X, p.Y - boven, W, 32));
                return doorsnede.Width >= W && doorsnede.Height >= 32; });
        }

        /// <summary>Removes a saved position whose title bar lies on no screen,
        /// so the next launch does not open where nobody can reach it.</summary>
        public static bool VergeetOnzichtbarePlek(string ini, IEnumerable<Rectangle> werk, int boven)
        {
            // The file is left untouched when no position is saved or when the saved one is still
            // visible.
            var p = BewaardePlek(ini);
            if (p == null || Zichtbaar(p.Value, werk, boven)) return false;
            var tekst = File.ReadAllText(ini);
            // Any CRLF in the file makes every rejoined line end in CRLF.
            var regeleinde = tekst.Contains("\r\n") ? "\r\n" : "\n";
            var in_engine = false;
            var bleef = new List<string>();
            // Splitting after normalising keeps a trailing empty element, so the rejoined text
            // ends with the same final newline.
            foreach (var raw in tekst.Replace("\r\n", "\n").Split('\n'))
            {
                var regel = raw.Trim().TrimStart('\uFEFF');
                if (regel.StartsWith("[")) in_engine = regel.Equals(Engine, StringComparison.OrdinalIgnoreCase);
                // Only position lines inside the engine section are dropped; the header and all
                // other lines are kept raw, untrimmed.
                if (in_engine && PlekRegel.IsMatch(regel)) continue;
                bleef.Add(raw);
            }
            // The rebuilt text is handed to WindowDisplay.Accept under the ini path.
            WindowDisplay.Accept(ini, string.Join(regeleinde, bleef));
            return true;
        }

        /// <summary>Every window saves its position. An extra window without a
        /// saved position opens at the right edge of the work area, below its
        /// top, via -WinX/-WinY.</summary>
        public static IEnumerable<string> StartArgs(bool extra, Point? bewaard, Rectangle werk, Size client, Size rand)
        {
            // Sent for every window, main or extra, so each one saves its position.
            yield return "-SAVEWINPOS=1";
            // A main window, or any window with a saved position, gets no explicit coordinates.
            if (!extra || bewaard != null) yield break;
            var midden = rand.Width / 2;
            // Right-aligned and clamped to the left edge. For work area (0,0,1920,1040), client
            // 932x582 and frame 16x39: midden 8, X = 1920-932-16+8 = 980, Y = 0+31 = 31.
            yield return "-WinX=" + (Math.Max(werk.Left, werk.Right - client.Width - rand.Width) + midden).ToString();
            yield return "-WinY=" + (werk.Top + Boven(rand)).ToString();
        }

        public static bool PastNog(int open, int hoofdNodigMb, long budgetMb)
        {
            // A budget of zero or less means no limit; long arithmetic keeps the product from
            // overflowing. For hoofd 6000, two open windows and budget 12000: 6000+6546 = 12546,
            // so the result is false.
            return budgetMb <= 0 || hoofdNodigMb + open * (long)ZuinigNodigMb <= budgetMb;
        }
    }

    /// <summary>One client, one window. Every request goes out as THIS
    /// account, with the matching token.</summary>
    internal sealed class Game : IClientSession
    {
        private readonly Config cfg;
        private readonly Auth auth;               // this client's own
        /// <summary>
        /// Replaced on every start; the Exited handler and the watchdog compare against it.
        /// </summary>
        private Process proces;
        /// <summary>
        /// The pipe that is currently listening; DienPijpAsync replaces it after I/O errors, and
        /// exit or a failed start disposes it.
        /// </summary>
        private NamedPipeServerStream currentPipe;
        /// <summary>
        /// True only while StartAsync runs, so Start reads true before any process exists.
        /// </summary>
        private bool startRequest;
        private readonly string reportInbox;      // per client
        /// <summary>
        /// Given a character name, returns the window that already holds it, or null; it is called
        /// under CharacterAdmission.
        /// </summary>
        public Func<string, Game> FindOpenCharacter; // launcher-owned open-character map, not process state

        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder naam, ref int lengte);
        // QueryLimited: enough to ask WHO, ask for nothing else.
        private const uint QueryLimited = 0x1000;
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool GetProcessTimes(IntPtr h, out long gemaakt, out long gestopt, out long kern, out long gebruiker);
        /// <summary>
        /// Field order must match the native basic-information layout that class 0 fills, because
        /// it is marshalled sequentially.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasisInfo
        {
            public IntPtr ExitStatus, PebBaseAddress, AffinityMask, BasePriority,
                UniqueProcessId, InheritedFromUniqueProcessId;
        }
        // PROCESS_BASIC_INFORMATION.InheritedFromUniqueProcessId is the parent
        // pid captured at creation.
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr h, int klasse, ref BasisInfo info, int lengte, out int terug);
        [DllImport("user32.dll", SetLastError=true)]
        private static extern bool ShowWindowAsync(IntPtr h, int command);
        [DllImport("user32.dll", SetLastError=true)]
        private static extern bool SetForegroundWindow(IntPtr h);

        public bool Loopt
        {
            // HasExited can throw, for example when no process is associated, and any exception
            // reads as not running.
            get { try { return proces != null && !proces.HasExited; } catch { return false; } }
        }
        /// <summary>
        /// Verbonden is only cleared by the next StartAsync, so after the first accepted connection
        /// a running game no longer counts as starting.
        /// </summary>
        public bool Start { get { return startRequest || (Loopt && !Verbonden && !StartupTimedOut); } }
        public bool StartupTimedOut { get; private set; }
        public string AccountProfile { get { return auth.Profile; } }
        public string AccountEmail { get { return auth.BoundEmail ?? auth.Email ?? ""; } }
        public Auth Account { get { return auth; } }

        public int Slot { get; private set; }
        public string UserDir { get; private set; }
        public bool Compact { get; private set; }
        public event Action Veranderd, Gestopt, Begroet;
        public bool Verbonden { get; private set; }
        public DateTime StartTijd { get; private set; }
        public string LogPad { get; private set; }
        public int ExitCode { get; private set; }
        public string ClientId { get; private set; }
        public string Versie { get; private set; }
        public string Held { get; private set; }
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public Game(Config c, Auth a, int slot = 0, string inbox = null)
        {
            cfg = c; auth = a; Slot = slot;
            // Per account: two accounts must never share game prefs save data.
            UserDir = Config.Data(Path.Combine("clients", auth.Profile, "window-" + slot));
            // A fresh id for each Game, 32 hex digits without hyphens, that goes into the log file
            // name.
            ClientId = Guid.NewGuid().ToString("N");
            reportInbox = inbox ?? Meldingen.Inbox;
            Versie = "";
            Held = "";
        }
        public void ShowWindow()
        {
            if (!Loopt) return;
            try
            {
                // The accepted pipe peer is preferred over the launched process, and it is checked
                // again with EigenSpel before its window is touched.
                var pid = peerPid == 0 ? proces.Id : peerPid;
                if (!EigenSpel((uint)pid, proces.Id, proces.StartTime.ToFileTimeUtc(),
                    Path.GetDirectoryName(proces.MainModule.FileName))) return;
                using (var game = Process.GetProcessById(pid))
                {
                    var h = game.MainWindowHandle;
                    // Command 9 restores a minimised window before it is brought forward; a
                    // process without a main window is left alone.
                    if (h != IntPtr.Zero) { ShowWindowAsync(h, 9); SetForegroundWindow(h); }
                }
            }
            catch (Exception ex) { Log.Schrijf("show client: " + ex.GetType().Name); }
        }
        /// <summary>
        /// Zero until a pipe peer is accepted; it then holds the last accepted peer's pid.
        /// </summary>
        private int peerPid;
        public bool Dx11 { get; private set; }
        public async Task<string> StartAsync(string versie, Spelerinstellingen inst,
            bool dx11 = false, bool compact = false, Size? compactSize = null, Rectangle werk = default(Rectangle), int dpi = 96)
        {
            // All returns are user messages; null means the game was started.
            if (Start || Loopt) return "This game window is already open.";
            var exe = !string.IsNullOrEmpty(cfg.DevGameExe) ? cfg.DevGameExe
                      : Path.Combine(cfg.InstallDir, "spel", "ObvetroFABLE.exe");
            if (!File.Exists(exe)) return "The game is not installed yet.";

            // Set before the first await so Start and ClientSessions see the pending start at
            // once; the finally block clears it on every path.
            startRequest = true;
            if (Veranderd != null) Veranderd();
            try
            {
            // Check session is separate from launching. Success joins the game.
            var st = await auth.ApiAsync(System.Net.Http.HttpMethod.Get, "/api/v1/me", null);
            if (st.Item1 == 401 || !auth.Aangemeld) return "Please sign in again.";
            if (st.Item1 != 200) return "The account service can't be reached right now.";
            const string pipeNaam = "Obvetro4-";
            // A new random pipe name for each start, passed to the game in -ObvetroLauncherPipe.
            var naam = pipeNaam + Guid.NewGuid().ToString("N");
            var logRoot = Path.GetDirectoryName(Log.Pad);
            // The log name combines local time, profile and ClientId, so windows started in the
            // same second get separate logs.
            LogPad = Path.Combine(logRoot, "game-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                + "-" + AccountProfile + "-" + ClientId + ".log");
            StartTijd = DateTime.Now;
            // Per-start state is reset here so a relaunch of this Game does not inherit the last
            // run's connection or timeout.
            Versie = versie ?? ""; Verbonden = false; Dx11 = dx11; StartupTimedOut = false;
            Compact = compact;

            Directory.CreateDirectory(UserDir);
            var ini = Path.Combine(UserDir, "GameUserSettings.ini");
            displayMarker = Path.Combine(UserDir, "launcher-display.txt");
            // Settings carry over from an earlier install's saved settings when
            // this window has none of its own yet.
            if (!File.Exists(ini))
            {
                // The first existing of the two older locations is copied, and an existing ini is
                // never overwritten.
                var prior = new[] { Path.Combine(cfg.InstallDir, "spel", "ObvetroFABLE",
                            "Saved", "Config", "Windows", "GameUserSettings.ini"),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "ObvetroFABLE", "Saved", "Config", "Windows", "GameUserSettings.ini") }
                    .FirstOrDefault(File.Exists);
                if (prior != null) File.Copy(prior, ini);
            }
            // Each entry later passes through Arg; a value with a space that is not in -key=value
            // form makes Arg throw, and the start fails.
            var args = new List<string> {
                "/Game/Obvetro/Maps/L_ObvetroRuntime",
                "-ObvetroPakDir=" + Path.Combine(cfg.InstallDir, "gfx"),
                "-ObvetroFrontend", "-ObvetroLauncherPipe=" + naam,
                "-ObvetroServer=" + cfg.GameHost, "-ObvetroPort=5556",
                "-ObvetroTLS",
                "-ObvetroTlsGateway=" + cfg.GameHost,
                "-ObvetroTlsPortOffset=10000",
                "-ObvetroVersie=" + versie,
                "-ObvetroHudRoute=ReliquaryFlowV1",
                "-ObvetroNetQueueServo=1",
                "-ObvetroTcpNoDelay",
                "-ObvetroMovementDelayAdaptive=1",
                "-nosplash", "-nop4", "-unattended",
                "-ABSLOG=" + LogPad,
                "-SaveToUserDir", "-UserDir=" + UserDir,
                "-GameUserSettingsINI=" + ini,
                // The map is this account's own, and nobody else's to read or to erase.
                "-ObvetroFoutMap=" + reportInbox,
                "-NotInstalled",
            };
            // DX12 + SM6 is the default path; DX11 is the alternative.
            if (dx11) args.Add("-d3d11");
            else { args.AddRange(new[] { "-d3d12", "-sm6" }); }
            // The validation marker explicitly owns its pending settings. If
            // it could not be written, repair only the unconfirmed handoff.
            WindowDisplay.RecoverPending(ini);
            // This size is also what StartArgs uses to right-align an extra window.
            var venster = compactSize ?? new Size(932, 582);
            // Compact windows are always Windowed at the compact size; Borderless uses the desktop
            // size from Scherm.Bureaublad.
            var tekst = compact ? "Windowed" : inst.Venster;
            var resolutie = compact ? venster.Width + "x" + venster.Height
                : (inst.Venster == "Borderless" ? Scherm.Bureaublad() : inst.Resolutie);
            displayStamp = WindowDisplay.LauncherStamp(inst.Venster, inst.Resolutie,
                compact, tekst, resolutie);
            // Inherit is tried first with the launcher stamp and then with the plain stamp; if
            // both return false, Seed writes mode and resolution into the ini.
            var ingebed = WindowDisplay.Inherit(ini, displayMarker, displayStamp)
                || WindowDisplay.Inherit(ini, displayMarker,
                    WindowDisplay.Stamp(inst.Venster, inst.Resolutie, compact, tekst, resolutie));
            if (!ingebed) WindowDisplay.Seed(ini, tekst, resolutie);
            args.AddRange(inst.SpelArgs(ingebed, compact));
            if (compact && !ingebed)
            {
                var pixels = compactSize ?? new Size(932, 582);
                // Mode and size arguments that SpelArgs may have added are removed, so the compact
                // size is the only one passed.
                args.RemoveAll(a => a == "-fullscreen" || a == "-windowed"
                    || a.StartsWith("-ResX=") || a.StartsWith("-ResY="));
                args.AddRange(new[] { "-windowed", "-ResX=" + pixels.Width,
                    "-ResY=" + pixels.Height });
            }
            var rand = Native.FrameSize(dpi);
            // This runs before BewaardePlek, so a removed off-screen position lets StartArgs
            // compute a fresh one for a compact window.
            if (ExtraVenster.VergeetOnzichtbarePlek(ini,
                Screen.AllScreens.Select(s => s.WorkingArea), ExtraVenster.Boven(rand)))
                Log.Schrijf("venster " + Slot + ": titelbalk van de bewaarde plek lag op geen scherm, Unreal centreert");
            args.AddRange(ExtraVenster.StartArgs(compact, ExtraVenster.BewaardePlek(ini), werk,
                venster, rand));
            // Developer arguments come last on the command line.
            args.AddRange(cfg.DevGameArgs);

            // UseShellExecute must be false for EnvironmentVariables to take effect.
            var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(Arg)))
            { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            // A test password must not reach the game through the environment.
            psi.EnvironmentVariables.Remove("OBVETRO_TEST_PASSWORD");
            // The pipe exists before the process starts, so the game can connect as soon as it
            // reads its arguments.
            var server = currentPipe = MaakPijp(naam);
            proces = Process.Start(psi);
            proces.EnableRaisingEvents = true;
            // Disposing the pipe makes a pending WaitForConnectionAsync fail, and DienPijpAsync
            // then sees Loopt false and stops.
            proces.Exited += delegate {
                ExitCode = SafeExit();
                currentPipe?.Dispose();
                Log.Schrijf("spel gestopt (code " + ExitCode + ")");
                if (Veranderd != null) Veranderd();
                if (Gestopt != null) Gestopt(); };
            Log.Schrijf("spel gestart, versie " + versie);
            // The pid, the start time as a UTC FILETIME and the exe folder are what EigenSpel uses
            // to recognise the game and its children.
            _ = Task.Run(() => DienPijpAsync(server, naam, proces.Id, proces.StartTime.ToFileTimeUtc(),
                Path.GetDirectoryName(exe)));
            // Captures this start's process so the watchdog ignores a later restart of the same
            // Game.
            var dezeStart = proces;
            _ = Task.Run(async () => {
                // After three minutes without a connection the window is flagged, and Start turns
                // false for a still-running game that this start began.
                await Task.Delay(TimeSpan.FromMinutes(3));
                // Only a game from this same start that is still running without a connection gets
                // flagged.
                if (proces == dezeStart && Loopt && !Verbonden)
                {
                    StartupTimedOut = true;
                    if (Veranderd != null) Veranderd();
                }
            });
            return null;
            }
            catch (Exception ex)
            {
                // The pipe made for this attempt is released, and the error is logged with its
                // type and message.
                currentPipe?.Dispose();
                Log.Schrijf("starten: " + ex.GetType().Name + " " + ex.Message);
                return "The game could not be started.";
            }
            finally { startRequest = false; if (Veranderd != null) Veranderd(); }
        }
        /// <summary>
        /// ExitCode can throw; -1 stands for an unknown code.
        /// </summary>
        private int SafeExit() { try { return proces.ExitCode; } catch { return -1; } }

        private static string Arg(string a)
        {
            // Arguments without spaces, tabs or quotes pass unchanged.
            if (a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            var split = a.IndexOf('=');
            // "-UserDir=C:\My Games\x" becomes -UserDir="C:\My Games\x"; the key must have at
            // least one character after '-'. Anything containing a quote, or whitespace without
            // such a key, throws.
            if (a.StartsWith("-") && split > 1 && a.IndexOf('"') < 0)
                return a.Substring(0, split + 1) + "\"" + a.Substring(split + 1) + "\"";
            throw new ArgumentException("argument kan niet veilig doorgegeven worden");
        }
        /// <summary>
        /// Both are set in StartAsync and used by the pipe handover after a connection is accepted.
        /// </summary>
        private string displayMarker, displayStamp;

        /// <summary>The pipe peer is accepted only if it is the started game
        /// itself, or a child it created from the game's own binaries folder
        /// after the game started.</summary>
        private static bool EigenSpel(uint pid, int spelPid, long spelStart, string spelMap)
        {
            // The started game itself is accepted without further checks.
            if ((int)pid == spelPid) return true;
            var h = OpenProcess(QueryLimited, false, pid);
            if (h == IntPtr.Zero) return false;
            try
            {
                var info = new BasisInfo();
                int n;
                // Class 0 is basic information; any nonzero status rejects the peer.
                if (NtQueryInformationProcess(h, 0, ref info, Marshal.SizeOf(info), out n) != 0)
                    return false;
                // The parent pid recorded at creation must be the started game.
                if (info.InheritedFromUniqueProcessId.ToInt64() != spelPid) return false;
                // Paths longer than the 1024-character buffer make the query fail, so such a peer
                // is rejected.
                var s = new StringBuilder(1024); var len = s.Capacity;
                if (!QueryFullProcessImageName(h, 0, s, ref len)) return false;
                // The image must sit directly in that Win64 folder, which the directory-length
                // check enforces, and its name must start with ObvetroFABLE and end with .exe.
                // With spelMap C:\G\spel, "...\Win64\ObvetroFABLE-Win64-Shipping.exe" passes and
                // "...\Win64\sub\ObvetroFABLE.exe" fails.
                var exact = Path.Combine(spelMap, "ObvetroFABLE", "Binaries", "Win64") + "\\";
                var file = Path.GetFileName(s.ToString());
                if (!s.ToString().StartsWith(exact, StringComparison.OrdinalIgnoreCase)
                    || Path.GetDirectoryName(s.ToString()).Length + 1 != exact.Length
                    || !file.StartsWith("ObvetroFABLE", StringComparison.OrdinalIgnoreCase)
                    || !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
                long gemaakt, gestopt, kern, gebruiker;
                // Creation and game start times are both FILETIME values; a process created before
                // the game started is rejected even if its parent pid matches.
                return GetProcessTimes(h, out gemaakt, out gestopt, out kern, out gebruiker)
                    && gemaakt >= spelStart;
            }
            finally { CloseHandle(h); }
        }

        private static NamedPipeServerStream MaakPijp(string naam)
        {
            // The only entry grants the listed data, attribute, new-instance and read-permission
            // rights to the current user's SID.
            var regels = new PipeSecurity();
            regels.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData
                | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions, AccessControlType.Allow));
            // A single instance and asynchronous I/O, so the stream supports
            // WaitForConnectionAsync and serves one peer at a time.
            return new NamedPipeServerStream(naam, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, regels);
        }

        private async Task DienPijpAsync(NamedPipeServerStream server, string naam, int spelPid, long spelStart, string spelMap)
        {
            // Each pass serves one connection; the loop ends once the game has exited.
            while (Loopt)
            {
                try
                {
                    await server.WaitForConnectionAsync();
                    uint pid;
                    // A rejected peer is disconnected and the same stream waits for the next
                    // connection.
                    if (!GetNamedPipeClientProcessId(server.SafePipeHandle.DangerousGetHandle(), out pid) || !EigenSpel(pid, spelPid, spelStart, spelMap))
                    { Log.Schrijf("pijp: vreemd proces " + pid + " geweigerd"); server.Disconnect(); continue; }
                    Verbonden = true;
                    peerPid = (int)pid;
                    StartupTimedOut = false;
                    // A failed display handover is only logged and does not end the connection.
                    try { WindowDisplay.Accept(displayMarker, displayStamp); }
                    catch (Exception ex) { Log.Schrijf("window display handover: " + ex.GetType().Name); }
                    if (Veranderd != null) Veranderd();
                    if (Begroet != null) Begroet();
                    // leaveOpen is true, so disposing the reader and writer keeps the pipe for
                    // Disconnect and reuse; both use UTF-8 without a byte-order mark.
                    using (var lees = new StreamReader(server, new UTF8Encoding(false), false, 4096, true))
                    using (var schrijf = new StreamWriter(server, new UTF8Encoding(false), 4096, true)
                        { AutoFlush = true, NewLine = "\n" })
                    {
                        string regel;
                        // One JSON object per line, answered by one reply line, strictly in order.
                        while ((regel = await lees.ReadLineAsync()) != null)
                        {
                            // A line over 4096 characters ends the whole conversation: the pipe is
                            // disconnected and waits for a new peer.
                            if (regel.Length > 4096) break;
                            Dictionary<string, object> m;
                            // A parse or handler failure gets a bad_request reply, and the
                            // connection stays open.
                            try { m = await VerwerkAsync(json.Deserialize<Dictionary<string, object>>(regel)); }
                            catch (Exception ex) { Log.Schrijf("pijp: " + ex.GetType().Name); m = Fout("bad_request"); }
                            await schrijf.WriteLineAsync(json.Serialize(m));
                        }
                    }
                    if (server.IsConnected) server.Disconnect();
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException)
                {
                    try { server.Dispose(); } catch { }
                    if (!Loopt) break;
                    // After an I/O error or disposal, a new pipe with the same name is created
                    // while the game still runs.
                    server = currentPipe = MaakPijp(naam);
                }
            }
            try { server.Dispose(); } catch { }
        }

        private static Dictionary<string, object> Fout(string reden)
        {
            // The shared error reply shape: ok false plus a reason code.
            return new Dictionary<string, object> { { "ok", false }, { "error", reden } };
        }

        /// <summary>
        /// Static, so one lock covers the held characters of all Game instances in the process.
        /// </summary>
        private static readonly object CharacterAdmission = new object();

        private async Task<Dictionary<string, object>> VerwerkAsync(Dictionary<string, object> m)
        {
            // A null message, a missing op or a non-string op all end at unknown_op.
            var op = m != null && m.TryGetValue("op", out var o) ? o as string : "";
            if (op == "hello")
                return new Dictionary<string, object> { { "ok", true }, { "email", auth.Email ?? "" }, { "protocol", 1 } };

            // Each request reads THIS client's account.
            if (op == "characters")
            {
                // Returning to the character list releases the held character.
                bool stale;
                // Clearing under the lock frees the name for other windows; Veranderd fires only
                // when something was held.
                lock (CharacterAdmission) { stale = Held != ""; Held = ""; }
                if (stale && Veranderd != null) Veranderd();
                var r = await auth.ApiAsync(System.Net.Http.HttpMethod.Get, "/api/v1/characters" + cfg.RealmQuery, null);
                // A 401 maps to signed_out; any other failure, or a missing body, maps to busy.
                if (r.Item1 != 200 || r.Item2 == null) return Fout(r.Item1 == 401 ? "signed_out" : "busy");
                return new Dictionary<string, object> { { "ok", true },
                    { "characters", r.Item2["characters"] }, { "max", r.Item2["max"] } };
            }
            if (op == "create")
            {
                // Fields that are missing or not strings become empty or null.
                var body = new Dictionary<string, object> {
                    { "name", m.TryGetValue("name", out var n) ? n as string : "" },
                    { "class", m.TryGetValue("class", out var c) ? c as string : "" },
                    { "gender", m.TryGetValue("gender", out var g) ? g as string : "" },
                    { "realm", cfg.Kanaal } };
                // A stable per-form key: a timed-out request that DID create the
                // character is retried with the same key.
                body["idempotency_key"] = AanmaakSleutel((string)body["name"],
                    (string)body["class"], (string)body["gender"]);
                var r = await auth.ApiAsync(System.Net.Http.HttpMethod.Post,
                    "/api/v1/characters", body);
                if (r.Item2 == null) return Fout(r.Item1 == 401 ? "signed_out" : "busy");
                // The server's body is passed through, with ok true only for 201.
                r.Item2["ok"] = (r.Item1 == 201); return r.Item2;
            }
            if (op == "ticket")
            {
                var naam = m.TryGetValue("character", out var nc) ? nc as string : "";
                string previous;
                // Checking and claiming under one lock means two windows cannot both claim the
                // same name; the window that already holds it is brought forward instead.
                lock (CharacterAdmission)
                {
                    var open = FindOpenCharacter != null ? FindOpenCharacter(naam) : null;
                    if (open != null) { open.ShowWindow(); return Fout("already_open"); }
                    // The earlier name is kept so a failed request can restore it.
                    previous = Held;
                    Held = naam ?? "";
                }
                ValueTuple<int, Dictionary<string, object>> r;
                try
                {
                    r = await auth.ApiAsync(System.Net.Http.HttpMethod.Post,
                        "/api/v1/tickets",
                        new Dictionary<string, object> { { "character", naam }, { "realm", cfg.Kanaal } });
                }
                catch (Exception ex)
                {
                    // An exception restores the earlier claim before reporting busy.
                    lock (CharacterAdmission) Held = previous;
                    Log.Schrijf("ticket request: " + ex.GetType().Name);
                    return Fout("busy");
                }
                if (r.Item1 != 200 || r.Item2 == null)
                {
                    lock (CharacterAdmission) Held = previous;
                    // 429 maps to slow_down, 404 to character_unavailable, 401 to signed_out and
                    // anything else to busy.
                    return Fout(r.Item1 == 429 ? "slow_down"
                        : r.Item1 == 404 ? "character_unavailable"
                        : r.Item1 == 401 ? "signed_out" : "busy");
                }
                Held = naam ?? "";
                if (Veranderd != null) Veranderd();
                Log.Schrijf("ticket voor " + naam + " (bestemming " + r.Item2["port"] + ")");
                r.Item2["ok"] = true; return r.Item2;
            }
            return Fout("unknown_op");
        }

        // Per-launcher-instance salt, random for each process.
        private static readonly string Zout = Sleutel();
        private string AanmaakSleutel(string naam, string klasse, string geslacht)
        {
            using (var hash = SHA256.Create())
            {
                var ruw = hash.ComputeHash(Encoding.UTF8.GetBytes(
                    Zout + "|" + cfg.Kanaal + "|" + (naam ?? "").ToLowerInvariant() + "|" + klasse + "|" + geslacht));
                // SHA-256 gives 32 bytes, 44 Base64 characters with one '=', trimmed to 43
                // URL-safe characters.
                return Convert.ToBase64String(ruw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
        private static string Sleutel()
        {
            // 24 bytes encode to exactly 32 Base64 characters with no padding.
            var b = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
