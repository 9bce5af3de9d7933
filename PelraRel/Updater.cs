/*
 * Installs, updates, resumes and moves the game from a signed manifest. BijwerkenAsync fetches
 * huidig.json and checks its RSA signature in LeesWijzer. WerkAsync then compares each listed file
 * with geinstalleerd.json and the file on disk. Files that are needed are fetched into the
 * download folder, either as a delta against the installed copy through a .cdc index or as a whole
 * file. Each one is SHA-256 checked before Installeer moves it into place and rewrites the list.
 * Progress lives in Interlocked and volatile fields that the form reads after each Veranderd
 * event. The bezig flag lets only one of BijwerkenAsync and Verplaats run at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PelraRel
{
    // Het spel installeren, bijwerken, nakijken, pauzeren, voorladen en verplaatsen.
    // Alles wat binnenkomt, staat eerst in _blokjes_download; pas als elk bestand
    // klopt met de ondertekende wijzer gaat het op zijn plaats.
    internal sealed class Updater
    {
        /// <summary>
        /// File names relative to the install root; Merk is written in the target folder during a
        /// move and holds the old folder path, and it is skipped when files are copied.
        /// </summary>
        private const string Geinstalleerd = "geinstalleerd.json", BezigJson = "blokjes_bezig.json",
                             DownloadMap = "_blokjes_download", Merk = ".verplaatsen";
        /// <summary>Missing ranges closer together than this are fetched as one request.</summary>
        private const long SamenVoegen = 64 * 1024;
        /// <summary>
        /// Fallback text from Tekst for any failure that is neither an UpdateFout nor an
        /// UnauthorizedAccessException.
        /// </summary>
        private const string NetFout = "The game files can't be downloaded right now. Check your connection and try again.";
        /// <summary>
        /// Shown when the manifest is unsigned or malformed, or when a downloaded file's hash does
        /// not match.
        /// </summary>
        private const string EchtFout = "The update could not be verified. Please try again later.";

        /// <summary>
        /// InstallDir is read afresh on each call, so after Verplaats or the confirm step every
        /// later operation uses the new folder.
        /// </summary>
        private readonly Config cfg;
        /// <summary>
        /// Raised limit so a large manifest or installed-file list still deserializes.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        /// <summary>Bytes per second, 0 = no limit. The form writes it with Interlocked.</summary>
        public long Limiet;
        /// <summary>
        /// When this returns true after a download, the files stay in the download folder as
        /// voorgeladen and are not installed.
        /// </summary>
        public Func<bool> SpelLoopt = () => false;
        /// <summary>
        /// When this returns true outside the confirm phase, BijwerkenAsync stops at "confirm" so
        /// the page can ask for a folder first.
        /// </summary>
        public Func<bool> VraagMap = () => false;
        /// <summary>
        /// Raised from whatever thread changed the state, often a threadpool thread, so handlers
        /// must marshal to the UI themselves; Meld logs and swallows their exceptions.
        /// </summary>
        public event Action Veranderd;

        /// <summary>
        /// Phases set in this class: checking, confirm, downloading, paused, error, ready, moving;
        /// volatile because the form reads them from another thread.
        /// </summary>
        private volatile string fase = "checking", versie = "", voorgeladen = "", fout;
        private volatile bool inStroom;
        /// <summary>
        /// Taken with CompareExchange by both BijwerkenAsync and Verplaats, so an update and a move
        /// can never overlap.
        /// </summary>
        private int bezig;                              // 1 zolang een controle, download of verplaatsing loopt
        /// <summary>
        /// Set only while BijwerkenAsync runs; Pauzeer cancels through it.
        /// </summary>
        private volatile CancellationTokenSource stopper;
        /// <summary>
        /// klaar/totaal are bytes in place versus the whole manifest; netKlaar/netTotaal are bytes
        /// actually received versus bytes expected over the network; nodigVrij is the full size of
        /// the files that still need fetching.
        /// </summary>
        private long klaar, totaal, snelheid, netKlaar, netTotaal, netSnelheid, nodigVrij;
        private readonly object meldSlot = new object();
        /// <summary>
        /// Guarded by meldSlot; all in milliseconds from Nu. meetKlaar and meetNet are the counters
        /// at the start of the current speed window.
        /// </summary>
        private long laatsteMelding, meetTijd, meetKlaar, meetNet;

        public string Fase { get { return fase; } }
        public bool Bezig { get { return Volatile.Read(ref bezig) != 0; } }
        public string Versie { get { return versie; } }
        public string Voorgeladen { get { return voorgeladen; } }
        public string Fout { get { return fout; } }
        public bool InStroom { get { return inStroom; } }
        /// <summary>
        /// Interlocked.Read keeps 64-bit reads whole, even in a 32-bit process.
        /// </summary>
        public long Klaar { get { return Interlocked.Read(ref klaar); } }
        public long Totaal { get { return Interlocked.Read(ref totaal); } }
        public long Snelheid { get { return Interlocked.Read(ref snelheid); } }
        public long NetKlaar { get { return Interlocked.Read(ref netKlaar); } }
        public long NetTotaal { get { return Interlocked.Read(ref netTotaal); } }
        public long NetSnelheid { get { return Interlocked.Read(ref netSnelheid); } }
        public long NodigVrij { get { return Interlocked.Read(ref nodigVrij); } }
        public bool EersteInstallatie
        {
            // Also true when the path cannot be checked, for example when InstallDir is invalid.
            get { try { return !File.Exists(Path.Combine(cfg.InstallDir, Geinstalleerd)); } catch (Exception) { return true; } }
        }

        public Updater(Config c)
        {
            cfg = c;
            // Empty when geinstalleerd.json is missing or unreadable, because LeesInstallatie then
            // returns a fresh Staat.
            versie = LeesInstallatie(cfg.InstallDir).Versie;
        }

        /// <summary>
        /// P is the relative path with '/' separators, S the size in bytes, and H the lowercase hex
        /// SHA-256 that Past compares.
        /// </summary>
        private sealed class Blok { public string P, H; public long S; }
        /// <summary>
        /// Keys are case-insensitive, so two listings of the same path with different casing count
        /// as one file.
        /// </summary>
        private sealed class Staat { public string Versie = ""; public Dictionary<string, Blok> Lijst = new Dictionary<string, Blok>(StringComparer.OrdinalIgnoreCase); }

        /// <summary>A failure with the text the page shows.</summary>
        private sealed class UpdateFout : Exception
        {
            public readonly string Tekst;
            /// <summary>
            /// Tekst goes to the page; the base message goes only to the launcher log.
            /// </summary>
            public UpdateFout(string tekst, string log) : base(log) { Tekst = tekst; }
        }

        // ---------- bijwerken ----------
        public async Task BijwerkenAsync(bool controleerAlles, bool stil)
        {
            // Eén tegelijk: een tweede aanroep keert meteen terug.
            if (Interlocked.CompareExchange(ref bezig, 1, 0) != 0) return;
            // Kept so that a silent run that fails leaves the page exactly as it was.
            string faseVoor = fase, foutVoor = fout;
            var stop = new CancellationTokenSource();
            // Published so Pauzeer can cancel this run; a new source per run means an earlier
            // pause never affects the next one.
            stopper = stop;
            // Tells the page that Bezig is now true before any network work starts.
            Meld();
            try
            {
                using (var http = MaakHttp())
                {
                    // The confirm phase skips this question, so the call made after the page
                    // confirms the folder goes on to install. The early return still passes
                    // through finally, which clears bezig.
                    if (fase != "confirm" && VraagMap != null && VraagMap())
                    {
                        // Eerste installatie: de pagina vraagt eerst de map; de volgende aanroep installeert.
                        Zet("confirm");
                        return;
                    }
                    await WerkAsync(http, controleerAlles, stop.Token);
                    fout = null;
                }
            }
            catch (Exception) when (stop.IsCancellationRequested)
            {
                // Any exception counts as a pause once the token was cancelled, even one that was
                // not caused by the cancel itself.
                Log.Schrijf("bijwerken: gepauzeerd");
                Zet("paused");
            }
            catch (Exception e)
            {
                // Silent failures are still logged, marked as stil, so background problems remain
                // traceable.
                Log.Schrijf("bijwerken: " + e.GetType().Name + " " + e.Message + (stil ? " (stil)" : ""));
                // Stil (achtergrond, tijdens het spel): fase en foutmelding blijven zoals ze waren.
                if (stil) { fout = foutVoor; Zet(faseVoor); }
                else { fout = Tekst(e); Zet("error"); }
            }
            finally
            {
                // Runs on every exit path, including confirm, pause and error, so bezig is always
                // released and the page is told about it.
                inStroom = false;
                stopper = null;
                Volatile.Write(ref bezig, 0);
                Meld();
            }
        }

        public void Pauzeer()
        {
            var s = stopper;
            // Only the download phase can be paused; during checking or installing this call does
            // nothing.
            if (s == null || fase != "downloading") return;
            Log.Schrijf("bijwerken: pauzeren gevraagd");
            // Op de threadpool: het afbreken sluit open antwoorden, en dat hoort niet op de UI-thread.
            Task.Run(() => { try { s.Cancel(); } catch (Exception e) { Log.Schrijf("pauzeren: " + e.GetType().Name); } });
        }

        public void ZetKlaarVoorProef(string v)
        {
            // An empty argument keeps the current version and only switches the phase to ready.
            if (!String.IsNullOrEmpty(v)) versie = v;
            Zet("ready");
        }

        private async Task WerkAsync(HttpClient http, bool alles, CancellationToken stop)
        {
            // dl is the staging folder for all downloads; nothing outside it changes until
            // Installeer.
            string root = cfg.InstallDir, dl = Path.Combine(root, DownloadMap);
            // Throws UpdateFout when the channel has no build or the manifest is not correctly
            // signed.
            var w = await HaalWijzerAsync(http, stop);
            var oud = LeesInstallatie(root);
            // bezigVersie is null when there is no interrupted download, and "" when one exists
            // without a readable version; either way the staged files count only if it matches the
            // new version.
            var (bezigVersie, klaarLijst) = LeesBezig(root);
            // Resten van een andere versie tellen niet mee.
            if (bezigVersie != null && bezigVersie != w.Key) { Ruim(root); bezigVersie = null; }
            // Paths already obtained for this version. The download tasks share this set and lock
            // it before adding to it.
            var gehaald = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var nodig = new List<Blok>();
            foreach (var b in w.Value)
            {
                stop.ThrowIfCancellationRequested();
                // Checked for a file that was already moved into place before an install was
                // interrupted.
                string doel = Pad(root, b.P);
                // Al binnen voor deze versie: in de downloadmap, of al op zijn plaats gezet
                // door een onderbroken installatie.
                if (bezigVersie != null && klaarLijst.Contains(b.P) && (Past(Pad(dl, b.P), b, alles) || Past(doel, b, true)))
                { gehaald.Add(b.P); continue; }
                Blok o;
                // A file is skipped only if it is listed in the old state with the same size and
                // hash. Past then checks the size, plus the hash when alles is set. Example: a
                // listed 4 GB file with the right length and alles false is never hashed.
                bool gelijst = oud.Lijst.TryGetValue(b.P, out o) && o.S == b.S && o.H == b.H;
                if (!gelijst || !Past(doel, b, alles)) nodig.Add(b);
            }
            // The total covers every manifest file, so the progress bar starts part full when only
            // some files are needed.
            Interlocked.Exchange(ref totaal, w.Value.Sum(b => b.S));
            Interlocked.Exchange(ref nodigVrij, nodig.Sum(b => b.S));
            // Counts as up to date only if nothing needs fetching, nothing is staged, and the
            // installed version equals the signed one.
            if (nodig.Count == 0 && gehaald.Count == 0 && bezigVersie == null && oud.Versie == w.Key)
            {
                // Niets te doen
                Interlocked.Exchange(ref klaar, Totaal);
                versie = w.Key; voorgeladen = "";
                Zet("ready");
                return;
            }
            // A negative result skips the check. Example: needing 5,000,000,000 bytes with
            // 3,000,000,000 free gives "5.0 GB needed, 3.0 GB free". The need counts full file
            // sizes, even where a delta would fetch less.
            long vrij = Spelmap.Vrij(root);
            if (vrij >= 0 && vrij < NodigVrij)
                throw new UpdateFout("There is not enough free space on drive " + Spelmap.Schijf(root) + " (" + Gb(NodigVrij) + " needed, "
                    + Gb(vrij) + " free). Free up some space and try again.", "te weinig ruimte: " + vrij + " < " + NodigVrij);

            // With nothing to fetch but staged files or a different version, this goes straight to
            // installing.
            if (nodig.Count > 0)
            {
                Spelmap.Neem(root);
                Directory.CreateDirectory(dl);
                // Written before any byte arrives, so an interruption still records which version
                // the download folder belongs to.
                SchrijfBezig(root, w.Key, gehaald);
                // Example: a 10 GB manifest with 3 GB needed starts at 7 GB done.
                Interlocked.Exchange(ref klaar, Totaal - NodigVrij);
                Interlocked.Exchange(ref netKlaar, 0);
                Interlocked.Exchange(ref netTotaal, NodigVrij);
                Interlocked.Exchange(ref snelheid, 0); Interlocked.Exchange(ref netSnelheid, 0);
                // Starts a fresh speed window so the first reading does not include the files that
                // were already present.
                lock (meldSlot) { meetTijd = Nu(); meetKlaar = Klaar; meetNet = 0; }
                inStroom = true;
                Log.Schrijf("bijwerken: " + nodig.Count + " bestanden halen voor " + w.Key + " (" + NodigVrij + " bytes)");
                Zet("downloading");
                // Cancelled either by a pause, through the link, or by the first failing file,
                // which stops all the others.
                using (var mislukt = CancellationTokenSource.CreateLinkedTokenSource(stop))
                {
                    // One Ronde is shared by every file task, so the connection limit, the
                    // throttle and the local work limit apply to the whole update.
                    var c = new Ronde { Http = http, Versie = w.Key, Root = root, Dl = dl, Gehaald = gehaald, Stop = mislukt.Token };
                    Exception eerste = null;
                    // Every file task starts at once; the real concurrency is bounded by Verb for
                    // requests and Lokaal for building and hashing.
                    var taken = nodig.Select(async b =>
                    {
                        try { await HaalBestandAsync(c, b); }
                        catch (Exception e)
                        {
                            // De eerste echte fout stopt de rest.
                            if (!stop.IsCancellationRequested && !(e is OperationCanceledException && mislukt.IsCancellationRequested))
                                Interlocked.CompareExchange(ref eerste, e, null);
                            // Cancels the siblings and rethrows, so WhenAll sees this failure too.
                            mislukt.Cancel();
                            throw;
                        }
                    }).ToList();
                    // A pause wins first, then the first real error is rethrown, and otherwise
                    // whatever WhenAll threw.
                    try { await Task.WhenAll(taken); }
                    catch (Exception) { stop.ThrowIfCancellationRequested(); if (eerste != null) throw eerste; throw; }
                }
                // Left true if an exception escapes; the finally in BijwerkenAsync resets it.
                inStroom = false;
            }
            Interlocked.Exchange(ref klaar, Totaal);

            // Tijdens het spel: klaarzetten, het geïnstalleerde spel blijft speelbaar.
            if (SpelLoopt != null && SpelLoopt())
            {
                // The installed version stays untouched; a later run finds the staged files
                // through blokjes_bezig.json and installs them.
                voorgeladen = w.Key;
                Log.Schrijf("bijwerken: " + w.Key + " voorgeladen, het spel loopt");
                Zet("ready");
                return;
            }
            Installeer(root, w, oud);
            versie = w.Key; voorgeladen = "";
            // Nothing more is needed once the files are in place, so the page's space figure drops
            // to zero.
            Interlocked.Exchange(ref nodigVrij, 0);
            Log.Schrijf("bijwerken: versie " + w.Key + " geïnstalleerd");
            Zet("ready");
        }

        /// <summary>
        /// Order matters: new files are moved in first, files the new manifest drops are deleted
        /// next, the new list is written, and only then is the staging cleaned.
        /// </summary>
        private void Installeer(string root, KeyValuePair<string, List<Blok>> w, Staat oud)
        {
            string dl = Path.Combine(root, DownloadMap);
            foreach (var b in w.Value)
            {
                string van = Pad(dl, b.P);
                if (!File.Exists(van)) continue;   // al op zijn plaats, of was al goed
                string naar = Pad(root, b.P);
                Directory.CreateDirectory(Path.GetDirectoryName(naar));
                // File.Move does not overwrite, so the old copy is removed first.
                if (File.Exists(naar)) File.Delete(naar);
                File.Move(van, naar);
            }
            var nieuw = new HashSet<string>(w.Value.Select(b => b.P), StringComparer.OrdinalIgnoreCase);
            // Only paths from the old list are deleted, so files in the folder that were never
            // part of the game are left alone.
            foreach (string p in oud.Lijst.Keys.Where(p => !nieuw.Contains(p)))
            {
                try
                {
                    string pad = Pad(root, p);
                    // The loop below stops at the install root, because it requires each folder
                    // path to be longer than the root.
                    if (File.Exists(pad)) File.Delete(pad);
                    // Lege mappen erboven ook weg, tot aan de spelmap.
                    for (string map = Path.GetDirectoryName(pad); map != null && map.Length > root.TrimEnd('\\').Length
                         && Directory.Exists(map) && !Directory.EnumerateFileSystemEntries(map).Any(); map = Path.GetDirectoryName(map))
                        Directory.Delete(map);
                }
                catch (Exception e) { Log.Schrijf("bijwerken: oud bestand " + p + " niet weg: " + e.GetType().Name); }
            }
            // Als laatste: de lijst van wat er nu staat.
            WindowDisplay.Accept(Path.Combine(root, Geinstalleerd), json.Serialize(new Dictionary<string, object> { { "versie", w.Key },
                { "bestanden", w.Value.Select(b => new Dictionary<string, object> { { "p", b.P }, { "s", b.S }, { "h", b.H } }).ToList() } }));
            // Runs only after the new list is written; if that write throws, blokjes_bezig.json
            // and the staged files survive for the next run.
            Ruim(root);
        }

        // ---------- halen ----------
        private sealed class Ronde
        {
            /// <summary>
            /// Per-round settings; Stop is the linked token, so a single failure also ends the
            /// other transfers.
            /// </summary>
            public HttpClient Http; public string Versie, Root, Dl; public HashSet<string> Gehaald; public CancellationToken Stop;
            /// <summary>
            /// Every request waits on it before sending and hands back its slot in a finally block.
            /// </summary>
            public readonly Verbindingen Verb = new Verbindingen();
            /// <summary>
            /// Shared across transfers so Limiet is a limit for the whole download rather than for
            /// each connection.
            /// </summary>
            public readonly Smoor Smoor = new Smoor();
            public readonly SemaphoreSlim Lokaal = new SemaphoreSlim(2);   // Build en hashen: elk een venster van 64 MiB
            private readonly object slot = new object();
            /// <summary>
            /// Counts successful requests since the last change in the number of connections.
            /// </summary>
            private int goed;
            // Gaat het goed, dan meer verbindingen; een fout of weigering: minder.
            public void Goed()
            {
                // Example: after 8 successes in a row, Stap more connections open, as long as Max
                // is not exceeded; the counter then restarts.
                lock (slot) if (++goed >= 8 && Verb.Open + Verbindingen.Stap <= Verbindingen.Max) { goed = 0; Verb.Erbij(Verbindingen.Stap); }
            }
            public void Slecht()
            {
                // Never drops below 2 open. Example: with 3 open and Stap 4, n = min(4, 1) = 1
                // closes, leaving 2; with 2 open nothing closes.
                lock (slot) { goed = 0; int n = Math.Min(Verbindingen.Stap, Verb.Open - 2); if (n > 0) Verb.Minder(n); }
            }
        }

        private async Task HaalBestandAsync(Ronde c, Blok b)
        {
            // tijd is the staged copy; oud is the installed copy used as the delta source.
            string tijd = Pad(c.Dl, b.P), oud = Pad(c.Root, b.P);
            // Each path segment is escaped separately so the slashes survive. Example: "a b/c.pak"
            // becomes "a%20b/c.pak".
            string url = cfg.DownloadBase + "/blokjes/" + cfg.Kanaal + "/" + c.Versie + "/" + String.Join("/", b.P.Split('/').Select(Uri.EscapeDataString));
            Directory.CreateDirectory(Path.GetDirectoryName(tijd));
            // A delta is tried only when an installed copy exists; a false result falls back to
            // fetching the whole file.
            bool gelukt = File.Exists(oud) && await DeltaAsync(c, b, url, oud, tijd);
            if (!gelukt)
            {
                await HaalAsync(c, url, tijd, -1, -1, false, true);
                await c.Lokaal.WaitAsync(c.Stop);
                // Hashing runs off the request thread and under Lokaal, so at most two files are
                // hashed or rebuilt at once.
                try { gelukt = await Task.Run(() => Past(tijd, b, true)); } finally { c.Lokaal.Release(); }
                if (!gelukt) throw new UpdateFout(EchtFout, "bestand klopt niet: " + b.P);
            }
            // Locked because the tasks finish concurrently. Rewriting the record after each file
            // lets a resume skip it.
            lock (c.Gehaald) { c.Gehaald.Add(b.P); SchrijfBezig(c.Root, c.Versie, c.Gehaald); }
        }

        // Alleen de stukken halen die de geïnstalleerde kopie niet heeft. False: heel halen.
        private async Task<bool> DeltaAsync(Ronde c, Blok b, string url, string oud, string tijd)
        {
            string cdc = tijd + ".cdc";
            // The index counts toward network bytes only (telKlaar false); a 404 means the server
            // has no index, so the whole file is fetched.
            long n = await HaalAsync(c, url + ".cdc", cdc, -1, -1, true, false);
            if (n < 0) return false;   // geen index op de server
            // The index was not part of NodigVrij, so its size is added to the network total here.
            Interlocked.Add(ref netTotaal, n);
            long[] reeksen;
            await c.Lokaal.WaitAsync(c.Stop);
            // The result is read as flat pairs of inclusive byte offsets to fetch; SamenVoegen is
            // handed over to merge close ranges.
            try { reeksen = await Task.Run(() => ObvetroDelta.Build(oud, cdc, tijd, SamenVoegen, null)); }
            catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException)
            {
                Log.Schrijf("bijwerken: delta-index van " + b.P + " onbruikbaar: " + e.Message);
                return false;
            }
            finally { c.Lokaal.Release(); }
            long halen = 0;
            // Example: {0, 99, 1000, 1999} gives 100 + 1000 = 1100 bytes to fetch.
            for (int i = 0; i < reeksen.Length; i += 2) halen += reeksen[i + 1] - reeksen[i] + 1;
            // Bytes reused from the installed copy count as done straight away. Example: S = 10000
            // and halen = 1100 add 8900 to klaar and take 8900 from the network total.
            Interlocked.Add(ref klaar, b.S - halen);
            Interlocked.Add(ref netTotaal, halen - b.S);
            Voortgang();
            // Each range goes to its own .deelN file, fetched in parallel and counted into klaar
            // as it arrives.
            var delen = Enumerable.Range(0, reeksen.Length / 2).Select(i => HaalAsync(c, url, tijd + ".deel" + i, reeksen[2 * i], reeksen[2 * i + 1], false, true)).ToList();
            await Task.WhenAll(delen);
            bool goed;
            await c.Lokaal.WaitAsync(c.Stop);
            try
            {
                // Each part is filled into the staged file and then deleted, the index is deleted
                // too, and the whole result is hashed.
                goed = await Task.Run(() =>
                {
                    for (int i = 0; i < reeksen.Length / 2; i++)
                    {
                        ObvetroDelta.Fill(tijd, reeksen[2 * i], reeksen[2 * i + 1], tijd + ".deel" + i);
                        File.Delete(tijd + ".deel" + i);
                    }
                    File.Delete(cdc);
                    return Past(tijd, b, true);
                });
            }
            finally { c.Lokaal.Release(); }
            if (goed) return true;
            // Klopt de opgebouwde kopie niet, dan toch het hele bestand.
            Log.Schrijf("bijwerken: delta van " + b.P + " klopt niet, heel halen");
            // Undoes the delta accounting: klaar had gained S in total, and the network total
            // gains S for the full fetch while keeping the bytes already spent.
            Interlocked.Add(ref klaar, -b.S);
            Interlocked.Add(ref netTotaal, b.S);
            return false;
        }

        // Eén bestand of bereik naar pad, met drie pogingen. Geeft het aantal bytes, of -1 bij
        // een 404 als dat mag.
        private async Task<long> HaalAsync(Ronde c, string url, string pad, long van, long tot, bool mag404, bool telKlaar)
        {
            // At most three tries. Only an UpdateFout or the third failure escapes; a cancellation
            // is never caught here.
            for (int poging = 1; ; poging++)
            {
                // Counts this try's bytes so a failed try can take its partial progress back out
                // of the totals.
                var geteld = new long[1];
                try { return await EenKeerAsync(c, url, pad, van, tot, mag404, telKlaar, geteld); }
                catch (Exception e) when (!c.Stop.IsCancellationRequested)
                {
                    Interlocked.Add(ref netKlaar, -geteld[0]);
                    if (telKlaar) Interlocked.Add(ref klaar, -geteld[0]);
                    c.Slecht();
                    // An UpdateFout is rethrown at once because retrying cannot change it.
                    if (poging >= 3 || e is UpdateFout) throw;
                    Log.Schrijf("bijwerken: " + url + " poging " + poging + ": " + e.GetType().Name + " " + e.Message);
                }
                // Waits 1 s after the first failure and 2 s after the second; a pause during the
                // wait throws.
                await Task.Delay(TimeSpan.FromSeconds(poging), c.Stop);
            }
        }

        private async Task<long> EenKeerAsync(Ronde c, string url, string pad, long van, long tot, bool mag404, bool telKlaar, long[] geteld)
        {
            // Blocks until the shared limiter has a free connection; GeefTerug in finally returns
            // it on every path.
            await c.Verb.WachtAsync(c.Stop);
            try
            {
                using (var vraag = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // Both ends are inclusive, as in the HTTP Range header.
                    if (van >= 0) vraag.Headers.Range = new RangeHeaderValue(van, tot);
                    using (var r = await c.Http.SendAsync(vraag, HttpCompletionOption.ResponseHeadersRead, c.Stop))
                    {
                        // A 404 that the caller allows counts as a successful request for the
                        // connection count.
                        if (mag404 && r.StatusCode == HttpStatusCode.NotFound) { c.Goed(); return -1; }
                        // A range request needs 206; a 200 carrying the whole body is rejected and
                        // retried.
                        if (van >= 0 ? r.StatusCode != HttpStatusCode.PartialContent : !r.IsSuccessStatusCode)
                            throw new HttpRequestException("HTTP " + (int)r.StatusCode);
                        // Pauze: het antwoord sluiten breekt het lezen af.
                        using (c.Stop.Register(() => r.Dispose()))
                        using (var bron = await r.Content.ReadAsStreamAsync())
                        using (var uit = new FileStream(pad, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                        {
                            var buf = new byte[64 * 1024];
                            for (;;)
                            {
                                // Passing the token lets a pause end the read; the registration
                                // above also disposes the response for reads that ignore the
                                // token.
                                int n = await bron.ReadAsync(buf, 0, buf.Length, c.Stop);
                                if (n <= 0) break;
                                // Limiet is read on every chunk, so a new limit set by the form
                                // applies in the middle of a file.
                                await c.Smoor.WachtAsync(n, Interlocked.Read(ref Limiet), c.Stop);
                                uit.Write(buf, 0, n);
                                // A plain add is enough because only this task writes to geteld.
                                geteld[0] += n;
                                Interlocked.Add(ref netKlaar, n);
                                if (telKlaar) Interlocked.Add(ref klaar, n);
                                Voortgang();
                            }
                        }
                        // Example: van 1000 and tot 1999 must deliver exactly 1000 bytes; a short
                        // body throws and is retried.
                        if (van >= 0 && geteld[0] != tot - van + 1) throw new IOException("bereik onvolledig: " + geteld[0]);
                    }
                }
                // Reached only after a complete, correct transfer, so only such transfers can add
                // connections.
                c.Goed();
                return geteld[0];
            }
            finally { c.Verb.GeefTerug(); }
        }

        private HttpClient MaakHttp()
        {
            var h = new HttpClientHandler();
            // Allows as many connections per server as the limiter may open; the property is not
            // supported on every runtime, so a failure is ignored.
            try { h.MaxConnectionsPerServer = Verbindingen.Max; } catch (Exception) { /* niet overal */ }
            var http = new HttpClient(h) { Timeout = TimeSpan.FromMinutes(2) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PelraRel/1.0");
            return http;
        }

        // ---------- de wijzer ----------
        private async Task<KeyValuePair<string, List<Blok>>> HaalWijzerAsync(HttpClient http, CancellationToken stop)
        {
            string tekst;
            using (var r = await http.GetAsync(cfg.DownloadBase + "/blokjes/" + cfg.Kanaal + "/huidig.json", stop))
            {
                // A missing manifest means the channel has no build, which gets its own message
                // instead of a network error.
                if (r.StatusCode == HttpStatusCode.NotFound)
                    throw new UpdateFout("There is no game build for this server yet. Please try again later.", "geen build voor " + cfg.Kanaal);
                r.EnsureSuccessStatusCode();
                tekst = await r.Content.ReadAsStringAsync();
            }
            List<Blok> bestanden;
            // A null version covers every manifest problem: unsigned, wrong schema, or invalid
            // entries.
            string v = LeesWijzer(tekst, out bestanden);
            if (v == null) throw new UpdateFout(EchtFout, "spelwijzer niet (correct) ondertekend");
            return new KeyValuePair<string, List<Blok>>(v, bestanden);
        }

        /// <summary>
        /// Returns null on any mismatch or exception. The outer JSON carries base64 inner bytes
        /// plus a signature, and only those exact bytes are verified and then parsed.
        /// </summary>
        private string LeesWijzer(string tekst, out List<Blok> bestanden)
        {
            bestanden = null;
            try
            {
                var w = json.Deserialize<Dictionary<string, object>>(tekst);
                // The envelope schema is checked before decoding anything.
                if (w["schema"] as string != "obvetro.blokjes.wijzer.v1") return null;
                byte[] data = Convert.FromBase64String((string)w["wijzer"]);
                // An empty configured key rejects every manifest.
                if (String.IsNullOrEmpty(cfg.BlokjesPubliek)
                    || !ObvetroBlokjes.Verify(data, Convert.FromBase64String((string)w["sig"]), cfg.BlokjesPubliek)) return null;
                var m = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                string v = m["versie"] as string;
                // The version must be 1–40 characters from letters, digits, '.', '_' and '-', so
                // it stays usable in a URL, and t must be positive.
                if (m["schema"] as string != "obvetro.blokjes.v1" || v == null || !Regex.IsMatch(v, @"^[0-9A-Za-z._-]{1,40}$")
                    || Convert.ToInt64(m["t"]) <= 0) return null;
                var lijst = ((System.Collections.ArrayList)m["bestanden"]).Cast<Dictionary<string, object>>().ToList();
                // Dezelfde regels als de launcherwijzer: alles blijft binnen de spelmap.
                if (lijst.Count == 0 || !lijst.All(Zelfupdate.GeldigBestand)) return null;
                // Built only after every entry has passed the checks.
                bestanden = lijst.Select(b => new Blok { P = (string)b["p"], S = Convert.ToInt64(b["s"]), H = (string)b["h"] }).ToList();
                return v;
            }
            catch (Exception) { return null; }
        }

        // ---------- de staat op schijf ----------
        private Staat LeesInstallatie(string root)
        {
            // A missing file gives an empty state, so every manifest file is treated as needed.
            var st = new Staat();
            try
            {
                string pad = Path.Combine(root, Geinstalleerd);
                if (!File.Exists(pad)) return st;
                var m = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(pad));
                foreach (Dictionary<string, object> b in (System.Collections.ArrayList)m["bestanden"])
                {
                    var blok = new Blok { P = (string)b["p"], S = Convert.ToInt64(b["s"]), H = (string)b["h"] };
                    // A later entry for the same path, in any casing, replaces the earlier one.
                    st.Lijst[blok.P] = blok;
                }
                st.Versie = m["versie"] as string ?? "";
            }
            catch (Exception e) { Log.Schrijf("bijwerken: " + Geinstalleerd + " onleesbaar: " + e.GetType().Name); st = new Staat(); }
            return st;
        }

        // De versie van een onderbroken download en wat daarvan al binnen is; (null, leeg) als
        // er geen is.
        private (string, HashSet<string>) LeesBezig(string root)
        {
            // Three results: the recorded version with its finished paths, "" when the record is
            // unreadable or only the download folder exists, and null when neither is there.
            var klaarLijst = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string pad = Path.Combine(root, BezigJson);
                if (File.Exists(pad))
                {
                    var m = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(pad));
                    foreach (object p in (System.Collections.ArrayList)m["klaar"]) klaarLijst.Add((string)p);
                    return (m["versie"] as string ?? "", klaarLijst);
                }
                // Staged files without a record get "", which never equals a signed version, so
                // WerkAsync clears them.
                if (Directory.Exists(Path.Combine(root, DownloadMap))) return ("", klaarLijst);
            }
            catch (Exception e) { Log.Schrijf("bijwerken: " + BezigJson + " onleesbaar: " + e.GetType().Name); return ("", klaarLijst); }
            return (null, klaarLijst);
        }

        /// <summary>
        /// Called before downloading and after each finished file, always with the full set.
        /// </summary>
        private void SchrijfBezig(string root, string v, HashSet<string> gehaald)
        {
            // Via een tijdelijk bestand: nooit een half geschreven bestand.
            WindowDisplay.Accept(Path.Combine(root, BezigJson), json.Serialize(new Dictionary<string, object> { { "versie", v }, { "klaar", gehaald.ToList() } }));
        }

        private static void Ruim(string root)
        {
            // Each step has its own try, so a locked record does not stop the folder from being
            // removed.
            try { File.Delete(Path.Combine(root, BezigJson)); } catch (Exception e) { Log.Schrijf("bijwerken: " + BezigJson + " niet weg: " + e.GetType().Name); }
            try { if (Directory.Exists(Path.Combine(root, DownloadMap))) Directory.Delete(Path.Combine(root, DownloadMap), true); }
            catch (Exception e) { Log.Schrijf("bijwerken: " + DownloadMap + " niet weg: " + e.GetType().Name); }
        }

        /// <summary>
        /// Manifest paths use '/'; this turns them into Windows paths under root.
        /// </summary>
        private static string Pad(string root, string p) { return Path.Combine(root, p.Replace('/', '\\')); }

        /// <summary>
        /// A wrong length fails at once without hashing; metHash false checks only existence and
        /// size.
        /// </summary>
        private static bool Past(string pad, Blok b, bool metHash)
        {
            var fi = new FileInfo(pad);
            if (!fi.Exists || fi.Length != b.S) return false;
            if (!metHash) return true;
            // Hashes the file in one sequential pass with a 1 MiB buffer and compares it with the
            // lowercase hex value from the manifest.
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
                return String.Concat(sha.ComputeHash(fs).Select(x => x.ToString("x2"))) == b.H;
        }

        // ---------- verplaatsen ----------
        public Task<string> VerplaatsAsync(string doel) { return Task.Run(() => Verplaats(doel)); }

        private string Verplaats(string doel)
        {
            // Before the first install there is nothing to move, so only the folder choice is
            // stored.
            if (fase == "confirm")
            {
                // Nog niets geïnstalleerd: alleen de map onthouden; installConfirm bewaart hem.
                cfg.InstallDir = doel;
                if (cfg.Kanaal == "alpha") cfg.AlphaDir = doel;
                Log.Schrijf("spelmap voor de installatie: " + doel);
                Meld();
                return null;
            }
            // Returns page text instead of throwing; a null return from this method means success.
            if (Interlocked.CompareExchange(ref bezig, 1, 0) != 0) return "Wait until the update is finished, then change the install folder.";
            // voor is restored afterwards, so a move never changes the phase shown once it ends.
            string voor = fase, oud = cfg.InstallDir, merk = Path.Combine(doel, Merk);
            // The target is deleted on failure only if this call created it.
            bool doelNieuw = !Directory.Exists(doel), verhuis = false;
            // Relative paths already moved or copied, used to undo the move on failure.
            var gedaan = new List<string>();
            try
            {
                // Zelfde schijf: hernoemen; anders kopiëren en daarna het oude weghalen.
                verhuis = String.Equals(Path.GetPathRoot(Path.GetFullPath(oud)), Path.GetPathRoot(Path.GetFullPath(doel)), StringComparison.OrdinalIgnoreCase);
                Zet("moving");
                Directory.CreateDirectory(doel);
                // Holds the old path while the move runs and is removed on both success and
                // failure.
                File.WriteAllText(merk, oud);
                var bestanden = Directory.Exists(oud) ? Directory.GetFiles(oud, "*", SearchOption.AllDirectories) : new string[0];
                // Strips the old root plus one separator. Example: "D:\Games\" trims to
                // "D:\Games", 8 characters, so the relative part starts at index 9.
                int lengte = oud.TrimEnd('\\', '/').Length + 1;
                // Progress is measured in bytes over all files, with the marker file counted as
                // well.
                Interlocked.Exchange(ref totaal, bestanden.Sum(f => new FileInfo(f).Length));
                Interlocked.Exchange(ref klaar, 0);
                foreach (string van in bestanden)
                {
                    string rel = van.Substring(lengte);
                    // Skips a marker left in the old folder, so it is never carried along.
                    if (rel == Merk) continue;
                    string naar = Path.Combine(doel, rel);
                    long n = new FileInfo(van).Length;
                    Directory.CreateDirectory(Path.GetDirectoryName(naar));
                    if (File.Exists(naar)) File.Delete(naar);   // rest van een onderbroken verplaatsing
                    // On the same drive root files are renamed; on another drive they are copied,
                    // and the originals are deleted only after success.
                    if (verhuis) File.Move(van, naar); else File.Copy(van, naar);
                    gedaan.Add(rel);
                    Interlocked.Add(ref klaar, n);
                    Voortgang();
                }
                Spelmap.Neem(doel);
                Spelmap.Bewaar(doel);
            }
            catch (Exception e)
            {
                Log.Schrijf("spelmap verplaatsen naar " + doel + ": " + e.GetType().Name + " " + e.Message);
                // Terugdraaien: de oude map blijft in gebruik.
                bool terug = true;
                // Moved files go back to the old folder and copied files are deleted from the
                // target; any failure here is logged and stops the target folder from being
                // deleted.
                foreach (string rel in gedaan)
                {
                    try
                    {
                        if (verhuis) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(oud, rel))); File.Move(Path.Combine(doel, rel), Path.Combine(oud, rel)); }
                        else File.Delete(Path.Combine(doel, rel));
                    }
                    catch (Exception e2) { terug = false; Log.Schrijf("spelmap terugzetten " + rel + ": " + e2.GetType().Name); }
                }
                // A target folder this call created is removed only when every file was put back.
                try { if (File.Exists(merk)) File.Delete(merk); if (doelNieuw && terug && Directory.Exists(doel)) Directory.Delete(doel, true); }
                catch (Exception e3) { Log.Schrijf("spelmap opruimen: " + e3.GetType().Name); }
                Zet(voor);
                Volatile.Write(ref bezig, 0);
                Meld();
                return "The game could not be moved (" + e.Message.TrimEnd('.') + "). It stays in " + oud + ".";
            }
            // The configuration switches only after every file is in the new place.
            cfg.InstallDir = doel;
            if (cfg.Kanaal == "alpha") cfg.AlphaDir = doel;
            // Failing to delete the old folder is only logged; the move still counts as done.
            try { if (Directory.Exists(oud)) Directory.Delete(oud, true); } catch (Exception e) { Log.Schrijf("spelmap: oude map niet weg: " + e.GetType().Name); }
            try { File.Delete(merk); } catch (Exception e) { Log.Schrijf("spelmap: merk niet weg: " + e.GetType().Name); }
            Log.Schrijf("spelmap verplaatst: " + oud + " -> " + doel + " (" + gedaan.Count + " bestanden)");
            Interlocked.Exchange(ref klaar, Totaal);
            Zet(voor);
            Volatile.Write(ref bezig, 0);
            Meld();
            return null;
        }

        // ---------- melden ----------
        private void Zet(string f)
        {
            // Also clears a stale error when a later phase is set without going through
            // BijwerkenAsync.
            if (f != "error") fout = null;   // de foutmelding hoort alleen bij "error"
            fase = f;
            Meld();
        }

        // Voortgang: hooguit vier keer per seconde een melding; de snelheid over ongeveer een seconde.
        private void Voortgang()
        {
            long nu = Nu();
            lock (meldSlot)
            {
                // Example: calls within 250 ms of the last report return without raising
                // Veranderd.
                if (nu - laatsteMelding < 250) return;
                laatsteMelding = nu;
                // Example: 5,000,000 more bytes done over a 1250 ms window gives a speed of
                // 4,000,000 B/s; the value is clamped at 0 because Klaar can drop after a failed
                // try.
                if (nu - meetTijd >= 1000)
                {
                    long k = Klaar, n = NetKlaar;
                    Interlocked.Exchange(ref snelheid, Math.Max(0, (k - meetKlaar) * 1000 / (nu - meetTijd)));
                    Interlocked.Exchange(ref netSnelheid, Math.Max(0, (n - meetNet) * 1000 / (nu - meetTijd)));
                    meetTijd = nu; meetKlaar = k; meetNet = n;
                }
            }
            Meld();
        }

        private void Meld()
        {
            // A failing handler must not break a download or a move, so its exception is logged
            // and ignored.
            try { Veranderd?.Invoke(); }
            catch (Exception e) { Log.Schrijf("bijwerken: melding: " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// Milliseconds from the Stopwatch counter, which is unaffected by changes to the clock.
        /// </summary>
        private static long Nu() { return Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency; }

        /// <summary>
        /// Decimal gigabytes. Example: 2,500,000,000 becomes "2.5 GB", always with a period as
        /// separator.
        /// </summary>
        private static string Gb(long n) { return (n / 1e9).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB"; }

        private static string Tekst(Exception e)
        {
            // Only UpdateFout and write-permission failures get their own text; everything else is
            // reported as a network problem.
            if (e is UpdateFout) return ((UpdateFout)e).Tekst;
            if (e is UnauthorizedAccessException) return "The game folder can't be written to. Choose another install folder or try again.";
            return NetFout;
        }
    }
}
