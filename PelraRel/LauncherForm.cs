/*
 * Runs the launcher as a borderless WinForms window that is filled by a WebView2 page, which is
 * served from the local "ui" folder under a virtual https host. The page sends JSON messages with
 * an "op" field, and Ontvang turns them into window moves and resizes, sign-in, updates, game
 * launches, settings changes and reports. The form answers with toasts and with a full state
 * snapshot from PushState. Events from the updater, accounts and game clients reach the UI thread
 * through NaarVenster, and most of them end in PushState. At startup the constructor wires up
 * timers and events, Load restores the window size and DPI and calls StartAsync, and the page's
 * first "ready" runs NaStartAsync once, which fetches realm and news, restores accounts and clears
 * initializing. A self-update restart through Herstart happens only when NietsBezig reports no
 * game, launch, sign-in, crash dialog, move or update in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace PelraRel
{
    // Borderless window whose page draws its own title bar and edges; dragging and
    // resizing are asked for by the page through web messages.
        sealed class LauncherForm : Form
        {
            /// <summary>
            /// Maps the edge codes that the page sends with a "resize" message to Win32 hit-test
            /// values. Ontvang ignores a missing code or any code outside these eight keys, so the
            /// page must use exactly "l", "r", "t", "tl", "tr", "b", "bl" and "br".
            /// </summary>
            static readonly Dictionary<string, int> Randen = new Dictionary<string, int>
            {
                { "l", Native.HTLEFT }, { "r", Native.HTRIGHT }, { "t", Native.HTTOP },
                { "tl", Native.HTTOPLEFT }, { "tr", Native.HTTOPRIGHT },
                { "b", Native.HTBOTTOM }, { "bl", Native.HTBOTTOMLEFT }, { "br", Native.HTBOTTOMRIGHT },
            };

            readonly Config cfg;
            readonly AccountProfiles accounts;
            readonly Updater updater;
            /// <summary>
            /// The most recently started client. SpelenAsync replaces it, and every client is also
            /// kept in games and clients, so this field is not the only reference to a running
            /// game.
            /// </summary>
            Game game;
            readonly Spelerinstellingen inst;
            /// <summary>
            /// The crash currently offered to the page and the reporter that found it. Other
            /// crashes wait in pendingCrashes until NextCrash moves them up, so the page sees one
            /// crash at a time.
            /// </summary>
            Meldingen crashReporter;
            Crash crash;
            NotifyIcon tray;
            ToolStripItem trayStop;

            /// <summary>
            /// Read from the command line: "--systeemvak" starts hidden in the tray, and "--speel"
            /// resumes playing after a self-update restart. HerstartNaarAsync passes these same
            /// flags to the new process.
            /// </summary>
            readonly bool systeemvakStart, speelNaHerstart;
            /// <summary>
            /// max mirrors the maximized state that was last pushed to the page. uitgesteldMax
            /// holds a saved maximized state during a hidden tray start until ToonVenster first
            /// shows the window.
            /// </summary>
            bool max, uitgesteldMax;
            // Windows-startsleutel met de padwaarde van de launcher
            const string RunSleutel = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Uitschakeling via Taakbeheer onder Windows 10/11
            const string TaakbeheerSleutel = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
            /// <summary>
            /// This one name serves as the window title, the tray text, and the value name under
            /// both the Run key and the Task Manager key. If it changes, values written under the
            /// old name are no longer read or removed.
            /// </summary>
            const string RunNaam = "Obvetro 4";

            /// <summary>
            /// Set while the folder chooser is open. It blocks a second chooser, and NietsBezig
            /// counts it as busy so no restart happens meanwhile.
            /// </summary>
            bool kiezen;
            Point vorigePunt;
            /// <summary>
            /// Set while NieuweWebAsync runs, so that a second process failure during a rebuild
            /// does not start a parallel one.
            /// </summary>
            bool webHerstel;
            string sm6Oordeel;     // "sm6"/"geen_sm6"/"windows_oud" zodra bekend; null = nog niet gevraagd
            bool dx11Proef;        // deze sessie Automatic geprobeerd en mislukt: niet opnieuw
            bool naStartGestart;   // NaStart precies een keer
            bool aangeraakt;       // de speler heeft op de pagina geklikt, getypt of gesleept
            string klaarLauncher;  // versie die op de schijf klaarstaat
            /// <summary>
            /// Keeps the startup check and the hourly timer check from overlapping. Both enter
            /// ZelfupdateAsync.
            /// </summary>
            bool zelfupdateBezig;
            double serverOffsetMs = 0;  // klokverschil speler-server, vanuit het realm-antwoord
            /// <summary>
            /// Holds at most ten validated events and is replaced as a whole on each fetch.
            /// HaalEventsAsync clears it on any channel other than alpha.
            /// </summary>
            List<object> events = new List<object>();
            /// <summary>
            /// spelen guards SpelenAsync against re-entry. launchReserved is raised once a version
            /// has been picked and cleared in SpelenAsync's finally, so updater.SpelLoopt reports a
            /// game before the client itself counts as active.
            /// </summary>
            bool spelen;
            bool launchReserved;
            /// <summary>
            /// A second launch click before this moment skips the video-memory warning. MinValue
            /// means no warning is pending.
            /// </summary>
            DateTime vramDoorTot = DateTime.MinValue;

            /// <summary>
            /// The selected account, read fresh on each use, so a "selectAccount" message changes
            /// it for every later call.
            /// </summary>
            Auth auth { get { return accounts.Selected; } }
            /// <summary>
            /// Reporter of the selected account, which ReportFor creates on first use.
            /// </summary>
            Meldingen meldingen { get { return ReportFor(auth); } }

            WebView2 web = new WebView2();
            readonly JavaScriptSerializer json = new JavaScriptSerializer();
            readonly ClientSessions clients = new ClientSessions();
            readonly List<Game> games = new List<Game>();
            /// <summary>
            /// Placeholder shown until the first realm answer arrives. HaalRealmAsync replaces it
            /// only with a non-null response, so a failed fetch keeps the last known status.
            /// </summary>
            Dictionary<string, object> realm = new Dictionary<string, object> { { "status", "checking" }, { "heroes", 0 }, { "version", "" } };
            List<object> nieuws = new List<object>();
            List<object> patch = new List<object>();
            /// <summary>
            /// Refreshes realm and events once a minute. NaStartAsync starts it only after the
            /// first fetch, not the constructor.
            /// </summary>
            readonly System.Windows.Forms.Timer realmTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
            /// <summary>
            /// One reporter per account, created lazily by ReportFor. meldTimer runs a send round
            /// for each of them every 20 seconds.
            /// </summary>
            readonly Dictionary<Auth, Meldingen> reporters = new Dictionary<Auth, Meldingen>();
            readonly Queue<Tuple<Crash, Meldingen>> pendingCrashes = new Queue<Tuple<Crash, Meldingen>>();
            readonly System.Windows.Forms.Timer meldTimer = new System.Windows.Forms.Timer { Interval = 20_000 };

            // Achtergronddownload: periodiek bijwerken
            readonly System.Windows.Forms.Timer achtergrondTimer = new System.Windows.Forms.Timer { Interval = 15 * 60_000 };

            // Zelfupdate: elk uur controleren
            readonly System.Windows.Forms.Timer zelfupdateTimer = new System.Windows.Forms.Timer { Interval = 60 * 60_000 };

            /// <summary>
            /// Web view zoom that makes the 1200x800 logical page fill the window. PasGrootte and
            /// PasZoom recompute it, and it is reapplied after every navigation.
            /// </summary>
            double zoom = 1.0;
            /// <summary>
            /// DPI stored with the saved window bounds. The Load handler uses it to rescale the
            /// saved pixels when the window opens on a screen with another DPI.
            /// </summary>
            int bewaardDpi = 96;
            /// <summary>
            /// Time of the previous "drag" message, used with vorigePunt to tell a double click on
            /// the page's title bar from two separate drags.
            /// </summary>
            DateTime vorigeSleep = DateTime.MinValue;
            /// <summary>
            /// Stays true until NaStartAsync has restored the accounts. While it is set, sign-in,
            /// sign-out, account selection and play messages from the page are ignored.
            /// </summary>
            bool initializing = true;
            readonly DateTime gestart = DateTime.UtcNow;
            /// <summary>
            /// Updated by "rust" messages from the page. While it is false, HerstartNaarAsync holds
            /// back a self-update restart for every moment except "spelen".
            /// </summary>
            bool paginaRustig = true;  // de pagina meldt geen open venster, menu of tekstveld
        

        /// <summary>
        /// Wires up settings, accounts, updater, timers and event handlers without creating the web
        /// view. That happens in StartAsync from the Load handler, and page-driven work begins only
        /// when the page sends "ready". Arguments are matched exactly, anywhere in the list, and a
        /// null args counts as empty.
        /// </summary>
        public LauncherForm(Config c, string[] args)
        {
                cfg = c;
                systeemvakStart = Array.IndexOf(args ?? new string[0], "--systeemvak") >= 0;
                speelNaHerstart = Array.IndexOf(args ?? new string[0], "--speel") >= 0;
                inst = Spelerinstellingen.Laad();
                accounts = new AccountProfiles(cfg);
                updater = new Updater(cfg);
                // The limit is copied from the settings here. saveSettings later swaps it with
                // Interlocked.Exchange, because the updater runs through Task.Run.
                updater.Limiet = inst.LimietBytes;
                // A first client for the selected account in slot 0, so that game is never null.
                // TrackGame registers it at the end of the constructor.
                game = new Game(cfg, auth, 0, null);
                // The updater asks this before touching game files. launchReserved covers the gap
                // between choosing a version in SpelenAsync and the client becoming active.
                updater.SpelLoopt = () => clients.Active || launchReserved;
                // Only on alpha, and only when neither the saved folder is valid nor the
                // configured install directory already holds an installation, does the updater ask
                // for a folder.
                updater.VraagMap = () => cfg.Kanaal == "alpha" && !Spelmap.Geldig(Spelmap.Lees())
                                         && !Spelmap.HeeftInstallatie(cfg.InstallDir);
            achtergrondTimer.Tick += async (o, e) => await AchtergrondAsync();
                LeesMetWindows();

                // Met Windows gestart: stil naar het systeemvak, zonder venster
                if (systeemvakStart)
                {
                    // Opacity 0 and no taskbar entry keep the window invisible while its handle
                    // and web view are still created. StartAsync hides it once the web view is up,
                    // and ToonVenster undoes both settings.
                    Opacity = 0;
                    ShowInTaskbar = false;
                }

                // Startmerk naast een geïnstalleerde launcher
                Load += delegate
                {
                    // Only for an installed launcher, where Root is non-null. The marker file next
                    // to the exe records the start time in UTC round-trip format, and a write
                    // failure is only logged.
                    if (Zelfupdate.Root() == null) return;
                    try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".gestart"), DateTime.UtcNow.ToString("o")); }
                    catch (Exception e) { Log.Schrijf("startmerk: " + e.GetType().Name); }
                };

                // Background updating runs only when it is enabled in the settings. saveSettings
                // turns the timer on and off later.
                if (inst.Achtergrond) achtergrondTimer.Start();
                zelfupdateTimer.Tick += async (o, e) => await ZelfupdateAsync(true);
                // The hourly self-update check runs only for an installed launcher.
                if (Zelfupdate.Root() != null) zelfupdateTimer.Start();

                // Creates the selected account's reporter before the first meldTimer tick.
                // reporters.Values is copied with ToArray before each round.
                ReportFor(auth);
                meldTimer.Tick += delegate { foreach (var rep in reporters.Values.ToArray()) rep.RondeAsync(); };
                meldTimer.Start();

                Text = RunNaam;
                // The window has no border of its own because the page draws its title bar and
                // edges. CreateParams and WndProc add back an invisible sizing frame so that
                // Windows can snap, minimize and maximize the window.
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.CenterScreen;
                BackColor = Color.FromArgb(7, 6, 10);
                // Scaling is left to the web view zoom, so WinForms does not rescale the form
                // itself.
                AutoScaleMode = AutoScaleMode.None;
                // Takes the icon from the executable. On failure the form keeps its default icon,
                // and MaakTray falls back to the application icon if Icon is null.
                try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                MaakTray();

                // Bewaard formaat, anders passend in het werkgebied onder de muis
                bool bewaard = LeesVenster();
                // Without usable saved bounds, the window is sized for the working area of the
                // monitor under the mouse, using the DPI known before the handle exists. The Load
                // handler corrects this if the real DPI differs.
                if (!bewaard) PasGrootte(Screen.FromPoint(Cursor.Position).WorkingArea, DeviceDpi);

                // Cancels the default DPI handling. A normal window takes the suggested rectangle,
                // a maximized one keeps its state, and in both cases PasZoom recomputes the page
                // zoom for the new DPI.
                DpiChanged += (o, e) => {
                    e.Cancel = true;
                    if (WindowState == FormWindowState.Normal) Bounds = e.SuggestedRectangle;
                    PasZoom();
                };
                SizeChanged += (o, e) => PasZoom();

                // The same dark background as the form, so nothing lighter shows before the page
                // paints.
                web.DefaultBackgroundColor = BackColor;
                web.Dock = DockStyle.Fill;
                Controls.Add(web);

                // In Load de werkelijke DPI van het venster nog eens ijken
                Load += delegate
                {
                    // DeviceDpi before the handle exists may differ from the monitor the window
                    // actually opened on. In that case the default size is computed again and the
                    // window is re-centred.
                    int dpi = Dpi();
                    if (!bewaard && dpi != DeviceDpi) { PasGrootte(Screen.FromHandle(Handle).WorkingArea, dpi); CenterToScreen(); }
                    // bewaard in pixels: op een ander scherm ijken zodat het even groot oogt
                    if (bewaard && dpi != bewaardDpi && WindowState == FormWindowState.Normal)
                    {
                        var werk = Screen.FromHandle(Handle).WorkingArea;
                        // Example: bounds saved as 1200x800 at 96 DPI and opened at 144 DPI become
                        // 1800x1200, each side capped at the working area. The position is then
                        // clamped so the whole window stays inside that area.
                        Size = new Size(Math.Min(Width * dpi / bewaardDpi, werk.Width), Math.Min(Height * dpi / bewaardDpi, werk.Height));
                        Location = new Point(Math.Max(werk.Left, Math.Min(Left, werk.Right - Width)),
                                             Math.Max(werk.Top, Math.Min(Top, werk.Bottom - Height)));
                    }
                    PasZoom();
                };

                // This handler is subscribed after the sizing handlers, so the window size and
                // zoom are settled before the web view is created.
                Load += async (o, e) => await StartAsync();

                // Sluiten terwijl het spel loopt: naar het systeemvak of minimaliseren
                FormClosing += (o, e) =>
                {
                    // While a game is running or launching, a close by the user only hides the
                    // window to the tray or minimizes it, depending on the NaStart setting. Other
                    // close reasons, such as Application.Exit from Herstart, pass through.
                    if (e.CloseReason == CloseReason.UserClosing && (clients.Active || spelen))
                    {
                        e.Cancel = true;
                        if (inst.NaStart == "tray") VerbergInTray();
                        else WindowState = FormWindowState.Minimized;
                        return;
                    }
                    // Closing during a folder move is refused, and the window is brought back with
                    // an explanation.
                    if (e.CloseReason == CloseReason.UserClosing && updater.Fase == "moving")
                    {
                        e.Cancel = true;
                        ToonVenster();
                        Toast("Please wait until the game has been moved.", true);
                        return;
                    }
                    // The bounds are saved only when the close actually goes ahead.
                    BewaarVenster();
                };
                // The tray icon is hidden and disposed when the form closes.
                FormClosed += (o, e) => { if (tray != null) { tray.Visible = false; tray.Dispose(); } };
                // Updater changes reach the UI thread through NaarVenster before the state is
                // pushed.
                updater.Veranderd += () => NaarVenster(PushState);
                TrackGame(game);

                // Only the handler is attached here. NaStartAsync starts the timer after the first
                // realm fetch.
                realmTimer.Tick += async (o, e) => await HaalRealmAsync();
        }

        /// <summary>
        /// Returns the cached reporter for an account, or creates one. On creation it subscribes
        /// once to that reporter's send count, which is shown as a toast: n = 1 gives the singular
        /// thank-you, and n = 3 gives "3 reports were sent to the team".
        /// </summary>
        Meldingen ReportFor(Auth owner)
        {
            Meldingen value;
            if (reporters.TryGetValue(owner, out value)) return value;
            value = new Meldingen(cfg, owner, owner.Profile);
            value.Verzonden += n => NaarVenster(() => { Toast(n == 1 ? "Your report was sent to the team. Thank you!" : n + " reports were sent to the team. Thank you!"); PushState(); });
            reporters.Add(owner, value);
            return value;
        }
        void TrackGame(Game client)
        {
            games.Add(client);
            clients.Add(client);
            // Lets a client find another running client of the same account profile whose
            // character name matches, ignoring case and excluding itself.
            client.FindOpenCharacter = name => clients.ForAccount(client.AccountProfile).OfType<Game>().FirstOrDefault(g => g != client && g.Loopt && String.Equals(g.Held, name, StringComparison.OrdinalIgnoreCase));
            client.Veranderd += () => NaarVenster(PushState);
            // When a client stops, the launcher window comes back only if no other client is still
            // active. NaSpel then examines how the game ended.
            client.Gestopt += () => NaarVenster(() =>
            {
                if (!clients.Active) ToonVenster();
                NaSpel(client);
            });
            // Het spel heeft zijn eerste beeld getoond
            client.Begroet += () => NaarVenster(() => { inst.VideoOverdrachtKlaar(); OnthoudDx11(client); });
        }

        /// <summary>
        /// Only one crash is offered at a time. Later ones are queued in order with their own
        /// reporter. For example, with two crashes in a row the second one appears only after the
        /// first is sent or cancelled.
        /// </summary>
        void OfferCrash(Crash value, Meldingen owner)
        {
            if (crash != null) { pendingCrashes.Enqueue(Tuple.Create(value, owner)); return; }
            crash = value; crashReporter = owner;
        }
        void NextCrash()
        {
            // Clears the current crash before taking the next one, so an empty queue leaves no
            // crash offered.
            crash = null; crashReporter = null;
            if (pendingCrashes.Count == 0) return;
            var next = pendingCrashes.Dequeue(); crash = next.Item1; crashReporter = next.Item2;
        }

        const int GWL_STYLE = -16;
        const int WS_THICKFRAME = 0x40000, WS_MINIMIZEBOX = 0x20000, WS_MAXIMIZEBOX = 0x10000;
        const int WM_NCCALCSIZE = 0x83;
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWA_BORDER_COLOR = 34, DWMWCP_ROUND = 2;
        const int RandKleur = 0x243048;

        // Formaatrand en minimaliseer/maximaliseer-stijl, zodat Windows het venster
        // kan knippen, minimaliseren en maximaliseren
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // A thick frame plus minimize and maximize boxes give the borderless window the
                // Windows snapping, minimize and maximize behaviour. WndProc makes the frame take
                // no space.
                cp.Style |= WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX;
                return cp;
            }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Sets the sizing style again after creation. SWP_FRAMECHANGED makes Windows
            // recalculate the frame, which sends the WM_NCCALCSIZE handled in WndProc.
            Native.SetWindowLong(Handle, GWL_STYLE, Native.GetWindowLong(Handle, GWL_STYLE) | WS_THICKFRAME);
            Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_FRAMECHANGED);
            // Ronde hoeken en randkleur zijn best-effort: ontbreekt de API, dan zonder
            try
            {
                // The values are passed by reference as 4-byte integers. Only a missing DLL or
                // entry point is caught, and the returned result is not checked.
                int round = DWMWCP_ROUND, rand = RandKleur;
                Native.DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
                Native.DwmSetWindowAttribute(Handle, DWMWA_BORDER_COLOR, ref rand, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
        protected override void WndProc(ref Message m)
        {
            // A second launch signals the running instance with this registered message. The
            // nonzero check keeps message 0 from matching if registration produced no id.
            if (m.Msg == Native.WM_TOON && Native.WM_TOON != 0)   // tweede start: naar voren
            {
                ToonVenster();
                return;
            }
            // geen niet-clientgebied: de pagina vult het hele venster
            if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero) { m.Result = IntPtr.Zero; return; }
            // lParam points to a STYLESTRUCT, whose new-style value sits at offset 4 after the old
            // one. OR-ing WS_THICKFRAME in there keeps any style change from dropping the sizing
            // frame.
            if (m.Msg == Native.WM_STYLECHANGING && (long)m.WParam == GWL_STYLE)
            {
                // de formaatrand behouden bij elke stijlwijziging
                Marshal.WriteInt32(m.LParam, 4, Marshal.ReadInt32(m.LParam, 4) | WS_THICKFRAME);
            }
            base.WndProc(ref m);
            // WM_GETMINMAXINFO: maximaliseren binnen het werkgebied, met een min-formaat
            if (m.Msg == Native.WM_GETMINMAXINFO) PasMinMax(m.HWnd, m.LParam);
        }
        /// <summary>
        /// MaxPosition is relative to the monitor's origin and MaxSize is the working area, so a
        /// maximized window leaves the taskbar visible. The minimum size is 720x480 logical pixels
        /// scaled by DPI and capped at the working area. At 144 DPI that gives 1080x720, and with
        /// only 680 pixels of working height the minimum height becomes 680.
        /// </summary>
        void PasMinMax(IntPtr h, IntPtr l)
        {
            var mmi = (Native.MINMAXINFO)Marshal.PtrToStructure(l, typeof(Native.MINMAXINFO));
            var scherm = Screen.FromHandle(h);
            var werk = scherm.WorkingArea; var bezit = scherm.Bounds;
            mmi.MaxPosition = new Point(werk.Left - bezit.Left, werk.Top - bezit.Top);
            mmi.MaxSize = new Point(werk.Width, werk.Height);
            int d = 0;
            // When GetDpiForWindow is missing or returns 0, the form's DeviceDpi is used.
            try { d = Native.GetDpiForWindow(h); } catch (EntryPointNotFoundException) { }
            float f = (d > 0 ? d : DeviceDpi) / 96f;
            mmi.MinTrackSize = new Point(Math.Min((int)(720d * f), werk.Width), Math.Min((int)(480d * f), werk.Height));
            Marshal.StructureToPtr(mmi, l, false);
        }
        /// <summary>
        /// Returns the per-window DPI when the API is available and the handle exists, and
        /// otherwise DeviceDpi.
        /// </summary>
        int Dpi()
        {
            if (!IsHandleCreated) return DeviceDpi;
            try { int d = Native.GetDpiForWindow(Handle); if (d > 0) return d; } catch (EntryPointNotFoundException) { }
            return DeviceDpi;
        }
        // 1200x800 logische pixels, hooguit 94% van het werkgebied
        void PasGrootte(Rectangle werk, int dpi)
        {
            // A configured development working area replaces the size, while the location is kept.
            if (!cfg.DevWerkgebied.IsEmpty) werk = new Rectangle(werk.Location, cfg.DevWerkgebied);
            float f = dpi / 96f;
            // Zoom is capped at 1 so the page is never scaled up here. Example: a 1920x1040
            // working area at 144 DPI gives f = 1.5, and 1040·0.94/1200 ≈ 0.8147 is the smaller
            // ratio. The window becomes ceil(1466.4) x ceil(977.6) = 1467x978.
            zoom = Math.Min(1.0, Math.Min(werk.Width * 0.94 / (1200 * f), werk.Height * 0.94 / (800 * f)));
            Size = new Size((int)Math.Ceiling(1200 * f * zoom), (int)Math.Ceiling(800 * f * zoom));
            // Before the web view exists, StartAsync applies the stored zoom once it is created.
            if (web.CoreWebView2 != null) web.ZoomFactor = zoom;
            Log.Schrijf(String.Format(CultureInfo.InvariantCulture, "venster {0}x{1} dpi {2} zoom {3:0.00} werkgebied {4}x{5}",
                Width, Height, dpi, zoom, werk.Width, werk.Height));
        }
        void PasZoom()
        {
            // Skipped while minimized or when the client area is under 100 pixels, so no tiny zoom
            // is computed from a collapsed window.
            if (!IsHandleCreated || WindowState == FormWindowState.Minimized ||
                ClientSize.Width < 100 || ClientSize.Height < 100) return;
            float f = Dpi() / 96f;
            // Uses the tighter of the two ratios. The 1467x978 window at 144 DPI from the example
            // gives min(0.815, 0.815) = 0.815.
            zoom = Math.Min(ClientSize.Width / (1200.0 * f), ClientSize.Height / (800.0 * f));
            // Changes smaller than 0.0005 are ignored, so rounding noise on every size event does
            // not reset the zoom.
            if (web.CoreWebView2 != null && Math.Abs(web.ZoomFactor - zoom) > 0.0005) web.ZoomFactor = zoom;
            bool nu = WindowState == FormWindowState.Maximized;
            // max is assigned only here, so maximizing through the page, a caption double-click,
            // snapping or the keyboard all reach the page through this check.
            if (nu != max) { max = nu; PushState(); }   // maximaliseren via knop/dubbelklik/knip
        }

        // Startgrootte en -positie: de laatst gebruikte, binnen het werkgebied gehouden
        bool LeesVenster()
        {
            try
            {
                var c = CultureInfo.InvariantCulture;
                // The file holds six invariant integers, "x y width height dpi maximized", for
                // example "100 50 1200 800 96 0". Any other count returns false and the default
                // size is used.
                var d = File.ReadAllText(Config.Data("venster.txt")).Trim().Split(' ');
                if (d.Length != 6) return false;
                var r = new Rectangle(int.Parse(d[0], c), int.Parse(d[1], c), int.Parse(d[2], c), int.Parse(d[3], c));
                int dpi = int.Parse(d[4], c);
                // Rejects implausible data: windows smaller than 300x200, or DPI values outside 48
                // to 960.
                if (r.Width < 300 || r.Height < 200 || dpi < 48 || dpi > 960) return false;
                // ergens een flink stuk van de titelbalk zichtbaar?
                var titel = new Rectangle(r.X, r.Y, r.Width, 64);
                // The window is restored only if at least 200x32 pixels of its top 64-pixel strip
                // fall inside some screen's working area, so the title bar can still be grabbed. A
                // window saved on a monitor that is no longer connected fails this test and gets
                // the default placement.
                if (!Screen.AllScreens.Any(sc =>
                {
                    var z = Rectangle.Intersect(sc.WorkingArea, titel);
                    return z.Width >= 200 && z.Height >= 32;
                })) return false;
                // in beeld houden
                var werk = Screen.FromRectangle(r).WorkingArea;
                // Shrink first, then clamp. With a working area of 0,0,1920x1040 and a saved
                // window at x 1800 that is 400 wide, X becomes max(0, min(1800, 1520)) = 1520.
                r.Width = Math.Min(r.Width, werk.Width); r.Height = Math.Min(r.Height, werk.Height);
                r.X = Math.Max(werk.Left, Math.Min(r.X, werk.Right - r.Width));
                r.Y = Math.Max(werk.Top, Math.Min(r.Y, werk.Bottom - r.Height));
                StartPosition = FormStartPosition.Manual; Bounds = r; bewaardDpi = dpi;
                if (d[5] == "1")
                {
                    // Maximizing now would make the hidden window appear, so ToonVenster applies
                    // it on first show.
                    if (systeemvakStart) uitgesteldMax = true;   // eerst het stille systeemvak
                    else WindowState = FormWindowState.Maximized;
                }
                Log.Schrijf("venster bewaard " + String.Join(" ", d));
                return true;
            }
            catch (FileNotFoundException) { return false; }
            catch (Exception e) { Log.Schrijf("venster: " + e.GetType().Name); return false; }
        }
        void BewaarVenster()
        {
            try
            {
                // When maximized or minimized, RestoreBounds supplies the normal size, and the
                // maximized state is stored separately from max.
                var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                var c = CultureInfo.InvariantCulture;
                // Written with the invariant culture that LeesVenster parses with, in the same
                // order of six numbers.
                File.WriteAllText(Config.Data("venster.txt"), String.Join(" ", new[] { r.X, r.Y, r.Width, r.Height, Dpi(), max ? 1 : 0 }.Select(n => n.ToString(c))));
            }
            catch (Exception e) { Log.Schrijf("venster bewaren: " + e.GetType().Name); }
        }

        // ---------- vensteracties ----------
        void WisselMax() { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }

        void MaakTray()
        {
            var menu = new ContextMenuStrip();
            // The bold first item brings the window back, just like a left click on the icon.
            var open = menu.Items.Add("Open Obvetro 4", null, (o, e) => ToonVenster());
            open.Font = new Font(open.Font, FontStyle.Bold);
            menu.Items.Add(new ToolStripSeparator());
            // Terwijl het spel draait kan de launcher niet via het systeemvak worden afgesloten
            trayStop = menu.Items.Add("Exit", null, (o, e) => Close());
            // Exit is re-evaluated each time the menu opens and is disabled while a client is
            // active, because FormClosing would only hide the window then.
            menu.Opening += (o, e) =>
            {
                bool vast = clients.Active;
                trayStop.Enabled = !vast;
                trayStop.Text = vast ? "Exit (close the game first)" : "Exit";
            };
            // Icon can be null when extracting it from the executable failed, so the system
            // application icon is used instead.
            tray = new NotifyIcon { Icon = Icon ?? SystemIcons.Application, Text = RunNaam, ContextMenuStrip = menu, Visible = true };
            tray.MouseClick += (o, e) => { if (e.Button == MouseButtons.Left) ToonVenster(); };   // klik naar voren
        }
        // Naar voren halen en de stille systeemvakstart terugdraaien
        void ToonVenster()
        {
            // Undoes each way the window can be out of sight, in order: the zero opacity of a
            // hidden start, Hide, a deferred maximize, and minimizing. A minimized window returns
            // maximized when max is set.
            if (Opacity < 1) { Opacity = 1; ShowInTaskbar = true; }
            if (!Visible) Show();
            if (uitgesteldMax) { uitgesteldMax = false; WindowState = FormWindowState.Maximized; }
            if (WindowState == FormWindowState.Minimized) WindowState = max ? FormWindowState.Maximized : FormWindowState.Normal;
            Activate();
        }
        // Uit het zicht, launcher blijft draaien. Eén keer uitleggen via de balloon.
        void VerbergInTray()
        {
            // The window hides but the process and tray icon stay. The sentinel file makes the
            // explanatory balloon appear once; if the file cannot be written, the balloon still
            // shows and will show again next time.
            Hide();
            var sentinel = Config.Data("tray-uitleg.txt");
            if (File.Exists(sentinel)) return;
            try { File.WriteAllText(sentinel, DateTime.Now.ToString("s")); } catch (Exception) { }
            tray.ShowBalloonTip(6000, RunNaam, "The launcher keeps running here while you play. Click the icon to open it.", ToolTipIcon.None);
        }

        // Met Windows starten: één waarde onder HKCU met het pad van de launcher en een
        // stille start. Een verouderd pad wordt bij het lezen rechtgezet.
        // Een uitschakeling via Taakbeheer telt als uit.
        static string RunWaarde(string root)
        {
            // The quoted path of the installed exe plus "--systeemvak", which the constructor
            // reads to start silently in the tray.
            return "\"" + Path.Combine(root, "Obvetro 4.exe") + "\" --systeemvak";
        }
        static bool UitInTaakbeheer()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(TaakbeheerSleutel))
            {
                var b = k == null ? null : k.GetValue(RunNaam) as byte[];
                // The entry counts as off only when the first byte has its lowest bit set. A
                // missing key, value or empty array counts as on.
                return b != null && b.Length > 0 && (b[0] & 1) == 1;
            }
        }

        /// <summary>
        /// The key is opened writable only for an installed launcher, so a Run value pointing to
        /// another path, for example after the launcher moved, is rewritten. MetWindows is true
        /// only when the value exists and Task Manager has not turned it off.
        /// </summary>
        void LeesMetWindows()
        {
            try
            {
                string root = Zelfupdate.Root();
                using (var k = Registry.CurrentUser.OpenSubKey(RunSleutel, root != null))
                {
                    string waarde = k == null ? null : k.GetValue(RunNaam) as string;
                    inst.MetWindows = waarde != null && !UitInTaakbeheer();
                    if (waarde != null && root != null && waarde != RunWaarde(root))
                    {
                        k.SetValue(RunNaam, RunWaarde(root));
                        Log.Schrijf("start met Windows: pad bijgewerkt");
                    }
                }
            }
            catch (Exception e) { Log.Schrijf("start met Windows lezen: " + e.GetType().Name); }
        }
        /// <summary>
        /// Writes or deletes the Run value. Any Task Manager entry is then removed so that an old
        /// disablement there does not override a fresh "on". Without an installed launcher nothing
        /// happens.
        /// </summary>
        void ZetMetWindows()
        {
            string root = Zelfupdate.Root();
            if (root == null) return;   // alpha: geen echte installatie
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunSleutel))
                {
                    if (inst.MetWindows) { k.SetValue(RunNaam, RunWaarde(root)); Log.Schrijf("start met Windows: aan"); }
                    else { k.DeleteValue(RunNaam, false); Log.Schrijf("start met Windows: uit"); }
                }
                // Een oude Taakbeheer-uitschakeling opruimen
                using (var k = Registry.CurrentUser.OpenSubKey(TaakbeheerSleutel, true))
                {
                    if (k != null && k.GetValue(RunNaam) != null) k.DeleteValue(RunNaam, false);
                }
            }
            catch (Exception e) { Log.Schrijf("start met Windows: " + e.GetType().Name); }
        }

        // Na een geslaagde spelstart op instelling (open = blijft open, tray = in het
        // systeemvak, anders minimaliseren)
        void NaSpelstart()
        {
            // Any value other than "tray" or "open" minimizes the window after a successful
            // launch.
            if (inst.NaStart == "tray") VerbergInTray();
            else if (inst.NaStart != "open") WindowState = FormWindowState.Minimized;
        }

        // ---------- achtergrondbijwerken ----------
        async Task AchtergrondAsync()
        {
            // Background updates run only when enabled, signed in, not disabled in the config,
            // with the updater idle and in its "ready" phase. During play they also need the
            // TijdensSpel setting, and they run silently.
            if (!inst.Achtergrond || !auth.Aangemeld || cfg.DevSkipUpdate || updater.Bezig || updater.Fase != "ready") return;
            if (clients.Active && !inst.TijdensSpel) return;
            await BijwerkenAsync(false, true);
        }

        // ---------- taken ----------
        void KiesMap()
        {
            // One chooser at a time. It is refused with a toast while a game runs or launches, off
            // the alpha channel, or during an update.
            if (kiezen) return;
            if (clients.Active || spelen) { Toast("Close the game first, then change the install folder.", true); return; }
            if (cfg.Kanaal != "alpha") { Toast("Switch to the Alpha server to change the install folder.", true); return; }
            if (updater.Bezig) { Toast("Wait until the update is finished, then change the install folder.", true); return; }
            kiezen = true;
            try
            {
                string gekozen;
                // A configured development file supplies the chosen path instead of the dialog,
                // and an unreadable file counts as cancelled.
                if (!String.IsNullOrEmpty(cfg.DevKiesMap))
                {
                    try { gekozen = File.ReadAllText(cfg.DevKiesMap).Trim(); }
                    catch (Exception) { gekozen = ""; }
                }
                else gekozen = Mapkeuze.Kies(Handle, "Choose where to install Obvetro 4 (a folder \"Obvetro 4\" is created inside it)",
                        Directory.Exists(Path.GetDirectoryName(cfg.InstallDir)) ? Path.GetDirectoryName(cfg.InstallDir) : null);
                // An empty result means the dialog was cancelled, and nothing changes.
                if (String.IsNullOrEmpty(gekozen)) return;   // geannuleerd
                // Spelmap.Controleer returns a refusal message, or null with the target path in
                // the out parameter.
                string fout = Spelmap.Controleer(gekozen, cfg.InstallDir, out var doel);
                Log.Schrijf("map gekozen: " + gekozen + " -> " + (fout == null ? doel : "geweigerd: " + fout));
                if (fout != null) { Toast(fout, true); return; }
                // Not awaited, so the move continues in the background after kiezen is reset in
                // finally.
                VerplaatsAsync(doel);
            }
            catch (Exception e) { Log.Schrijf("map kiezen: " + e.GetType().Name + " " + e.Message); Toast("This folder can't be used. Choose another folder.", true); }
            finally { kiezen = false; }
        }
        // Het verplaatsen gaat op de achtergrond
        async Task VerplaatsAsync(string doel)
        {
            // Before the move it records whether this is the first-install choice (phase
            // "confirm") and whether the old folder held no installation. After a successful move,
            // an empty old folder leads to a check of the new one when signed in, a real move
            // shows the new location, and a first-install choice shows nothing.
            bool eerste = updater.Fase == "confirm";
            bool niets = !eerste && !Spelmap.HeeftInstallatie(cfg.InstallDir);
            // The move runs through Task.Run off the UI thread and returns an error text, or null
            // on success.
            string fout = await Task.Run(() => updater.VerplaatsAsync(doel));
            if (fout != null) Toast(fout, true);
            else if (niets)
            {
                // Niets gevonden: gewoon de nieuwe map nakijken
                Log.Schrijf("spelmap: niets te verplaatsen, de nieuwe map nakijken");
                if (auth.Aangemeld) BijwerkenAsync();
            }
            else if (!eerste) Toast("The game is now in " + doel + ".");
            PushState();
        }

        // ---------- WebView2 ----------
        async Task WebView2HerstelAsync(Exception fout)
        {
            // Statustekst in plaats van de webview
            var status = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                BackColor = BackColor, ForeColor = Color.FromArgb(232, 220, 196),
                Font = new Font("Segoe UI", 12F), Text = "Starting Obvetro 4…",
            };
            // A label replaces the web view that failed to start, and the window then walks a
            // recovery ladder. The order is: restart into a ready self-update, install the runtime
            // (step 1), restart with a fresh data folder (step 2), and finally ask the user.
            web.Visible = false; Controls.Add(status); status.BringToFront();

            // Eerst een klaarstaande zelfupdate proberen
            try
            {
                var klaar = await new Zelfupdate(cfg).ControleerAsync();
                string merk = Config.Data("zelfupdate-herstart.txt"), gedaan = null;
                try { gedaan = File.ReadAllText(merk).Trim(); } catch (Exception) { }
                // The marker holds the version last restarted to. When it already matches, no
                // restart happens, so a new version that also fails does not cause a restart loop.
                if (klaar != null && gedaan != klaar) { File.WriteAllText(merk, klaar); Log.Schrijf("zelfupdate: zonder webview meteen herstarten naar " + klaar); Herstart(); return; }
            }
            catch (Exception e) { Log.Schrijf("zelfupdate: " + e.GetType().Name + " " + e.Message); }

            int stap = WebView2Herstel.GedaneStap();
            string versie;
            bool runtime = WebView2Herstel.RuntimeAanwezig(out versie);
            Log.Schrijf("webview2: runtime " + (runtime ? versie : "ontbreekt") + ", herstelstap al gedaan: " + stap);
            // Step 1 runs only when the runtime is missing and no step has been done. It restarts
            // only if the install succeeded and the step was recorded.
            if (!runtime && stap < 1)
            {
                status.Text = "Installing Microsoft Edge WebView2 (needed once)…";
                bool merk = WebView2Herstel.ZetStap(1);
                if (await WebView2Herstel.InstalleerAsync() && merk) { Herstart(); return; }
            }
            else if (runtime && stap < 2 && WebView2Herstel.ZetStap(2) && WebView2Herstel.VerseGegevensmap())
            {
                Log.Schrijf("webview2: herstarten met een verse gegevensmap");
                Herstart(); return;
            }
            Log.Schrijf("webview2: zelf herstellen lukte niet");
            status.Text = "";
            // The error code is shown as 8 hex digits from the exception's HResult. Whatever the
            // answer, the launcher closes afterwards.
            if (MessageBox.Show(this,
                "Obvetro 4 needs the Microsoft Edge WebView2 Runtime, but it could not be started on this PC (error 0x" + fout.HResult.ToString("X8") + ").\n\n" +
                "Open the Microsoft download page now? Download the \"Evergreen Standalone Installer\" (x64), run it, then start Obvetro 4 again.",
                RunNaam, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                try { Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true }); } catch { }
            }
            Close();
        }

        /// <summary>
        /// With herstel set (the call from NieuweWebAsync), a failure is rethrown so the caller can
        /// retry, and the tray-start Hide is skipped. Without it, a failure starts
        /// WebView2HerstelAsync.
        /// </summary>
        async Task StartAsync(bool herstel = false)
        {
            try
            {
                // The user data folder comes from WebView2Herstel, so that step 2 of the recovery
                // can switch to a fresh one.
                var env = await CoreWebView2Environment.CreateAsync(null, WebView2Herstel.Gegevensmap);
                await web.EnsureCoreWebView2Async(env);
                WebView2Herstel.Geslaagd();
                // On a hidden start the window is hidden only after the web view has started
                // successfully.
                if (systeemvakStart && !herstel) { Hide(); Log.Schrijf("met Windows gestart: in het systeemvak"); }
            }
            catch (Exception e)
            {
                Log.Schrijf("webview2: " + e.GetType().Name + " 0x" + e.HResult.ToString("X8") + " " + e.Message);
                if (herstel) throw;   // de aanroeper probeert opnieuw
                // When creation fails during a hidden start, the window is made visible so that
                // the recovery label and dialog can be seen.
                if (systeemvakStart) { Opacity = 1; ShowInTaskbar = true; }
                await WebView2HerstelAsync(e);
                return;
            }

            var core = web.CoreWebView2;
            web.ZoomFactor = zoom;
            var s = core.Settings;
            // DevTools and browser shortcut keys follow the DevTools config. Context menus, zoom
            // controls, the status bar and autofill are turned off, and web messages are turned on
            // for Ontvang.
            s.AreDevToolsEnabled = cfg.DevTools;
            s.AreDefaultContextMenusEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = cfg.DevTools;
            s.IsGeneralAutofillEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsWebMessageEnabled = true;

            string ui = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui");
            // Maps the local "ui" folder to a virtual https host. Deny keeps other origins from
            // loading resources from it.
            core.SetVirtualHostNameToFolderMapping("launcher.obvetro4", ui, CoreWebView2HostResourceAccessKind.Deny);
            // Cancels every navigation outside the virtual host, and new-window requests are
            // swallowed. External pages open through "openLink" in the default browser instead.
            core.NavigationStarting += (o, e) => { if (!e.Uri.StartsWith("https://launcher.obvetro4/", StringComparison.Ordinal)) e.Cancel = true; };
            // Reapplies the zoom after each navigation, including reloads after a render process
            // failure.
            core.NavigationCompleted += (o, e) => { web.ZoomFactor = zoom; };
            core.NewWindowRequested += (o, e) => { e.Handled = true; };
            // A message that throws is logged and dropped, so one bad message does not stop later
            // ones from being handled.
            core.WebMessageReceived += (o, e) => { try { Ontvang(e.WebMessageAsJson); } catch (Exception ex) { Log.Schrijf("bericht: " + ex.GetType().Name + " " + ex.Message); } };
            core.ProcessFailed += (o, e) => WebProcesWeg(e);
            core.Navigate("https://launcher.obvetro4/index.html");
        }

        // Een webview-proces viel weg: bij het browserproces de webview opnieuw
        // opbouwen, bij het renderproces de pagina herladen.
        void WebProcesWeg(CoreWebView2ProcessFailedEventArgs e)
        {
            // If reading the reason or exit code throws, only the kind is logged.
            try { Log.Schrijf("webview: proces weg (" + e.ProcessFailedKind + ", " + e.Reason + ", code " + e.ExitCode + ")"); }
            catch (Exception) { Log.Schrijf("webview: proces weg (" + e.ProcessFailedKind + ")"); }
            // After the browser process exits the control must be rebuilt. After a render process
            // exits or hangs, a reload is enough. Other kinds are only logged.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                NaarVenster(async () => { try { await NieuweWebAsync(); } catch (Exception ex) { Log.Schrijf("webview opnieuw: " + ex.GetType().Name + " " + ex.Message); } });
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                     e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                NaarVenster(() => { try { web.CoreWebView2?.Reload(); } catch (Exception ex) { Log.Schrijf("webview herladen: " + ex.GetType().Name); } });
        }

        // Een nieuwe WebView2 opbouwen, elke 30 seconden opnieuw; na drie pogingen
        // en zonder lopend werk de hersteltrap.
        async Task NieuweWebAsync()
        {
            // Only one rebuild runs at a time. Each attempt adds a new control, then removes and
            // disposes the old one. Example: attempts 1 and 2 fail and each waits 30 seconds; if
            // attempt 3 fails while NietsBezig is true, the recovery ladder takes over. While
            // something is busy, it keeps trying every 30 seconds.
            if (webHerstel || IsDisposed) return; webHerstel = true;
            try
            {
                for (int poging = 1; !IsDisposed; poging++)
                {
                    var oud = web;
                    web = new WebView2 { DefaultBackgroundColor = BackColor, Dock = DockStyle.Fill };
                    // The new control is added before the old one is removed, so the form is never
                    // left without a page control.
                    Controls.Add(web); Controls.Remove(oud);
                    try { oud.Dispose(); } catch (Exception ex) { Log.Schrijf("oude webview: " + ex.GetType().Name); }
                    try { await StartAsync(herstel: true); Log.Schrijf("webview: opnieuw opgebouwd"); return; }
                    catch (Exception ex)
                    {
                        Log.Schrijf("webview opnieuw, poging " + poging + ": " + ex.GetType().Name);
                        if (poging >= 3 && NietsBezig()) { await WebView2HerstelAsync(ex); return; }
                        await Task.Delay(TimeSpan.FromSeconds(30));
                    }
                }
            }
            finally { webHerstel = false; }
        }

        /// <summary>
        /// Messages are JSON objects whose "op" selects the action, and a message without "op" is
        /// ignored. Most actions return at once and leave async work running, which reports back
        /// through PushState.
        /// </summary>
        void Ontvang(string bericht)
        {
            var m = json.Deserialize<Dictionary<string, object>>(bericht);
            object opRaw;
            if (!m.TryGetValue("op", out opRaw)) return;
            // "ready", "maat" en "rust" komen van de pagina zelf, niet van de speler
            if (opRaw as string != "ready" && opRaw as string != "maat" && opRaw as string != "rust") aangeraakt = true;
            switch (opRaw as string)
            {
                case "close": Close(); break;
                case "touched": break;
                // "ready" can arrive again after a reload. The state is pushed every time, but
                // NaStartAsync runs only once.
                case "ready": PushState(); if (!naStartGestart) { naStartGestart = true; NaStartAsync(); } break;
                case "rust":
                    object rg;
                    // Only a JSON boolean true counts as quiet. A missing or non-boolean value
                    // holds back restarts.
                    paginaRustig = m.TryGetValue("rustig", out rg) && rg is bool && (bool)rg;
                    break;
                case "maat":
                    Log.Schrijf(String.Format(CultureInfo.InvariantCulture, "pagina {0}x{1} css-px, dpr {2}, eigen zoom {3}",
                        m.ContainsKey("w") ? m["w"] : "?", m.ContainsKey("h") ? m["h"] : "?",
                        m.ContainsKey("dpr") ? m["dpr"] : "?", m.ContainsKey("zoom") ? m["zoom"] : "?"));
                    break;
                case "drag":
                    // Dubbelklik binnen de Windows-tijd en -afstand wisselt maximaliseren, anders slepen
                    DateTime nu = DateTime.UtcNow;
                    Point ptrNu = Cursor.Position;
                    double dt;
                    // A negative dt, after a clock change, never counts as a double click.
                    // Example: a second drag 300 ms after the first, within the system
                    // double-click time and box, toggles maximize, and vorigeSleep resets so a
                    // third drag starts a new pair.
                    if ((dt = (nu - vorigeSleep).TotalMilliseconds) >= 0 && dt <= SystemInformation.DoubleClickTime &&
                        Math.Abs(ptrNu.X - vorigePunt.X) <= SystemInformation.DoubleClickSize.Width &&
                        Math.Abs(ptrNu.Y - vorigePunt.Y) <= SystemInformation.DoubleClickSize.Height)
                    { vorigeSleep = DateTime.MinValue; WisselMax(); }
                    else
                    {
                        vorigeSleep = nu; vorigePunt = ptrNu;
                        // Releasing the capture and sending WM_NCLBUTTONDOWN with HTCAPTION hands
                        // the mouse to the Windows move loop, so snapping and dragging between
                        // monitors behave as on a normal title bar.
                        Native.ReleaseCapture();
                        Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);
                    }
                    break;
                case "resize":
                    int htd;
                    // Resizing works only in the normal state, and the edge must be one of the
                    // Randen keys. The same hand-over then starts the Windows sizing loop for that
                    // edge.
                    if (WindowState != FormWindowState.Normal || !m.ContainsKey("edge") ||
                        !Randen.TryGetValue(m["edge"] as string ?? "", out htd)) break;
                    Native.ReleaseCapture();
                    Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)htd, IntPtr.Zero);
                    break;
                case "minimize": WindowState = FormWindowState.Minimized; break;
                case "settingsOpened":
                    bool vorig = inst.MetWindows;
                    // Re-reads the registry because the user may have toggled the entry in Task
                    // Manager. The state is pushed only if the result changed.
                    LeesMetWindows();   // een wijziging in Taakbeheer zichtbaar maken
                    if (inst.MetWindows != vorig) PushState();
                    break;
                case "maximize": WisselMax(); break;
                // Sign-in and adding an account both start the sign-in flow, which is not awaited
                // and ignored while initializing.
                case "signIn": if (!initializing) AanmeldenAsync(); break;
                case "addAccount": if (!initializing) AanmeldenAsync(); break;
                case "selectAccount":
                    // Select returns false for an unknown profile. A successful switch makes sure
                    // the new account has a reporter before the state is pushed.
                    if (!initializing && accounts.Select(m.ContainsKey("profile") ? m["profile"] as string : "")) { ReportFor(auth); PushState(); }
                    break;
                case "signOut": if (!initializing) AfmeldenAsync(); break;
                case "play": if (!initializing) SpelenAsync(); break;
                case "newWindow": if (!initializing) SpelenAsync(extra: true); break;
                case "showClient":
                    // Looks up the client by id among every client ever tracked. No match does
                    // nothing.
                    var shownClient = games.FirstOrDefault(g => g.ClientId == (m.ContainsKey("client") ? m["client"] as string : ""));
                    if (shownClient != null) shownClient.ShowWindow();
                    break;
                case "retryUpdate":
                    if (clients.Active || spelen) break;
                    BijwerkenAsync();
                    break;
                case "crashAuto":
                    // Only a JSON true turns automatic crash sending on, for the selected account
                    // only.
                    meldingen.AltijdCrash = m.ContainsKey("on") && m["on"] is bool && (bool)m["on"];
                    PushState();
                    break;
                case "chooseFolder": BeginInvoke(new Action(KiesMap)); break;
                case "installConfirm":
                    // Valid only in the "confirm" phase. The folder is saved before installing,
                    // and if saving fails the phase stays "confirm" so the user can try again.
                    if (updater.Fase != "confirm") break;
                    try { Spelmap.Bewaar(cfg.InstallDir); }
                    catch (Exception e)
                    {
                        Log.Schrijf("spelmap bewaren: " + e.GetType().Name + " " + e.Message);
                        Toast("The install folder could not be saved (" + e.Message.TrimEnd('.') + "). Please try again.", true);
                        break;
                    }
                    Log.Schrijf("installeren in " + cfg.InstallDir);
                    BijwerkenAsync(); break;
                case "pauseUpdate": updater.Pauzeer(); break;
                case "resumeUpdate":
                    if (updater.Fase != "paused") break;
                    // A resumed update runs silently while a game is active.
                    BijwerkenAsync(stil: clients.Active);
                    break;
                case "verifyFiles":
                    if (clients.Active || spelen) { Toast("Close the game first, then verify the game files.", true); break; }
                    BijwerkenAsync(controleerAlles: true);
                    break;
                case "switchRealm":
                    string realmUit = m.ContainsKey("realm") ? m["realm"] as string : "";
                    if (updater.Fase == "moving") { Toast("Please wait until the game has been moved.", true); break; }
                    // Allowed targets are alpha, or test when the account has access to it. Asking
                    // for the current channel is ignored. A switch writes the config and restarts
                    // the launcher.
                    if (realmUit != "alpha" && !(realmUit == "test" && auth.Realms.Contains("test")) || realmUit == cfg.Kanaal) break;
                    if (clients.Active || spelen) break;
                    Log.Schrijf("kanaal " + cfg.Kanaal + " -> " + realmUit);
                    Config.ZetKanaal(realmUit); Herstart();
                    break;
                case "saveSettings":
                    // Values are taken before Neem so changes can be detected. Switching the API
                    // back to auto forgets the learned DX11 card and the session trial, enabling
                    // background updates starts a run at once, and the registry is touched only
                    // when start-with-Windows changed.
                    bool achtVoor = inst.Achtergrond, metVoor = inst.MetWindows;
                    string apiVoor = inst.Api;
                    inst.Neem(m["settings"] as Dictionary<string, object>);
                    if (inst.Api == "auto" && apiVoor != "auto") { inst.ApiAutoKaart = ""; inst.ApiAutoDatum = ""; dx11Proef = false; }
                    inst.Bewaar();
                    Interlocked.Exchange(ref updater.Limiet, inst.LimietBytes);
                    achtergrondTimer.Enabled = inst.Achtergrond;
                    if (inst.Achtergrond && !achtVoor) AchtergrondAsync();
                    if (inst.MetWindows != metVoor) ZetMetWindows();
                    PushState();
                    break;
                case "openLink":
                    OpenLink(m.ContainsKey("link") ? m["link"] as string : "", m.ContainsKey("url") ? m["url"] as string : "");
                    break;
                case "reportSend":
                    string rkind = m.ContainsKey("kind") ? m["kind"] as string : "";
                    string rtekst = m.ContainsKey("text") ? (m["text"] as string ?? "") : "";
                    // Sends the crash currently shown, with the user's text, through the reporter
                    // that found it, then shows the next queued crash. "always" turns on automatic
                    // sending for the selected account.
                    if (rkind == "crash" && crash != null)
                    {
                        if (m.ContainsKey("always") && m["always"] is bool && (bool)m["always"]) meldingen.AltijdCrash = true;
                        (crashReporter ?? meldingen).PakCrash(crash, rtekst);
                        NextCrash();
                    }
                    else if (rkind == "launcher")
                    {
                        // A launcher bug report attaches the log of the latest client of the
                        // selected account whose log file still exists. Otherwise it uses the
                        // newest game log file for that profile.
                        var lastClient = games.LastOrDefault(g => g.AccountProfile == auth.Profile && File.Exists(g.LogPad ?? ""));
                        meldingen.PakBug(rtekst, updater.Versie, lastClient?.LogPad ?? LaatsteSpelLog(auth.Profile), lastClient?.Held ?? "");
                    }
                    else break;
                    Toast(auth.Aangemeld ? "Thanks! Your report is on its way to the team." : "Saved. It is sent as soon as you are signed in (or email support@game-help.example).");
                    PushState();
                    // Starts a send round for every reporter right away instead of waiting up to
                    // 20 seconds for meldTimer.
                    foreach (var rep in reporters.Values.ToArray()) rep.RondeAsync();
                    break;
                case "reportCancel":
                    (crashReporter ?? meldingen).Negeer(crash);
                    NextCrash(); PushState();
                    break;
            }
        }

        async Task Sm6OordeelAsync()
        {
            // Once the system check has given an answer it is kept for the session. The check
            // itself runs through Task.Run off the UI thread.
            if (sm6Oordeel != null) return;
            string kaart = "";
            string o = await Task.Run(() => Systeemcheck.KanSm6(out kaart));
            sm6Oordeel = o;
            Log.Schrijf("systeemcheck: DX12 SM6 = " + o + (o == "geen_sm6" || o == "windows_oud" ? " -> Automatic = DirectX 11" : ""));
            PushState();
        }
        // Automatic kiest DirectX 11 bij een oud systeem, ontbrekende SM6, een mislukte
        // DX12-poging deze sessie, of een recent geleerde DX11-uitkomst voor deze kaart.
        bool AutoDx11 {
            get {
                // Example: a DX11 result learned for the same card 10 days ago makes Automatic
                // choose DX11; after 14 days, or for another card name, it no longer does.
                if (sm6Oordeel == "geen_sm6" || sm6Oordeel == "windows_oud" || dx11Proef) return true;
                DateTime geleerdOp;
                if (inst.ApiAutoKaart != "" && inst.ApiAutoKaart == Scherm.Videokaart &&
                    DateTime.TryParse(inst.ApiAutoDatum, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out geleerdOp) &&
                    (DateTime.UtcNow - geleerdOp).TotalDays < 14)
                    return true;
                return false;
            }
        }
        async Task<bool> KiesDx11Async()
        {
            // An explicit "dx11" or "dx12" setting wins. Only "auto" consults the system check.
            if (inst.Api == "dx11") return true;
            if (inst.Api == "dx12") return false;
            await Sm6OordeelAsync();
            return AutoDx11;
        }
        // Een geslaagde DX11-terugval voor deze videokaart onthouden
        void OnthoudDx11(Game game)
        {
            // Remembered only in auto mode, after a DX11 trial this session whose client reached
            // its first frame in DX11, and only once per card. The card name and a UTC round-trip
            // timestamp are stored.
            if (!game.Dx11 || !dx11Proef || inst.Api != "auto") return;
            if (inst.ApiAutoKaart == Scherm.Videokaart) return;
            inst.ApiAutoKaart = Scherm.Videokaart;
            inst.ApiAutoDatum = DateTime.UtcNow.ToString("o");
            try { inst.Bewaar(); } catch (Exception e) { Log.Schrijf("instellingen bewaren: " + e.GetType().Name); }
            Log.Schrijf("DX11 werkt op " + Scherm.Videokaart + ": Automatic kiest daar voortaan DirectX 11");
            PushState();
        }
        void BijwerkenNaSpel()
        {
            // A paused update stays paused after a game ends.
            if (updater.Fase != "paused") BijwerkenAsync();
        }
        async void NaSpel(Game game)
        {
            // Uses the reporter of the account that played, not necessarily the selected one.
            var rep = ReportFor(game.Account);
            var c = rep.ZoekCrash(game.StartTijd, game.ExitCode, game.LogPad, game.Versie, game.Held, game.Verbonden, game.UserDir);
            // No crash found: a send round runs, a pending launcher update installs if
            // HerstartNaarAsync allows it, and otherwise the game is updated.
            if (c == null)
            {
                rep.RondeAsync();
                // Een klaarstaande launcherupdate nu installeren
                if (klaarLauncher != null && await HerstartNaarAsync(klaarLauncher, "naSpel")) return;
                BijwerkenNaSpel();
                return;
            }
            // Startte het spel niet, dan de oorzaak in het systeem zoeken
            if (c.Reden == "nostart" || c.Reden == "unknown")
            {
                // When the game did not start or the reason is unknown, it checks for SM6 support
                // and the VC runtime in the game's binary folder off the UI thread. Missing SM6
                // takes precedence over old Windows, which takes precedence over the runtime.
                string bin = Path.Combine(cfg.InstallDir, "spel", "ObvetroFABLE", "Binaries", "Win64");
                string kaart = "";
                var (sm6, vc) = await Task.Run(() => (Systeemcheck.KanSm6(out kaart), Systeemcheck.VcRuntimeOk(bin)));
                if (sm6 == "geen_sm6") { c.Reden = "gpu_sm6"; c.Gpu = kaart; }
                else if (sm6 == "windows_oud") c.Reden = "dx12";
                else if (!vc) c.Reden = "vcredist";
            }
            // Al in DX11: de DX12-uitleg past niet
            if (game.Dx11 && (c.Reden == "gpu_sm6" || c.Reden == "dx12")) c.Reden = "dx11";
            Log.Schrijf("spel gecrasht? code " + c.ExitCode + (c.Map != null ? ", crashmap " + Path.GetFileName(c.Map) : "") + (c.Reden != null ? ", startte niet: " + c.Reden : "") + (game.Dx11 ? " (DX11)" : ""));

            // Terugval naar DX11 alleen als het spel vrijwel meteen wegviel of de
            // DX12-ondersteuning ontbreekt, en maar één keer per sessie
            bool kortOverlijden = (DateTime.Now - game.StartTijd).TotalSeconds < 20 || c.Reden == "gpu_sm6" || c.Reden == "dx12";
            if (c.Reden != null && !game.Dx11 && inst.Api == "auto" && !dx11Proef && sm6Oordeel != "sm6" && kortOverlijden)
                if (c.Reden == "gpu_sm6" || c.Reden == "dx12" || c.Reden == "nostart" || c.Reden == "unknown")
                {
                    dx11Proef = true;
                    Log.Schrijf("spel startte niet in DX12 (" + c.Reden + "): meteen opnieuw in DX11 (compatibiliteit)");
                    Toast("Obvetro 4 didn't start in DirectX 12. Trying compatibility mode (DirectX 11)…");
                    SpelenAsync(naTerugval: true, extra: game.Compact, accountOverride: game.Account);
                    return;
                }
            // The game update check runs before the crash is offered.
            BijwerkenNaSpel();
            if (c.Reden != null)
            {
                // An empty GPU name is filled with the current card; a null one is left as is.
                if (c.Gpu == "") c.Gpu = Scherm.Videokaart;
                OfferCrash(c, rep);
                PushState();
                return;
            }
            // Crashes without a start-failure reason are sent at once when automatic sending is on
            // for that account. Otherwise the user is asked.
            if (rep.AltijdCrash)
            {
                rep.PakCrash(c, "");
                Toast("Obvetro 4 stopped unexpectedly. A crash report was sent to the team.", true);
                rep.RondeAsync();
                return;
            }
            OfferCrash(c, rep);
            PushState();
        }

        // Het nieuwste spellogbestand van een profiel
        static string LaatsteSpelLog(string profiel)
        {
            try
            {
                // Searches the folder of the launcher log for files named "game-*-<profile>-*.log"
                // and returns the newest full path, or null when there is none or on error.
                return new DirectoryInfo(Path.GetDirectoryName(Log.Pad)).GetFiles("game-*-" + profiel + "-*.log")
                    .OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).FirstOrDefault();
            }
            catch (Exception) { return null; }
        }
        // Alleen de 20 nieuwste spellogs bewaren
        static void RuimSpelLogsOp()
        {
            try
            {
                // Keeps the 20 newest game logs: with 25 files, the 5 oldest are deleted. Files
                // that are locked or not permitted are skipped.
                foreach (var bestand in new DirectoryInfo(Path.GetDirectoryName(Log.Pad)).GetFiles("game-*.log")
                    .OrderByDescending(f => f.LastWriteTimeUtc).Skip(20))
                    try { bestand.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            catch (Exception e) { Log.Schrijf("spellogs opruimen: " + e.GetType().Name); }
        }
        void OpenLink(string soort, string nieuwsUrl)
        {
            // Nieuwslinks alleen naar de eigen website over https
            Uri nieuwsUri;
            // A news link opens only over https, with no user info, on the default port, and on
            // the same host as the configured website. A link with plain http or an explicit port
            // falls through to "Coming soon".
            bool nieuwsLink = soort == "news" && Uri.TryCreate(nieuwsUrl, UriKind.Absolute, out nieuwsUri) &&
                              nieuwsUri.Scheme == "https" && String.IsNullOrEmpty(nieuwsUri.UserInfo) &&
                              nieuwsUri.IsDefaultPort && nieuwsUri.Host == new Uri(cfg.Website).Host;
            string url = soort == "website" ? cfg.Website
                       : soort == "discord" ? cfg.Discord
                       : soort == "privacy" ? cfg.AccountBase + "/privacy"
                       : nieuwsLink ? nieuwsUrl : "";
            // Any target without https, including an empty config value, only shows "Coming soon".
            if (String.IsNullOrEmpty(url) || !url.StartsWith("https://", StringComparison.Ordinal)) { Toast("Coming soon."); return; }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        // Werk na het laden van de pagina
        async Task NaStartAsync()
        {
            try
            {
                // The self-update check, system check and log cleanup start without being awaited.
                // The realm is awaited first because the realm timer starts right after it.
                ZelfupdateAsync(false);
                Sm6OordeelAsync();
                Task.Run(RuimSpelLogsOp);
                Task nieuwsTaak = HaalNieuwsAsync();
                await HaalRealmAsync();
                realmTimer.Start();
                // The game version is recorded before the startup update, so a new game version
                // installed at startup cancels the automatic play after a restart.
                string spelVoor = updater.Versie;
                // The state is pushed while accounts are restored. Reporters are then created for
                // every account before initializing is cleared.
                Task vorigeSelectie = accounts.RestoreAsync();
                PushState();
                await vorigeSelectie;
                foreach (var owner in accounts.Items) ReportFor(owner);
                initializing = false;
                PushState();
                // A signed-in account updates at startup unless the channel check restarts the
                // launcher or must wait for a running game.
                if (auth.Aangemeld && !KanaalTerug()) await BijwerkenAsync();
                await nieuwsTaak;
                PushState();
                // Na de herstart van een zelfupdate verder spelen, tenzij er intussen een
                // nieuwe spelversie is
                if (speelNaHerstart && auth.Aangemeld)
                {
                    if (updater.Versie == spelVoor) { Log.Schrijf("zelfupdate: verder spelen na de herstart"); await SpelenAsync(); }
                    else Log.Schrijf("zelfupdate: na de herstart eerst een nieuwe spelversie (" + updater.Versie + "), niet vanzelf spelen");
                }
                // Configured development sign-in and launch run last, after any resumed play.
                if (cfg.DevAutoSignIn && !auth.Aangemeld) await AanmeldenAsync();
                if (cfg.DevAutoSignIn && auth.Aangemeld && !String.IsNullOrEmpty(cfg.DevGameExe)) await SpelenAsync();
            }
            finally { initializing = false; PushState(); }
        }

        // ---------- Zelfupdate ----------
        async Task ZelfupdateAsync(bool klok = false)
        {
            // Only one check at a time. A null version means no launcher update is ready.
            if (zelfupdateBezig) return; zelfupdateBezig = true;
            try
            {
                var versie = await new Zelfupdate(cfg).ControleerAsync();
                if (versie == null) return;
                // nieuw limits the "update ready" toast to once per version.
                bool nieuw = versie != klaarLauncher;
                klaarLauncher = versie;
                // Waits up to 20 × 500 ms = 10 seconds for a busy updater to finish. Downloads and
                // moves are not waited for.
                for (int i = 0; i < 20 && updater.Bezig && updater.Fase != "downloading" && updater.Fase != "moving"; i++) await Task.Delay(500);
                // The timer passes "klok", and the startup call passes "start". Each allows a
                // restart under different conditions.
                if (await HerstartNaarAsync(versie, klok ? "klok" : "start")) return;
                if (nieuw && Visible) Toast("A launcher update is ready. It installs the next time you press Play.");
            }
            catch (Exception e) { Log.Schrijf("zelfupdate: " + e.GetType().Name + " " + e.Message); }
            finally { zelfupdateBezig = false; }
        }

        /// <summary>
        /// Idle means no active client, no launch in progress, no chooser, no sign-in, no crash
        /// offered, an idle updater, and no move, pause or install confirmation pending. spelenMag
        /// ignores spelen because the Play restart is checked from inside SpelenAsync.
        /// </summary>
        bool NietsBezig(bool spelenMag = false)
        {
            return !clients.Active && (spelenMag || !spelen) && !kiezen && !accounts.Bezig && !launchReserved && crash == null && !updater.Bezig && updater.Fase != "moving" && updater.Fase != "paused" && updater.Fase != "confirm";
        }
        // moment: "start" | "spelen" | "aanmelden" | "naSpel" | "klok"
        async Task<bool> HerstartNaarAsync(string versie, string moment)
        {
            // For "start" it allows a restart only when the window is hidden, or untouched within
            // 120 seconds of launch. For "klok" it allows one only when hidden. For "spelen",
            // "aanmelden" and "naSpel" it allows one only when visible and not minimized. All of
            // them also need NietsBezig, and every moment except "spelen" needs a quiet page.
            bool magHerstarten()
            {
                if (!NietsBezig(moment == "spelen") || WindowState == FormWindowState.Minimized) return false;
                if (!paginaRustig && moment != "spelen") return false;
                if (!Visible) return moment == "start" || moment == "klok";   // systeemvak: in orde
                if (moment == "start") return !aangeraakt && (DateTime.UtcNow - gestart).TotalSeconds <= 120;
                return moment != "klok";
            }
            if (!magHerstarten()) { if (!paginaRustig && moment != "spelen" && moment != "klok") Log.Schrijf("zelfupdate: niet herstarten, de speler heeft een venster of tekstveld open (" + moment + ")"); return false; }
            string merk = Config.Data("zelfupdate-herstart.txt");
            // Hetzelfde pakket niet in een lus
            try { if (File.ReadAllText(merk).Trim() == versie) return false; } catch (Exception) { }
            if (Visible) Toast("Updating the launcher…");
            // The pause lets the toast show. The conditions are checked again afterwards, so an
            // action in those 800 ms cancels the restart.
            await Task.Delay(800);
            if (!magHerstarten()) { Log.Schrijf("zelfupdate: herstart afgebroken (de speler deed net iets)"); return false; }
            // The marker is written before restarting. If it cannot be written, there is no
            // restart.
            try { File.WriteAllText(merk, versie); }
            catch (Exception) { return false; }
            // A hidden launcher restarts into the tray. A Play restart passes "--speel", so the
            // new instance resumes play in NaStartAsync if the game version is unchanged.
            string extra = !Visible ? "--systeemvak" : moment == "spelen" ? "--speel" : "";
            Log.Schrijf("zelfupdate: meteen herstarten naar " + versie + " (" + moment + (extra != "" ? ", " + extra : "") + ")");
            try { Herstart(extra); }
            catch (Exception e) { Log.Schrijf("zelfupdate: herstart lukte niet: " + e.GetType().Name); return false; }
            return true;
        }

        // ---------- nieuws en status ----------
        async Task HaalNieuwsAsync()
        {
            try
            {
                using (var h = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    h.DefaultRequestHeaders.UserAgent.ParseAdd("PelraRel/1.0");
                    // Only keys present as arrays replace the lists. A failed or partial fetch
                    // keeps the previous news and patch notes, and the state is pushed either way.
                    var antwoord = json.Deserialize<Dictionary<string, object>>(await h.GetStringAsync(cfg.DownloadBase + "/launcher/news.json"));
                    object n, p;
                    if (antwoord.TryGetValue("news", out n)) { var lijst = n as System.Collections.ArrayList; if (lijst != null) nieuws = new List<object>(lijst.ToArray()); }
                    if (antwoord.TryGetValue("patchnotes", out p)) { var lijst = p as System.Collections.ArrayList; if (lijst != null) patch = new List<object>(lijst.ToArray()); }
                }
            }
            catch (Exception e) { Log.Schrijf("nieuws: " + e.GetType().Name); }
            PushState();
        }

        async Task HaalRealmAsync()
        {
            // A null answer keeps the last realm data. Events are then fetched before the single
            // push.
            var r = await auth.RealmAsync();
            if (r != null) realm = r;
            await HaalEventsAsync();
            PushState();
        }

        // Lopende XP- en loot-events van Alpha via het publieke realm-eindpunt.
        // Zonder internet gewoon geen banner.
        async Task HaalEventsAsync()
        {
            // Off alpha the events are cleared without a network request.
            if (cfg.Kanaal != "alpha") { events = new List<object>(); return; }
            try
            {
                using (var h = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    h.DefaultRequestHeaders.UserAgent.ParseAdd("PelraRel/1.0");
                    var antwoord = json.Deserialize<Dictionary<string, object>>(await h.GetStringAsync(cfg.PublicApi + "/v1/public/realm"));
                    var lijst = new List<object>();
                    object ev;
                    // Invalid entries are dropped, and at most ten valid ones are kept.
                    if (antwoord != null && antwoord.TryGetValue("events", out ev) && ev is System.Collections.ArrayList raw)
                    {
                        foreach (var r in raw)
                        {
                            var regel = GeldigEvent(r as Dictionary<string, object>);
                            if (regel != null && lijst.Count < 10) lijst.Add(regel);
                        }
                    }
                    events = lijst;
                    // Klokverschil met de server, begrensd op een dag
                    object ga;
                    if (antwoord != null && antwoord.TryGetValue("generatedAt", out ga) && ga is string gs &&
                        DateTime.TryParse(gs, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime u))
                        serverOffsetMs = Math.Max(-8.64e7, Math.Min(8.64e7, (u - DateTime.UtcNow).TotalMilliseconds));
                }
            }
            catch (Exception e) { Log.Schrijf("events: " + e.GetType().Name); }
        }

        /// <summary>
        /// Returns a fresh dictionary with only the known fields, or null. The kind must be "xp" or
        /// "loot". The factor must be above 1 and at most 3, so 1 and 3.5 are rejected while 1.5
        /// and 3 pass. The end must come after the start. Dates keep their original strings, and
        /// "live" is true only for a JSON boolean true.
        /// </summary>
        static Dictionary<string, object> GeldigEvent(Dictionary<string, object> r)
        {
            if (r == null || !(r.TryGetValue("kind", out var k) && k is string ks && (ks == "xp" || ks == "loot"))) return null;
            object raw;
            if (!r.TryGetValue("factor", out raw) || raw == null) return null;
            double f; try { f = Convert.ToDouble(raw, CultureInfo.InvariantCulture); } catch (Exception) { return null; }
            if (!(f > 1 && f <= 3)) return null;
            DateTime u, e;
            if (!(r.TryGetValue("startsAt", out var s) && s is string ss && DateTime.TryParse(ss, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out u))) return null;
            if (!(r.TryGetValue("endsAt", out var t) && t is string st && DateTime.TryParse(st, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out e))) return null;
            if (e <= u) return null;
            return new Dictionary<string, object> { { "kind", ks }, { "factor", f }, { "startsAt", ss }, { "endsAt", st }, { "live", r.TryGetValue("live", out var l) && l is bool && (bool)l } };
        }

        // ---------- inloggen ----------
        async Task AanmeldenAsync()
        {
            if (accounts.Bezig) return;
            // The push happens before awaiting, so the page shows sign-in in progress.
            var werk = accounts.SignInAsync(); PushState();
            string fout = await werk;
            // Brings the launcher to the front again after the sign-in flow.
            Activate();
            if (fout != null) Toast(fout, true);
            PushState();
            // After a successful sign-in a pending launcher update comes first. Otherwise the game
            // updates, unless KanaalTerug has restarted the launcher or must wait.
            if (auth.Aangemeld && !KanaalTerug())
            {
                ReportFor(auth);
                if (klaarLauncher != null && await HerstartNaarAsync(klaarLauncher, "aanmelden")) return;
                await BijwerkenAsync();
            }
        }

        // Het testkanaal alleen voor accounts die het mogen; anders terug naar alpha
        bool KanaalTerug()
        {
            // Returns true when the caller should stop. Off test, before the realms are known, or
            // with test access, it does nothing. A disallowed test account with an active game
            // gets true without a restart; otherwise the config switches to alpha and the launcher
            // restarts.
            if (cfg.Kanaal != "test" || !auth.RealmsBekend || auth.Realms.Contains("test")) return false;
            if (clients.Active) return true;
            Log.Schrijf("kanaal test niet toegelaten -> alpha");
            Config.ZetKanaal("alpha"); Herstart();
            return true;
        }

        // Een nieuwe launcher starten en deze afsluiten
        static void Herstart(string extra = "")
        {
            string root = Zelfupdate.Root();
            string exe = root != null ? Path.Combine(root, "Obvetro 4.exe") : Application.ExecutablePath;
            // The single-instance mutex is released first so the new process can take it. If
            // starting the process fails, it is taken back and the error is rethrown.
            Program.LaatMutexLos();
            try { Process.Start(new ProcessStartInfo(exe, "--herstart " + Process.GetCurrentProcess().Id + (extra != "" ? " " + extra : "")) { UseShellExecute = false }); }
            catch (Exception) { Program.NeemMutex(); throw; }
            // Application.Exit closes the form without the user-close reason, so FormClosing does
            // not cancel this close.
            Application.Exit();
        }

        async Task AfmeldenAsync()
        {
            if (accounts.Bezig) return;
            var werk = auth.AfmeldenAsync(); PushState();
            // Accounts are saved after the sign-out finishes.
            await werk; accounts.Save();
            PushState();
        }

        // ---------- bijwerken ----------
        async Task BijwerkenAsync(bool controleerAlles = false, bool stil = false)
        {
            // The updater runs through Task.Run. When a run ends "ready" with a preloaded version
            // and no active client, a second, non-silent run follows.
            await Task.Run(() => updater.BijwerkenAsync(controleerAlles, stil));
            if (updater.Fase == "ready" && updater.Voorgeladen != "" && !clients.Active)
                await Task.Run(() => updater.BijwerkenAsync(false, false));
            PushState();
        }

        void NaarVenster(Action a)
        {
            // Actions are dropped before the handle exists or after disposal. An
            // InvalidOperationException from BeginInvoke during shutdown is swallowed.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        // Een spel starten (Play en NewWindow)
        async Task SpelenAsync(bool naTerugval = false, bool extra = false, Auth accountOverride = null)
        {
            // A second Play while one is in progress is ignored. Every return below passes through
            // finally, which clears the flags and pushes the state.
            if (spelen)
                return;
            spelen = true;
            try
            {
                var account = accountOverride ?? auth;
                // Uses the account of a DX11 retry when given, otherwise the selected one. The
                // test channel needs known realms that include test.
                if (cfg.Kanaal == "test" && (!account.RealmsBekend || !account.Realms.Contains("test")))
                {
                    Toast("This account does not have access to the Test server.", true);
                    return;
                }
                var bezigSpel = games.FirstOrDefault(g => g.AccountProfile == account.Profile && g.Loopt);
                // Play for an account that already has a running game only brings that window
                // forward. "newWindow" skips this check.
                if (!extra && bezigSpel != null)
                {
                    bezigSpel.ShowWindow();
                    return;
                }
                // Only one client may be starting at a time.
                if (clients.Starting)
                {
                    Toast("Wait until the starting game reaches the title screen.");
                    return;
                }
                if (cfg.DevSkipUpdate) updater.ZetKlaarVoorProef(cfg.DevVersie);
                // Returns without a toast when the account is not signed in, accounts are busy, or
                // the updater is not "ready".
                if (!account.Aangemeld || accounts.Bezig || updater.Fase != "ready") return;
                // Een klaarstaande launcherupdate eerst installeren
                if (!naTerugval && klaarLauncher != null && await HerstartNaarAsync(klaarLauncher, "spelen")) return;
                // Voor elke start nog een keer bijwerken
                if (!cfg.DevSkipUpdate)
                {
                    while (updater.Bezig && updater.Fase == "ready") await Task.Delay(100);
                    // Waits for a background check to finish, then updates once more. If the phase
                    // or version changed, or a preloaded version is waiting, the launch stops
                    // here.
                    string voor = updater.Versie;
                    await BijwerkenAsync();
                    if (updater.Fase != "ready" || updater.Versie != voor || updater.Voorgeladen != "") return;
                }
                // The desktop string "WxH" is multiplied out: 2560x1440 gives 3,686,400 pixels for
                // the memory estimate. The check applies only when another client is running or
                // starting, or for "newWindow".
                int bezig = games.Count(g => g.Loopt || g.Start);
                var desk = Scherm.Bureaublad().Split('x'); 
                // Een extra venster bij te weinig videogeheugen pas na een tweede klik binnen 10 seconden
                if ((extra || bezig > 0) && DateTime.UtcNow > vramDoorTot &&
                    !ExtraVenster.PastNog(bezig, Videogeheugen.Nodig(inst.Kwaliteit, long.Parse(desk[0]) * long.Parse(desk[1])), Videogeheugen.Budget(Scherm.VideoMB)))
                {
                    // A second click within 10 seconds passes this check and opens the window
                    // anyway.
                    vramDoorTot = DateTime.UtcNow.AddSeconds(10);
                    Log.Schrijf("extra venster: te weinig videogeheugen geschat (" + Scherm.VideoMB + " MB), eerst gewaarschuwd");
                    Toast("Your graphics card may run out of memory with another game window. Click again within 10 seconds to open it anyway.", true);
                    return;
                }
                // Picks the lowest slot this account is not using. With slots 0 and 1 in use it
                // gets 2, and if only slot 1 is in use it gets 0.
                int slot = 0;
                while (games.Any(g => g.AccountProfile == account.Profile && g.Slot == slot && (g.Loopt || g.Start))) slot++;
                var client = new Game(cfg, account, slot, ReportFor(account).InboxPath);
                // The new client starts in compact mode when another client is already active.
                bool compact = clients.Active;
                TrackGame(client);
                game = client;
                string candidate = updater.Versie;
                // The reservation starts before the DX choice, which may await the system check,
                // so that the updater sees a game from this point on.
                launchReserved = true;
                bool dx11 = await KiesDx11Async();
                // Checked again after the await. Any change in the updater's state or version
                // stops the launch.
                if (updater.Bezig || updater.Fase != "ready" || updater.Versie != candidate || updater.Voorgeladen != "") return;
                // The working area and DPI of the launcher's current monitor set the compact size
                // and are passed to the client.
                var grootte = Native.CompactWindowSize(Screen.FromHandle(Handle).WorkingArea, Dpi());
                string fout = await client.StartAsync(candidate, inst, dx11, compact, grootte, Screen.FromHandle(Handle).WorkingArea, Dpi());
                if (fout != null) Toast(fout, true);
                else NaSpelstart();
                PushState();
            }
            finally
            {
                launchReserved = false;
                spelen = false;
                PushState();
            }
        }

        void Toast(string tekst, bool slecht = false)
        {
            // A toast is dropped before the web view exists. slecht sets the page's "bad" flag for
            // error styling.
            if (web.CoreWebView2 == null) return;
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object>
            {
                { "type", "toast" }, { "text", tekst }, { "bad", slecht },
            }));
        }

        void PushState()
        {
            // Sends the full state every time, not a diff. It is skipped until the web view
            // exists.
            if (web.CoreWebView2 == null) return;
            // Listed accounts are those bound to an email plus the selected one. Clients are
            // listed only while running or starting. "net" is filled only while the network stream
            // runs, and "apiAuto" stays empty until the system check has answered.
            var state = new Dictionary<string, object>
            {
                { "initializing", initializing }, { "signedIn", auth.Aangemeld }, { "signingIn", accounts.Bezig }, { "email", auth.Email ?? auth.BoundEmail ?? "" }, { "selectedProfile", auth.Profile },
                { "accounts", accounts.Items.Where(a => a.BoundEmail != null || a == auth).Select(a => new Dictionary<string, object>
                    { { "id", a.Profile }, { "email", a.BoundEmail ?? a.Email ?? "" }, { "signedIn", a.Aangemeld } }).ToArray() },
                { "clients", games.Where(g => g.Loopt || g.Start).Select(g => new Dictionary<string, object>
                    { { "id", g.ClientId }, { "profile", g.AccountProfile }, { "email", g.AccountEmail }, { "character", g.Held }, { "starting", g.Start }, { "timedOut", g.StartupTimedOut } }).ToArray() },
                { "realm", realm },
                { "events", events },
                { "serverOffsetMs", serverOffsetMs },
                { "update", new Dictionary<string, object>
                    { { "phase", updater.Fase }, { "done", updater.Klaar }, { "total", updater.Totaal }, { "speed", updater.Snelheid },
                      // voortgang van de netwerkstroom, alleen zolang die loopt
                      { "net", updater.InStroom ? new Dictionary<string, object> { { "done", updater.NetKlaar }, { "total", updater.NetTotaal }, { "speed", updater.NetSnelheid } } : null },
                      { "needed", updater.NodigVrij }, { "preloaded", updater.Voorgeladen != "" }, { "first", updater.EersteInstallatie } } },
                { "freeSpace", Spelmap.Vrij(cfg.InstallDir) },
                { "drive", Spelmap.Schijf(cfg.InstallDir) },
                { "canMove", cfg.Kanaal == "alpha" },
                { "game", new Dictionary<string, object>
                    { { "running", clients.Running }, { "starting", clients.Starting }, { "selectedRunning", clients.ForAccount(auth.Profile).Length > 0 } } },
                { "news", nieuws },
                { "patchnotes", patch },
                { "settings", inst.AlsDict() },
                { "resolutions", Spelerinstellingen.Resoluties(inst.Venster) },
                { "desktop", Scherm.Bureaublad() },
                { "recommendedQuality", Scherm.AanbevolenKwaliteit() },
                { "apiAuto", sm6Oordeel == null ? "" : AutoDx11 ? "dx11" : "dx12" },
                { "gpu", new Dictionary<string, object>
                    { { "name", Scherm.Videokaart }, { "vramMb", Scherm.VideoMB }, { "budgetMb", Videogeheugen.Budget(Scherm.VideoMB) },
                      { "needMb1080", Videogeheugen.Op1080 }, { "needMbPerMp", Videogeheugen.PerMegapixel } } },
                { "installFolder", cfg.InstallDir }, { "error", updater.Fout ?? "" },
                { "channel", cfg.Kanaal }, { "realms", auth.Realms }, { "discord", !String.IsNullOrEmpty(cfg.Discord) },
                { "crash", crash == null ? null : new Dictionary<string, object> { { "exitCode", crash.ExitCode }, { "reason", crash.Reden }, { "gpu", crash.Gpu ?? "" }, { "character", crash.Held ?? "" }, { "account", reporters.FirstOrDefault(p => p.Value == crashReporter).Key?.BoundEmail ?? "" } } },
                { "crashAuto", meldingen.AltijdCrash },
                { "reportsQueued", meldingen.InWachtrij },
                { "maximized", max },
            };
            // Wrapped as type "state", next to the "toast" messages sent by Toast.
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new Dictionary<string, object> { { "type", "state" }, { "state", state } }));
        }
    }
}
