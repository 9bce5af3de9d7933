/*
 * Downloads and stages a newer launcher build beside the running one, inside an installer layout
 * found by Root. ControleerAsync runs the flow: clean up old folders, fetch the pointer, check it
 * through LeesWijzer and GeldigBestand, reject stale freshness, then download each file into a
 * ".bezig" folder, verify its size and SHA-256 hash, and rename the folder to the final app
 * folder. A ".klaar" file marks a finished folder and ".gestart" marks one that has been started.
 * Version strings have a fixed width, so plain ordinal comparison orders them.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace PelraRel
{
    // The launcher may replace itself, but only after the publisher signature
    // and every file hash in a newer map has checked out.
    internal sealed class Zelfupdate
    {
        public const string StubNaam = "Obvetro 4.exe";
        /// <summary>
        /// Matches only finished version folders; a name ending in ".bezig" does not match.
        /// </summary>
        private static readonly Regex AppMap = new Regex(@"^app-\d{8}-\d{6}$");
        private readonly Config cfg;
        /// <summary>
        /// Allows pointer JSON up to 16 * 1024 * 1024 characters.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        public Zelfupdate(Config c) { cfg = c; }

        // The installer root contains "Obvetro 4.exe" and app-* maps.
        // Publications outside such a layout are left alone.
        public static string Root()
        {
            // BaseDirectory normally ends in a backslash, which is trimmed so that GetFileName
            // returns the folder name and not an empty string.
            string map = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            string root = Path.GetDirectoryName(map);
            if (!AppMap.IsMatch(Path.GetFileName(map)) || root == null
                || !File.Exists(Path.Combine(root, StubNaam)))
                return null;
            return root;
        }

        // Interrupted and older maps are removed, except the own map and the
        // newest older map that has been started.
        public static void Opruimen(string root)
        {
            // Full paths with trailing backslashes trimmed are compared case-insensitively, so the
            // running folder is recognized however its path is written.
            string eigen = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
            // The kept fallback is the newest folder that is older than this build, has been
            // started, and is not the running folder; null when none qualifies.
            string beschermd = Directory.GetDirectories(root, "app-*")
                .Where(d => AppMap.IsMatch(Path.GetFileName(d))
                    && String.CompareOrdinal(Path.GetFileName(d).Substring(4), Bouw.Versie) < 0
                    && File.Exists(Path.Combine(d, ".gestart"))
                    && !String.Equals(Path.GetFullPath(d).TrimEnd('\\'), eigen,
                        StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                .FirstOrDefault();
            foreach (string dir in Directory.GetDirectories(root, "app-*"))
            {
                if (String.Equals(Path.GetFullPath(dir).TrimEnd('\\'), eigen,
                        StringComparison.OrdinalIgnoreCase) || dir == beschermd) continue;
                string naam = Path.GetFileName(dir);
                // *.bezig is an interrupted download directory; older versions
                // may never pile up.
                bool bezig = naam.EndsWith(".bezig", StringComparison.Ordinal);
                bool oud = AppMap.IsMatch(naam)
                    && String.CompareOrdinal(naam.Substring(4), Bouw.Versie) < 0;
                // Folders newer than this build and unknown app-* names are left alone; a failed
                // delete is logged and cleanup goes on.
                if (!bezig && !oud) continue;
                try { Directory.Delete(dir, true); }
                catch (Exception ex) { Log.Schrijf("zelfupdate: opruimen " + naam + " " + ex.GetType().Name); }
            }
        }

        public async System.Threading.Tasks.Task<string> ControleerAsync()
        {
            string root = Root();
            if (root == null) return null;
            Opruimen(root);

            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromMinutes(5);
                http.DefaultRequestHeaders.UserAgent.ParseAdd("PelraRel/1.0");
                string wijzerData;
                using (var r = await http.GetAsync(cfg.DownloadBase + "/launcher/huidig.json"))
                {
                    // A 404 means no pointer is published, which counts as no update; any other
                    // error status throws.
                    if (r.StatusCode == HttpStatusCode.NotFound) return null;
                    r.EnsureSuccessStatusCode();
                    wijzerData = await r.Content.ReadAsStringAsync();
                }
                long t;
                List<Dictionary<string, object>> bestanden;
                string versie = LeesWijzer(wijzerData, out t, out bestanden);
                if (versie == null) { Log.Schrijf("zelfupdate: wijzer niet (correct) ondertekend"); return null; }
                // Only a strictly newer version goes on; the same or an older version returns
                // null.
                if (String.CompareOrdinal(versie, Bouw.Versie) <= 0) return null;
                // A verified pointer remembers its freshness time. Accepting an
                // older one could reinstall a known-broken build.
                long hoog = 0;
                // A missing or unreadable freshness file leaves the bound at 0, so the first
                // verified pointer is always accepted.
                try { hoog = Int64.Parse(File.ReadAllText(Config.Data("launcher_wijzer.txt")).Trim()); } catch (Exception) { }
                // An equal freshness value is accepted; only a strictly older one is refused.
                if (t < hoog) { Log.Schrijf("zelfupdate: oudere wijzer geweigerd (" + versie + ")"); return null; }
                // The bound is stored before the download, so a later pointer must be at least
                // this fresh even if this download fails.
                File.WriteAllText(Config.Data("launcher_wijzer.txt"), t.ToString());

                string doel = Path.Combine(root, "app-" + versie);
                // A folder that already holds ".klaar" was staged by an earlier run and is not
                // downloaded again.
                if (File.Exists(Path.Combine(doel, ".klaar"))) return versie;
                string bezig = doel + ".bezig";
                if (Directory.Exists(bezig)) Directory.Delete(bezig, true);
                Directory.CreateDirectory(bezig);
                foreach (Dictionary<string, object> bestand in bestanden)
                {
                    string rel = (string)bestand["p"];
                    // Each path segment is escaped on its own so the '/' separators stay in the
                    // URL.
                    byte[] data = await http.GetByteArrayAsync(cfg.DownloadBase + "/launcher/" + versie + "/" +
                                   String.Join("/", rel.Split('/').Select(Uri.EscapeDataString)));
                    // Size and lowercase hex hash must both match the pointer entry; a mismatch
                    // throws and leaves the ".bezig" folder for Opruimen to delete later.
                    if (data.Length != Convert.ToInt64(bestand["s"]) || Hex(data) != (string)bestand["h"])
                        throw new InvalidDataException("launcherbestand klopt niet: " + rel);
                    string pad = Path.Combine(bezig, rel.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(pad));
                    File.WriteAllBytes(pad, data);
                }
                // ".klaar" is written only after every file checks out and the executable is
                // present, and the rename comes last so the final folder name only appears once
                // staging is complete.
                if (!File.Exists(Path.Combine(bezig, "PelraRel.exe"))) throw new InvalidDataException("launcher zonder exe");
                File.WriteAllText(Path.Combine(bezig, ".klaar"), versie);
                if (Directory.Exists(doel)) Directory.Delete(doel, true);
                Directory.Move(bezig, doel);
                Log.Schrijf("zelfupdate: launcher " + versie + " klaar voor de volgende start");
                return versie;
            }
        }

        /// <summary>
        /// Returns the version only for a signed, well-formed pointer; callers should use the out
        /// values only when the result is not null.
        /// </summary>
        private string LeesWijzer(string tekst, out long t, out List<Dictionary<string, object>> bestanden)
        {
            t = 0;
            bestanden = null;
            try
            {
                var w = json.Deserialize<Dictionary<string, object>>(tekst);
                // The signature covers the raw base64-decoded payload bytes, so those exact bytes
                // are verified before they are parsed as JSON.
                if (w["schema"] as string != "obvetro.launcher.wijzer.v1") return null;
                byte[] data = Convert.FromBase64String((string)w["wijzer"]);
                // The launcher key is used when it is set, otherwise the BlokjesPubliek key; with
                // neither key set every pointer is rejected.
                string sleutel = String.IsNullOrEmpty(cfg.LauncherPubliek)
                    ? cfg.BlokjesPubliek : cfg.LauncherPubliek;
                if (String.IsNullOrEmpty(sleutel) || !ObvetroBlokjes.Verify(data, Convert.FromBase64String((string)w["sig"]), sleutel))
                    return null;
                var m = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                string versie = m["versie"] as string;
                if (m["schema"] as string != "obvetro.launcher.v1" || versie == null
                    || !Regex.IsMatch(versie, @"^\d{8}-\d{6}$")) return null;
                t = Convert.ToInt64(m["t"]);
                bestanden = ((System.Collections.ArrayList)m["bestanden"])
                    .Cast<Dictionary<string, object>>().ToList();
                // Requires a positive freshness value and 1 to 2000 file entries, each passing
                // GeldigBestand; any exception along the way also gives null.
                if (t <= 0 || bestanden.Count == 0 || bestanden.Count > 2000) return null;
                if (!bestanden.All(GeldigBestand)) return null;
                return versie;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Een regel van een wijzer; de spelwijzer van de Updater volgt dezelfde regels.</summary>
        internal static bool GeldigBestand(Dictionary<string, object> b)
        {
            string p = b["p"] as string;
            // A path may not be empty, longer than 200 characters, contain "..", ':' or '\\', or
            // start with '/', and may use only letters, digits, space, '.', '_', '/' and '-';
            // "data/x.dll" passes, "../x" fails. The hash must be 64 lowercase hex digits and the
            // size must not be negative.
            return !(String.IsNullOrEmpty(p) || p.Length > 200 || p.Contains("..")
                || p.StartsWith("/") || p.Contains(":") || p.Contains("\\")
                || !Regex.IsMatch(p, @"^[A-Za-z0-9 ._/-]+$")
                || !Regex.IsMatch(b["h"] as string ?? "", "^[0-9a-f]{64}$")
                || Convert.ToInt64(b["s"]) < 0);
        }

        /// <summary>
        /// Lowercase hex, matching the format GeldigBestand requires, so plain string equality can
        /// compare hashes.
        /// </summary>
        private static string Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
                return String.Concat(sha.ComputeHash(data).Select(x => x.ToString("x2")));
        }
    }

    // Build version of this launcher.
    internal static class Bouw
    {
        /// <summary>
        /// Same fixed-width format as the pointer version and the app folder suffix, which ordinal
        /// comparison depends on.
        /// </summary>
        public const string Versie = "20261102-171100";
    }
}
