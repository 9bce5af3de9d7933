/*
 * Starts the launcher and holds its settings. Main first waits for a previous launcher when asked
 * to restart, then uses a named mutex so only one instance runs, sets up logging and error
 * handlers, and runs the main form with settings from Config.Laad. LaatMutexLos and NeemMutex let
 * other code give up and take back that same mutex through the shared field. Config.Laad starts
 * from the field defaults, applies dev.json, reads embedded resources, and then sets the install
 * folder and channel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PelraRel
{
    static class Program
    {
        public const string Naam = "Obvetro4TesterLauncher";

        /// <summary>De mutex die zorgt dat er maar één launcher draait.</summary>
        static Mutex enige;

        /// <summary>De mutex vrijgeven, zodat een nieuwe launcher kan starten.</summary>
        public static void LaatMutexLos()
        {
            // ReleaseMutex throws when the current thread does not own the mutex; that is ignored
            // so the mutex is still disposed and the field cleared, which lets NeemMutex create a
            // fresh one later.
            try { enige?.ReleaseMutex(); } catch (Exception) { /* niet de eigenaar */ }
            enige?.Dispose();
            enige = null;
        }

        public static void NeemMutex()
        {
            // Requests ownership of the same local name Main uses, but only when the field is
            // empty, so repeated calls keep the first object.
            if (enige == null) enige = new Mutex(true, "Local\\" + Naam, out var nieuw);
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Bij een herstart eerst wachten tot de vorige launcher gestopt is
            var i = Array.IndexOf(args, "--herstart");
            // Expects the process id right after the flag, e.g. "--herstart 1234" waits up to 20
            // seconds for process 1234; a missing or non-numeric id skips all waiting.
            if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var pid))
            {
                try { Process.GetProcessById(pid).WaitForExit(20000); } catch { }
                // Nog bezette datamap van de vorige keer: kort nog wachten op het vrijgeven
                var lockfile = Config.Data(Path.Combine("WebView2", "EBWebView", "lockfile"));
                // Polls at most 50 times with 200 ms between checks, so it waits about 10 seconds
                // at most for the lockfile to disappear.
                for (var t = 0; File.Exists(lockfile) && t < 50; t++) Thread.Sleep(200);
            }

            using (var mutex = new Mutex(true, "Local\\" + Naam, out var nieuw))
            {
                // The name already existed, so another launcher is running: bring that one forward
                // and exit with code 0.
                if (!nieuw) { Native.ToonBestaand(); return 0; }
                // Kept in the field so LaatMutexLos can release it before a restart; the using
                // block still disposes it when Main ends.
                enige = mutex;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Log.Start();
                ShellIdentity.Start(Zelfupdate.Root(), Log.Schrijf, false);
                AppDomain.CurrentDomain.UnhandledException += (s, x) => Log.Schrijf("FOUT " + x.ExceptionObject?.ToString());
                Application.ThreadException += (s, x) => Log.Schrijf("FOUT " + x.Exception?.ToString());
                // Run blocks until the form closes, so the mutex stays owned for the launcher's
                // whole lifetime.
                Application.Run(new LauncherForm(Config.Laad(), args));
                return 0;
            }
        }
    }

    /// <summary>Alle instellingen van de launcher.</summary>
    sealed class Config
    {
        public bool DevTools;
        public bool DevAutoSignIn;
        public bool DevSkipUpdate;

        /// <summary>
        /// Only the "test" channel adds a realm query string; "alpha" adds nothing.
        /// </summary>
        public string RealmQuery { get { return Kanaal == "test" ? "?realm=test" : ""; } }

        public static Config Laad()
        {
            var c = new Config();
            // Ontwikkelaars: een optioneel dev.json met de namen van de publieke velden als sleutels.
            try
            {
                foreach (var kv in new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(Data("dev.json"))))
                {
                    // Keys must match a public field name exactly; unknown keys are skipped. Any
                    // exception stops the loop, so the keys after it are not applied.
                    var veld = typeof(Config).GetField(kv.Key);
                    var lijst = kv.Value as System.Collections.ArrayList;
                    if (veld == null) continue;
                    // A JSON array always becomes a List<string>, which fits a list field such as
                    // DevGameArgs.
                    if (lijst != null) veld.SetValue(c, lijst.Cast<object>().Select(Convert.ToString).ToList());
                    else if (veld.FieldType == typeof(System.Drawing.Size))
                    {
                        // A size is written as "WxH", e.g. "1280x720" gives Size(1280, 720).
                        var d = Convert.ToString(kv.Value).Split('x');
                        veld.SetValue(c, new System.Drawing.Size(int.Parse(d[0]), int.Parse(d[1])));
                    }
                    else veld.SetValue(c, Convert.ChangeType(kv.Value, veld.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (FileNotFoundException) { }
            catch (Exception e) { Log.Schrijf("dev.json: " + e.GetType().Name + " " + e.Message); }
            // Embedded public texts; a missing resource leaves the field empty.
            using (var r = typeof(Config).Assembly.GetManifestResourceStream("blokjes_publiek.txt"))
                if (r != null) using (var sr = new StreamReader(r)) c.BlokjesPubliek = sr.ReadToEnd().Trim();
            using (var r = typeof(Config).Assembly.GetManifestResourceStream("launcher_publiek.txt"))
                if (r != null) using (var sr = new StreamReader(r)) c.LauncherPubliek = sr.ReadToEnd().Trim();
            if (string.IsNullOrEmpty(c.Discord)) c.Discord = c.AccountBase + "/account/discord";
            if (string.IsNullOrEmpty(c.InstallDir))
                c.InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obvetro4", "Game");
            var eigen = Spelmap.Lees();
            // A valid folder chosen by the player overrides the default, with trailing backslashes
            // removed.
            if (Spelmap.Geldig(eigen)) c.InstallDir = Path.GetFullPath(eigen).TrimEnd('\\');
            // Set before the test suffix is added, so AlphaDir keeps the alpha game folder.
            c.AlphaDir = c.InstallDir;
            // Only an exact "test" after trimming switches the channel; a missing or unreadable
            // file leaves "alpha".
            try { if (File.ReadAllText(Data("kanaal.txt")).Trim() == "test") c.Kanaal = "test"; } catch { }
            // Test gebruikt een eigen spelmap.
            if (c.Kanaal == "test") c.InstallDir = c.InstallDir.TrimEnd('\\') + "-Test";
            return c;
        }

        /// <summary>
        /// Any value other than "test" is stored as "alpha".
        /// </summary>
        public static void ZetKanaal(string kanaal) { File.WriteAllText(Data("kanaal.txt"), kanaal == "test" ? "test" : "alpha"); }

        /// <summary>Eigen map voor de gegevens van de launcher.</summary>
        const string DataMap = "Launcher";

        /// <summary>
        /// Creates the launcher data folder on each call but not the named file; it only returns
        /// its full path.
        /// </summary>
        public static string Data(string naam)
        {
            var pad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Obvetro4", DataMap);
            Directory.CreateDirectory(pad);
            return Path.Combine(pad, naam);
        }

        public string AccountBase = "https://account.gameportal.example";
        public string DownloadBase = "https://dl.gameportal.example";
        public string GameHost = "play.gameportal.example";
        public string Website = "https://gameportal.example";
        public string PublicApi = "https://api.gameportal.example";
        public string Discord = "";
        public string InstallDir = "";
        public string Kanaal = "alpha";        // alpha | test
        public string AlphaDir = "";
        public string BlokjesPubliek = "";
        public string LauncherPubliek = "";
        // Instellingen voor ontwikkelaars.
        public string DevAuthUrlFile = "";
        public string DevGameExe = "";
        public string DevVersie = "";
        public string DevKiesMap = "";
        public System.Collections.Generic.List<string> DevGameArgs = new System.Collections.Generic.List<string>();
        public System.Drawing.Size DevWerkgebied = System.Drawing.Size.Empty;
    }
}
