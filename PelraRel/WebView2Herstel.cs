/*
 * Repairs a missing or broken WebView2 runtime. A marker file records the last repair step and
 * when it was done, and it counts for only one hour. The data folder can be moved aside or
 * deleted. InstalleerAsync downloads the bootstrapper into a unique temporary folder, runs it only
 * if Handtekening confirms a Microsoft signature, and removes the folder afterwards. Geslaagd
 * deletes the marker and any data folders that were moved aside.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace PelraRel {

    /// Ontbreekt de runtime, of gaat hij stuk, dan installeert de launcher hem
    /// zelf, met de Microsoft Evergreen Bootstrapper. De runtime is een los
    /// Microsoft-programma met een eigen bijwerker.
    internal static class WebView2Herstel {
        // Het is het vaste adres van de Microsoft Evergreen Bootstrapper.
        const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        static string MerkPad { get { return Config.Data("webview2-herstel.txt"); } }
        public static string Gegevensmap { get { return Config.Data("WebView2"); } }

        /// <summary>
        /// The marker holds "step|UTC ticks"; e.g. "2|ticks" written 30 minutes ago gives 2. One
        /// written over an hour ago, or a missing or unreadable marker, gives 0.
        /// </summary>
        public static int GedaneStap() {
            try {
                string[] velden = File.ReadAllText(MerkPad).Trim().Split('|');
                if (DateTime.UtcNow - new DateTime(long.Parse(velden[1]), DateTimeKind.Utc) < TimeSpan.FromHours(1))
                    return int.Parse(velden[0]);
            } catch (Exception) { }
            return 0;
        }

        public static bool ZetStap(int stap) {
            try {
                File.WriteAllText(MerkPad, stap + "|" + DateTime.UtcNow.Ticks);
                // Reading the marker back confirms that the step was really stored and is still
                // within the hour.
                return GedaneStap() == stap;
            } catch (Exception e) { Log.Schrijf("webview2-merk: " + e.GetType().Name); return false; }
        }

        /// Slaagde, dan ruimt de launcher op wat het voorval liet liggen.
        public static void Geslaagd() {
            try {
                if (File.Exists(MerkPad)) { File.Delete(MerkPad); Log.Schrijf("webview2: hersteld"); }
            } catch (Exception) { }
            try {
                // Folders moved aside by VerseGegevensmap sit next to the data folder and match
                // this pattern; each one that cannot be deleted is skipped.
                foreach (string d in Directory.GetDirectories(Path.GetDirectoryName(Gegevensmap), "WebView2.oud-*"))
                    try { Directory.Delete(d, true); } catch (Exception) { }
            } catch (Exception) { }
        }

        public static bool RuntimeAanwezig(out string versie) {
            versie = null;
            // With null arguments this asks for the installed runtime; an exception or an empty
            // result both count as absent.
            try { versie = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
            catch (Exception) { }
            return !string.IsNullOrEmpty(versie);
        }

        /// Zet de gegevensmap opzij, of verwijdert hem als dat niet lukt.
        public static bool VerseGegevensmap() {
            string map = Gegevensmap;
            if (!Directory.Exists(map)) return true;
            // The suffix is the local time to the second, so old folders keep separate names.
            string oud = map + ".oud-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            try {
                Directory.Move(map, oud);
                Log.Schrijf("webview2: gegevensmap opzij gezet");
                return true;
            } catch (Exception e) { Log.Schrijf("webview2: gegevensmap opzij: " + e.GetType().Name); }
            // If moving fails, for example because files are still in use, the folder is deleted
            // instead; false means it is still there.
            try { Directory.Delete(map, true); return true; }
            catch (Exception) { return false; }
        }

        public static async Task<bool> InstalleerAsync() {
            // A fresh GUID gives each run its own temporary folder.
            string map = Path.Combine(Path.GetTempPath(), "Obvetro4-WebView2-" + Guid.NewGuid().ToString("N"));
            string exe = Path.Combine(map, "MicrosoftEdgeWebview2Setup.exe");
            try {
                Directory.CreateDirectory(map);
                using (var http = new HttpClient()) {
                    http.Timeout = TimeSpan.FromMinutes(3);
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("PelraRel/1.0");
                    // Reading only the headers first lets the length be checked before the body is
                    // downloaded.
                    using (HttpResponseMessage r = await http.GetAsync(BootstrapperUrl,
                            HttpCompletionOption.ResponseHeadersRead)) {
                        r.EnsureSuccessStatusCode();
                        long? bytes = r.Content.Headers.ContentLength;
                        // The 64 MB limit applies only when the server sends a Content-Length.
                        if (bytes > 64L * 1024 * 1024) throw new InvalidDataException("te groot");
                        using (FileStream uit = File.Create(exe)) await r.Content.CopyToAsync(uit);
                    }
                }

                // The file is signature-checked before it runs; on a false result the finally
                // still deletes it.
                if (!Handtekening.VanMicrosoft(exe)) {
                    Log.Schrijf("webview2: installer niet door Microsoft ondertekend, niet uitgevoerd");
                    return false;
                }

                Log.Schrijf("webview2: runtime installeren (Microsoft Evergreen Bootstrapper)");
                using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe,
                        "/silent /install") { UseShellExecute = false, CreateNoWindow = true })) {
                    // The wait runs on a pool thread so the caller is not blocked for up to 15
                    // minutes. The exit code is only logged: true means the installer was started,
                    // whether it finished or not.
                    bool klaar = await Task.Run(() => p.WaitForExit(15 * 60 * 1000));
                    Log.Schrijf("webview2: installer " + (klaar ? "klaar, code 0x" + p.ExitCode.ToString("X") : "duurt te lang"));
                }
                return true;
            } catch (Exception e) {
                Log.Schrijf("webview2: installeren: " + e.GetType().Name + " " + e.Message);
                return false;
            } finally {
                // The temporary folder is removed on every path; if the installer is still
                // running, the delete may fail, and that is ignored.
                try { Directory.Delete(map, true); } catch (Exception) { }
            }
        }
    }
}
