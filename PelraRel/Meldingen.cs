using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PelraRel
{
    /// <summary>
    /// De foutmeldingen van de alfa. Meldingen uit het spel, crashes en
    /// meldingen over de launcher worden eerst als pakket in een wachtrij op
    /// schijf gezet en daarna naar de API verstuurd. Wat niet lukt blijft in
    /// de wachtrij staan voor een volgende ronde.
    /// </summary>
    sealed class Meldingen
    {
        readonly Config cfg;
        readonly Auth auth;
        readonly string reportRoot;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1 << 20 };
        int bezig;

        // Dezelfde grenzen als de server erkent. Zwaarder pakket wordt niet
        // verstuurd maar verkleind of weggelaten.
        const long MaxShot = 3500000, MaxDump = 8000000, MaxCtx = 500000, MaxLog = 1500000;
        static readonly string[,] Velden = {
            { "shot", "shot.png", "image/png" },
            { "log", "log.txt", "text/plain" },
            { "dump", "crash.dmp", "application/octet-stream" },
            { "context", "context.xml", "text/xml" },
        };

        /// <summary>Zoekwoorden in een crashdump, met de tekens waarop de waarde erachter eindigt.</summary>
        static readonly string[][] DumpVelden = { // het profielpad bevat de gebruikersnaam
            new[] { "\\users\\", "\\/" }, new[] { "/users/", "\\/" },
            // woorden waarmee de motor zijn inloggegevens benoemt
            new[] { "<machineid>", "<" }, new[] { "<loginid>", "<" }, new[] { "<epicaccountid>", "<" },
            new[] { "<username>", "<" }, new[] { "<computername>", "<" },
        };

        /// <summary>Het aantal meldingen dat nu in de wachtrij staat.</summary>
        public int InWachtrij { get; private set; }

        public Meldingen(Config c, Auth a, string profile = "primary")
        {
            cfg = c;
            auth = a;
            // Only "primary" or a 32-character lowercase hex name is accepted, so the profile can
            // never carry path separators or ".." into the report folder path.
            if (profile != "primary" && !Regex.IsMatch(profile ?? "", "^[a-f0-9]{32}$")) throw new ArgumentException("Invalid report profile");
            reportRoot = profile == "primary" ? "meldingen" : Path.Combine("accounts", profile, "meldingen");
            try // achterblijvers van een pakket waarvan het inpakken in het begin werd onderbroken
            {
                foreach (var map in Directory.GetDirectories(Map("wachtrij")))
                {
                    // Folders ending in ".bezig" or ".weg" are never sent; only those untouched
                    // for more than an hour are removed, so a package still being written by
                    // another pass is left alone.
                    if ((map.EndsWith(".bezig") || map.EndsWith(".weg")) && Oud(map, 60)) WisMap(map);
                }
            }
            catch { }
            Tel();
        }

        /// <summary>Een gelukte start ook melden, in plaats van alleen een crash.</summary>
        public bool AltijdCrash
        {
            get { return File.Exists(Config.Data(Path.Combine("meldingen", "altijd_crash"))); }
            set
            {
                var p = Config.Data(Path.Combine("meldingen", "altijd_crash"));
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                if (value) File.WriteAllText(p, "1"); else if (File.Exists(p)) File.Delete(p);
            }
        }

        /// <summary>Een ronde melden: eerst de inbox inpakken, dan versturen.</summary>
        public async Task RondeAsync()
        {
            // Only one round runs at a time: a second call while one is busy returns at once
            // instead of waiting, so two rounds never upload the same package twice.
            if (Interlocked.Exchange(ref bezig, 1) == 1) return;
            try
            {
                // A failure while packing the inbox is logged and the round carries on, so
                // packages already queued are still sent.
                try { InboxInpakken(); } catch (Exception x) { Log.Schrijf("meldingen inbox: " + x.GetType().Name); }
                var verzonden = await VerstuurAsync();
                if (verzonden > 0 && Verzonden != null) Verzonden(verzonden);
            }
            catch (Exception x) { Log.Schrijf("meldingen: " + x.GetType().Name + " " + x.Message); }
            finally { Tel(); Interlocked.Exchange(ref bezig, 0); }
        }

        /// <summary>Meldt dat er pakketten zijn verstuurd.</summary>
        public event Action<int> Verzonden;

        #region mappen

        /// <summary>Meldingen die door de speler zelf zijn ingediend.</summary>
        public static string Inbox
        {
            get
            {
                var pad = Config.Data(Path.Combine("meldingen", "inbox"));
                Directory.CreateDirectory(pad);
                return pad;
            }
        }

        public string InboxPath { get { return Map("inbox"); } }
        string ReportPath(string naam) { return Config.Data(Path.Combine(reportRoot, naam)); }
        string Map(string naam) { var p = ReportPath(naam); Directory.CreateDirectory(p); return p; }

        IEnumerable<string> Pakketten()
        {
            return Directory.GetDirectories(Map("wachtrij"))
                .Where(x => !x.EndsWith(".bezig") && !x.EndsWith(".weg"));
        }

        void Tel()
        {
            try { InWachtrij = Pakketten().Count(); }
            catch { InWachtrij = 0; }
        }
        #endregion

        #region meldingen uit het spel

        /// <summary>
        /// Pakt de meldingen in die het spel zelf in de inbox heeft
        /// achtergelaten.
        /// </summary>
        void InboxInpakken()
        {
            foreach (var map in Directory.GetDirectories(InboxPath))
            {
                var metaPad = Path.Combine(map, "melding.json");
                if (!File.Exists(metaPad))
                {
                    if (Oud(map, 30)) WisMap(map);
                    continue;
                }
                Dictionary<string, object> melding;
                try { melding = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(metaPad)); }
                catch { if (Oud(map, 30)) WisMap(map); continue; }

                // een melding die nog niet klaar is krijgt een half uur de tijd
                object af;
                // A report without "klaar" set to true is skipped until its folder is older than
                // 30 minutes; after that it is packed as it stands.
                if (!(melding.TryGetValue("klaar", out af) && af is bool && (bool)af) && !Oud(map, 30)) continue;

                var meta = Basis("bug", Tekst(melding, "versie"), Tekst(melding, "tekst"), "");
                // de plek van de speler in het spel
                foreach (var veld in new[] { "gebied", "mirror", "x", "y" })
                {
                    object waarde;
                    // Convert.ToInt32 throws on a non-numeric value; the exception leaves
                    // InboxInpakken and is logged by RondeAsync, so the remaining inbox folders
                    // wait for the next round.
                    if (melding.TryGetValue(veld, out waarde) && waarde != null) meta[veld == "gebied" ? "area" : veld] = Convert.ToInt32(waarde);
                }
                object fps;
                if (melding.TryGetValue("fps", out fps) && fps != null) meta["fps"] = Convert.ToString(fps);
                var bestanden = new Dictionary<string, byte[]>();
                var shot = Path.Combine(map, "shot.png");
                var foto = Verklein(shot);
                if (foto != null) bestanden["shot"] = foto;
                var glog = Path.Combine(map, "log.txt");
                // Only the last 400 lines of the game log are sent, and only after scrubbing.
                if (File.Exists(glog)) bestanden["log"] = Encoding.UTF8.GetBytes(Schoon(Staart(glog, 400)));

                Pak(meta, bestanden);
                // The inbox folder is removed only after Pak has finished, so a failed Pak keeps
                // the report for the next round.
                WisMap(map);
                Log.Schrijf("melding uit het spel ingepakt");
            }
        }
        #endregion

        #region crashes

        /// <summary>
        /// Zoekt na het einde van het spel de crashmap die bij deze start hoort
        /// en bepaalt uit het spellog de reden van een mislukte start. Geeft
        /// null bij een gewone sluiting.
        /// </summary>
        // userDir is het spelboomwortelpad van het profiel dat net is gestart;
        // null is de spelmap van de installatie.
        public Crash ZoekCrash(DateTime start, int exitCode, string spelLog, string versie, string held, bool verbonden = true, string userDir = null)
        {
            string map = null;
            // With userDir null the crash folder is looked up under the installation's game tree;
            // otherwise under the profile's own tree.
            var crashRoot = userDir == null ? Path.Combine(cfg.InstallDir, "spel", "ObvetroFABLE", "Saved", "Crashes") : Path.Combine(userDir, "Saved", "Crashes");
            try
            {
                var gezien = Gezien();
                // Gezien houdt de basisnamen bij, zodat hetzelfde gemelde
                // mapje niet opnieuw wordt ingepakt.
                if (Directory.Exists(crashRoot))
                    map = Directory.GetDirectories(crashRoot)
                        .Where(x => !gezien.Contains(Path.GetFileName(x)))
                        .Where(x => Directory.GetLastWriteTimeUtc(x) >= start.ToUniversalTime().AddSeconds(-5))
                        .OrderByDescending(Directory.GetLastWriteTimeUtc)
                        .FirstOrDefault();
            }
            catch (Exception x) { Log.Schrijf("crashmap: " + x.GetType().Name); }

            // De reden uit het spellog van het net gestarte proces.
            var einde = File.Exists(spelLog ?? "") ? Staart(spelLog, 60) : "";
            var paniek = einde.Contains("Critical error");
            var afgesloten = einde.Contains("LogExit: Exiting."); // dan is het geen mislukte start
            var reden = Startfout.Lees(Startfout.LeesLog(spelLog), exitCode, verbonden, DateTime.Now - start);

            // With a crash folder present, "unknown" adds nothing, so the reason is dropped and
            // the crash is reported as an ordinary one.
            if (reden == "unknown" && map != null) reden = null; // een gewone crash, geen oorzaak gevonden
            // No crash folder, no reason, no "Critical error", and either exit code 0 or a clean
            // "LogExit" line: a normal close, and nothing is reported.
            if (map == null && reden == null && !paniek && (exitCode == 0 || afgesloten)) return null; // gewone sluiting
            return new Crash { Map = map, ExitCode = exitCode, SpelLog = spelLog,
                               Versie = versie, Held = held, Reden = reden,
                               Gpu = reden == "gpu_sm6" ? Gpu(spelLog) : "" };
        }

        string GezienPad { get { Directory.CreateDirectory(Config.Data(reportRoot)); return ReportPath("crashes_gezien.txt"); } }

        HashSet<string> Gezien()
        {
            try { return new HashSet<string>(File.ReadAllLines(GezienPad).Where(x => x.Length > 0)); }
            catch { return new HashSet<string>(); }
        }

        /// <summary>Een crashmap die is afgehandeld: de lijst houdt hem bij, zodat hij niet opnieuw wordt gevonden.</summary>
        public void Negeer(Crash c)
        {
            if (c == null || c.Map == null) return;
            try
            {
                var lijst = Gezien().ToList();
                lijst.Add(Path.GetFileName(c.Map));
                // Only the last 200 names are kept. A folder dropped from the list is still too
                // old for the start-time filter in ZoekCrash, so it is not found again.
                File.WriteAllLines(GezienPad, lijst.Skip(Math.Max(0, lijst.Count - 200)));
            }
            catch (Exception x) { Log.Schrijf("crashlijst: " + x.GetType().Name); }
        }

        /// <summary>Een crashmelding inpakken, met crashmap en logboeken.</summary>
        public void PakCrash(Crash c, string tekst)
        {
            // The crash folder is marked as seen before packing; if packing fails it is still not
            // offered again.
            Negeer(c);
            var meta = Basis("crash", c.Versie, tekst, c.Held);
            meta["exit_code"] = c.ExitCode.ToString();
            var gpu = string.IsNullOrEmpty(c.Gpu) ? Gpu(c.SpelLog) : c.Gpu;
            if (gpu != "") meta["gpu"] = gpu;

            var bestanden = new Dictionary<string, byte[]>();
            if (c.Map != null)
            {
                var context = Path.Combine(c.Map, "CrashContext.runtime-xml");
                // Context and dump files over their size limits are left out, not cut short; the
                // rest of the report is still sent.
                if (File.Exists(context) && new FileInfo(context).Length <= MaxCtx) bestanden["context"] = Encoding.UTF8.GetBytes(Schoon(File.ReadAllText(context)));
                var dump = Directory.GetFiles(c.Map, "*.dmp").FirstOrDefault();
                if (dump != null && new FileInfo(dump).Length <= MaxDump)
                {
                    bestanden["dump"] = SchoonDump(File.ReadAllBytes(dump));
                }
            }

            var tekstlog = new StringBuilder();
            if (c.Reden != null)
            {
                tekstlog.Append("--- launcher: the game did not start, reason: ").Append(c.Reden).Append(" ---\n");
                if (File.Exists(Log.Pad ?? "")) tekstlog.Append(Staart(Log.Pad, 80)).Append("\n--- end of the game log ---\n");
            }
            if (File.Exists(c.SpelLog ?? "")) tekstlog.Append(Staart(c.SpelLog, 500));
            if (tekstlog.Length > 0) bestanden["log"] = Encoding.UTF8.GetBytes(Schoon(tekstlog.ToString()));

            Pak(meta, bestanden);
            Log.Schrijf("crashmelding ingepakt (code " + c.ExitCode + (c.Map != null ? ", met crashmap" : "") + ")");
        }

        /// <summary>Een melding over de launcher zelf, met het launcherlog en het laatste spellog.</summary>
        public void PakBug(string tekst, string versie, string spelLog, string held)
        {
            var meta = Basis("launcher", versie, tekst, held);
            var tekstlog = new StringBuilder();
            if (File.Exists(Log.Pad)) tekstlog.Append(Staart(Log.Pad, 300));
            if (File.Exists(spelLog ?? "")) tekstlog.Append("\n--- end of the last game log ---\n").Append(Staart(spelLog, 200));
            var gpu = Gpu(spelLog);
            if (gpu != "") meta["gpu"] = gpu;
            Pak(meta, tekstlog.Length > 0 ? new Dictionary<string, byte[]> { { "log", Encoding.UTF8.GetBytes(Schoon(tekstlog.ToString())) } } : new Dictionary<string, byte[]>());
        }

        /// <summary>Alles wat bij elke melding hoort.</summary>
        Dictionary<string, object> Basis(string soort, string versie, string tekst, string held)
        {
            var meta = new Dictionary<string, object> {
                { "kind", soort },
                { "realm", cfg.Kanaal },
                { "os", Os() },
                { "launcher", Bouw.Versie },
                // Het lokale tijdstip van de melding.
                { "when", DateTime.Now.ToString("yyyy-MM-dd HH:mm") },
            };
            if (Regex.IsMatch(versie ?? "", @"^[0-9A-Za-z._-]{1,40}$")) meta["version"] = versie;
            if (!string.IsNullOrWhiteSpace(tekst)) meta["text"] = tekst.Length > 2000 ? tekst.Substring(0, 2000) : tekst;
            if (!string.IsNullOrWhiteSpace(held)) meta["character"] = held;
            return meta;
        }

        /// <summary>Een pakket vormen; de wachtrij op schijf is het bewijs dat hij komt.</summary>
        void Pak(Dictionary<string, object> meta, Dictionary<string, byte[]> bestanden)
        {
            // The timestamp prefix makes folder names sort by creation time, which VerstuurAsync
            // relies on for sending order; the six hex characters keep two packages from the same
            // millisecond apart.
            var uiteindelijk = Path.Combine(Map("wachtrij"), DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // The package is written under ".bezig" and renamed only when complete, so Pakketten
            // never lists a half-written package.
            var map = uiteindelijk + ".bezig";
            Directory.CreateDirectory(map);
            File.WriteAllText(Path.Combine(map, "meta.json"), json.Serialize(meta), new UTF8Encoding(false));
            for (var i = 0; i < Velden.GetLength(0); i++)
            {
                byte[] inhoud;
                if (bestanden.TryGetValue(Velden[i, 0], out inhoud)) File.WriteAllBytes(Path.Combine(map, Velden[i, 1]), inhoud);
            }
            // Only a hash of the trimmed, lowercased e-mail is stored, so on a shared PC packages
            // can be matched to an account without storing the address.
            if (!string.IsNullOrEmpty(auth.Email)) File.WriteAllText(Path.Combine(map, "eigenaar"), Hash(auth.Email));
            Directory.Move(map, uiteindelijk);
            Tel();
        }

        static string Hash(string email)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant()))
                    .Select(x => x.ToString("x2")));
        }

        // Een weigering met reden in het logbestand
        void Weiger(string d, string reden) { Log.Schrijf("melding geweigerd (" + reden + "): " + Path.GetFileName(d)); var doel = Path.Combine(Map("geweigerd"), Path.GetFileName(d)); try { Directory.Move(d, doel); } catch { WisMap(d); } foreach (var oud in Directory.GetDirectories(Map("geweigerd")).OrderByDescending(x => x).Skip(10)) WisMap(oud); }
        #endregion

        #region versturen

        /// <summary>Alle pakketten versturen. Geeft het aantal verzonden terug.</summary>
        async Task<int> VerstuurAsync()
        {
            var verzonden = 0;
            // Oldest first, because the loop stops at the first temporary failure, so the order
            // decides which packages wait.
            foreach (var map in Pakketten().OrderBy(x => x).ToList())
            {
                // Zonder meta.json is het geen volledig pakket.
                if (!File.Exists(Path.Combine(map, "meta.json"))) { Weiger(map, "geen meta"); continue; }
                // mogelijk achtergelaten door een ander account op deze pc
                var eigenaar = Path.Combine(map, "eigenaar");
                // A package owned by another account is skipped and left queued, not rejected, so
                // that account can still send it later.
                if (File.Exists(eigenaar) && !string.IsNullOrEmpty(auth.Email) && File.ReadAllText(eigenaar).Trim() != Hash(auth.Email)) continue;

                int code;
                // A factory is passed instead of content so each attempt builds a fresh multipart
                // body; the content is not reused after it has been sent.
                try { code = await auth.UploadAsync("/api/v1/reports", () => Inhoud(map)); }
                catch (IOException x) { Weiger(map, x.GetType().Name); continue; }
                catch (UnauthorizedAccessException x) { Weiger(map, x.GetType().Name); continue; }
                if (code == 201) { WisMap(map); verzonden++; continue; }
                // 400 and 413 are final answers from the server; retrying the same package would
                // fail again.
                if (code == 400 || code == 413) { Weiger(map, code.ToString()); continue; }
                // een definitieve serverfout telt niet in het oneindige: na 30 keer weg
                if (code >= 500 && code != 503 && code != 504)
                {
                    var poging = Path.Combine(map, "pogingen");
                    var n = 0;
                    try { int.TryParse(File.ReadAllText(poging), out n); } catch { }
                    File.WriteAllText(poging, (n + 1).ToString());
                    // With n read as 29, this is the 30th failure and the package is moved to the
                    // rejected folder.
                    if (n + 1 >= 30) { Weiger(map, "30x " + code); continue; }
                }
                Log.Schrijf("melding later opnieuw (" + code + ")");
                break; // zonder netwerk heeft het geen zin de rest ook te proberen
            }
            if (verzonden > 0) Log.Schrijf(verzonden + " melding(en) verzonden");
            return verzonden;
        }

        /// <summary>De inhoud opnieuw opbouwen: bij een tweede poging zijn streams al gebruikt.</summary>
        HttpContent Inhoud(string map)
        {
            var meta = File.ReadAllText(Path.Combine(map, "meta.json"));
            var delen = new MultipartFormDataContent();
            delen.Add(new StringContent(meta, Encoding.UTF8), "meta");
            for (var i = 0; i < Velden.GetLength(0); i++)
            {
                var pad = Path.Combine(map, Velden[i, 1]);
                if (!File.Exists(pad)) continue;
                var deel = new ByteArrayContent(File.ReadAllBytes(pad));
                deel.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(Velden[i, 2]);
                delen.Add(deel, Velden[i, 0], Velden[i, 1]);
            }
            return delen;
        }
        #endregion

        #region invoer

        static string Tekst(Dictionary<string, object> m, string k)
        {
            object v;
            return m.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }

        static bool Oud(string map, int minuten)
        {
            // A folder whose time cannot be read counts as old, so damaged leftovers still get
            // cleaned up.
            try { return (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(map)).TotalMinutes > minuten; }
            catch { return true; }
        }

        static void WisMap(string d)
        {
            // De map eerst hernoemen: wie hem een seconde later tegenkomt ziet
            // dan geen pakket meer, in plaats van een halfverwijderd pakket
            // met een ontbrekende meta.json dat eindeloos mislukt.
            var weg = d.EndsWith(".weg") ? d : d + ".weg";
            // If the rename fails, the original path is deleted directly.
            try { if (weg != d) Directory.Move(d, weg); } catch { weg = d; }
            try { Directory.Delete(weg, true); }
            catch (Exception x) { Log.Schrijf("meldingmap wissen: " + x.GetType().Name); }
        }
        #endregion

        #region inhoud

        /// <summary>De laatste regels van een logbestand, zonder het te blokkeren terwijl het wordt geschreven.</summary>
        public static string Staart(string pad, int regels)
        {
            try
            {
                using (var s = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // At most the last MaxLog bytes are read, so a large log does not fill memory.
                    // The seek can land in the middle of a UTF-8 character, which may garble the
                    // first line.
                    var start = Math.Max(0, s.Length - MaxLog);
                    s.Seek(start, SeekOrigin.Begin);
                    using (var r = new StreamReader(s, Encoding.UTF8))
                    {
                        var tekst = r.ReadToEnd().Replace("\r\n", "\n");
                        return string.Join("\n", tekst.Split('\n').Skip(Math.Max(0, tekst.Split('\n').Length - regels)));
                    }
                }
            }
            catch { return ""; }
        }

        /// <summary>Profielpad, gebruikers- en computernaam, inloggegevens en geheimen weghalen.</summary>
        public static string Schoon(string t)
        {
            var profiel = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The profile path is replaced in both slash forms, because logs use both.
            if (!string.IsNullOrEmpty(profiel)) t = t.Replace(profiel, "%USERPROFILE%").Replace(profiel.Replace('\\', '/'), "%USERPROFILE%");
            // De woorden waarmee de motor zijn inloggegevens benoemt: de inhoud gaat eruit
            t = Regex.Replace(t, "<(UserName|LoginId|MachineId|EpicAccountId|ComputerName|UserActivityHint)>[^<]*</\\1>", "<$1></$1>");
            // Windows-gebruikersnaam en computernaam, alleen bij een woordgrens
            foreach (var naam in new[] { Environment.UserName, Environment.MachineName })
            {
                // Names shorter than 3 characters are skipped; replacing them would damage
                // ordinary words in the log.
                if (string.IsNullOrEmpty(naam) || naam.Length < 3) continue;
                // The lookarounds replace only whole names, so a name that is part of a longer
                // identifier is kept.
                t = Regex.Replace(t, "(?i)(?<![A-Za-z0-9])" + Regex.Escape(naam) + "(?![A-Za-z0-9])", naam == Environment.MachineName ? "<pc>" : "<user>");
            }
            // This catches user folders under any drive letter, including those of other accounts,
            // not only the current profile path.
            t = Regex.Replace(t, @"(?i)([A-Z]:[\\/]Users[\\/])[^\\/\s""'<>]+", "$1<user>");
            t = Regex.Replace(t, @"(?i)\b(access_token|refresh_token|password|passwd|credential|ticket|ObvetroTicket|Authorization)(\s*[=:]\s*""?(?:(?:Bearer|Basic|Negotiate)\s+)?)[^\s""&,]+", "$1$2<removed>");
            return t;
        }

        /// <summary>
        /// De crashdump schoonmaken voordat hij naar de server gaat. Achter
        /// elk zoekwoord wordt de waarde overschreven met 'x', zowel als
        /// ASCII-tekst als als UTF-16-tekst, tot aan een eindteken.
        /// </summary>
        public static byte[] SchoonDump(byte[] d)
        {
            foreach (var veld in DumpVelden)
            {
                var woord = veld[0];
                var eindtekens = veld[1].ToCharArray();
                for (var stap = 1; stap <= 2; stap++)
                {
                    // stap 1 scans ASCII, stap 2 scans UTF-16LE, where each character is followed by
                    // a zero byte.
                    for (var i = 0; i + woord.Length * stap < d.Length; i++)
                    {
                        var goed = true;
                        for (var j = 0; j < woord.Length && goed; j++)
                            goed = char.ToLowerInvariant((char)d[i + j * stap]) == woord[j] && (stap == 1 || d[i + j * stap + 1] == 0);
                        if (!goed) continue;
                        var m = i + woord.Length * stap;
                        // At most 128 characters after a search word are overwritten. The
                        // overwrite stops at an end character or a control character, so no binary
                        // data is damaged.
                        for (var n = 0; n < 128 && m + stap - 1 < d.Length; n++, m += stap)
                        {
                            var teken = stap == 1 ? d[m] : d[m] | (d[m + 1] << 8);
                            if (Array.IndexOf(eindtekens, (char)teken) >= 0 || teken < 32) break;
                            d[m] = (byte)'x';
                            // The high byte is set to zero so the overwritten value stays valid
                            // UTF-16.
                            if (stap == 2) d[m + 1] = 0;
                        }
                    }
                }
            }
            return d;
        }

        /// <summary>Het schermbeeld; een te groot beeld wordt verkleind tot hoogstens 1600 px breed.</summary>
        static byte[] Verklein(string pad)
        {
            if (!File.Exists(pad)) return null;
            try
            {
                var ruw = File.ReadAllBytes(pad);
                using (var br = new MemoryStream(ruw))
                using (var beeld = Image.FromStream(br))
                {
                    // Returned unchanged only if small enough and at most 2560 px wide; otherwise
                    // it is scaled to 1600 px wide with the same aspect ratio.
                    if (ruw.Length <= MaxShot && beeld.Width <= 2560) return ruw;
                    var breedte = Math.Min(1600, beeld.Width);
                    // Example: 3840x2160 becomes 1600 wide and 2160*1600/3840 = 900 high.
                    var hoogte = (int)Math.Round(beeld.Height * (breedte / (double)beeld.Width));
                    using (var klein = new Bitmap(beeld, new Size(breedte, hoogte)))
                    using (var ms = new MemoryStream())
                    {
                        klein.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        // If the scaled image is still over MaxShot, no screenshot is sent at all.
                        return ms.Length <= MaxShot ? ms.ToArray() : null;
                    }
                }
            }
            catch { return null; }
        }
        static string os;
        static string Os()
        {
            if (os != null) return os;
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    var naam = Convert.ToString(k.GetValue("ProductName"));
                    var bouw = Convert.ToString(k.GetValue("CurrentBuild"));
                    int b;
                    // Windows 11 still reports "Windows 10" as ProductName, so build 22000 and
                    // later is renamed here.
                    if (int.TryParse(bouw, out b) && b >= 22000) naam = naam.Replace("Windows 10", "Windows 11");
                    os = (naam + " " + bouw).Trim();
                }
            }
            catch { os = Environment.OSVersion.VersionString; }
            return os;
        }

        /// <summary>
        /// De GPU uit het begin van het spellog: de eerste regel met de
        /// gekozen of gevonden D3D12-adapter.
        /// </summary>
        internal static string Gpu(string spelLog)
        {
            if (!File.Exists(spelLog ?? "")) return "";
            try
            {
                using (var s = new FileStream(spelLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(s))
                {
                    string regel;
                    var aantal = 0;
                    // Only the first 4000 lines are searched; the adapter line appears early in
                    // the log.
                    while ((regel = r.ReadLine()) != null && aantal++ < 4000)
                    {
                        // The name ends at "(VendorId" or at the end of the line; the adapter Id
                        // is skipped.
                        var m = Regex.Match(regel, @"(?:Chosen D3D12 Adapter|Found D3D12 adapter \d+):?\s*(?:Id:\s*\d+\s*)?(.+?)\s*(?:\(VendorId|$)");
                        if (m.Success) return m.Groups[1].Value.Trim();
                    }
                }
            }
            catch { }
            return "";
        }
        #endregion
    }
}
