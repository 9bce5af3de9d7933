/*
 * Drives Updater against a local server from Omgeving.Server, which serves builds that Publiceer
 * writes under data/spel/<kanaal>/<versie>. Each test makes an Updater with Maak and runs
 * BijwerkenAsync, whose first argument set to true forces a full check and second set to true
 * makes a quiet background run. After each run the test checks the phase string in Fase, the byte
 * counters and, through Klopt, the files on disk. Handlers on Veranderd record every phase a run
 * passes through, because some outcomes only show as a phase that never occurred, such as
 * downloading.
 */
extern alias standin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace PelraRel.Tests
{
    /// <summary>
    /// De Updater tegen de stand-in server, via de aanroepen die LauncherForm doet.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// A fixed seed gives the same test data on every run; Random is not thread-safe, so Bytes
        /// takes a lock around it. Each call moves the shared generator on, so two calls to Bouw1
        /// yield different contents.
        /// </summary>
        static readonly Random toeval = new Random(4);

        static byte[] Bytes(int n) { var b = new byte[n]; lock (toeval) toeval.NextBytes(b); return b; }

        // Een bouw publiceren: data/spel/<kanaal>/<versie>/<p>
        static void Publiceer(string data, string versie, Dictionary<string, byte[]> bestanden, string kanaal = "alpha")
        {
            foreach (var b in bestanden)
            {
                // Keys use '/' and are turned into the platform separator; nested folders are
                // created before writing.
                string pad = Path.Combine(data, "spel", kanaal, versie, b.Key.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(pad));
                File.WriteAllBytes(pad, b.Value);
            }
        }

        // Onder mono kan Spelmap.Maak een nieuwe map niet maken (WindowsIdentity.User): de
        // spelmap bestaat dus al.
        static Updater Maak(standin::StandIn.Server s, out Config cfg)
        {
            cfg = Omgeving.Cfg(s);
            cfg.InstallDir = Path.Combine(Omgeving.NieuweMap("spel"), "Obvetro 4");
            Directory.CreateDirectory(cfg.InstallDir);
            // With VraagMap returning false a first install runs straight through to ready, and
            // with SpelLoopt returning false no run is held back; individual tests replace either
            // delegate.
            return new Updater(cfg) { VraagMap = () => false, SpelLoopt = () => false };
        }

        static string Op(Config cfg, string p) { return Path.Combine(cfg.InstallDir, p.Replace('/', Path.DirectorySeparatorChar)); }

        static void Klopt(Config cfg, Dictionary<string, byte[]> bestanden)
        {
            // Only the listed files are compared byte for byte; files not in the dictionary are
            // not examined, so removals are asserted separately.
            foreach (var b in bestanden) Assert.Equal(b.Value, File.ReadAllBytes(Op(cfg, b.Key)));
        }

        static Dictionary<string, byte[]> Bouw1()
        {
            // Three files of 300 KiB, 70 KiB and 100 bytes, with nested paths and a space in one
            // name.
            return new Dictionary<string, byte[]> {
                { "spel/ObvetroFABLE.exe", Bytes(300 * 1024) }, { "gfx/pak 1.bin", Bytes(70 * 1024) }, { "leesmij.txt", Bytes(100) } };
        }

        [Fact]
        public async Task EersteInstallatieVanConfirmTotReady()
        {
            string data;
            using (var s = Omgeving.Server(out data))
            {
                var bouw = Bouw1();
                Publiceer(data, "1.0", bouw);
                var u = Maak(s, out var cfg);
                u.VraagMap = () => true;
                Assert.Equal("checking", u.Fase);
                Assert.True(u.EersteInstallatie);
                Assert.Equal("", u.Versie);

                // Because VraagMap now returns true, the first run stops at confirm: nothing is
                // installed yet and Bezig is false again.
                await Task.Run(() => u.BijwerkenAsync(false, false));
                Assert.Equal("confirm", u.Fase);
                Assert.False(u.Bezig);

                // De pagina kiest een andere map (in "confirm" wordt alleen de map onthouden).
                string doel = Path.Combine(Omgeving.NieuweMap("gekozen"), "Obvetro 4");
                Directory.CreateDirectory(doel);
                // VerplaatsAsync returns null on success; in confirm it only changes InstallDir
                // and AlphaDir.
                Assert.Null(await Task.Run(() => u.VerplaatsAsync(doel)));
                Assert.Equal(doel, cfg.InstallDir);
                Assert.Equal(doel, cfg.AlphaDir);
                Assert.Equal("confirm", u.Fase);

                // installConfirm
                await Task.Run(() => u.BijwerkenAsync(false, false));
                Assert.Equal("ready", u.Fase);
                Assert.Null(u.Fout);
                Assert.Equal("1.0", u.Versie);
                Assert.Equal("", u.Voorgeladen);
                Assert.False(u.EersteInstallatie);
                Klopt(cfg, bouw);
                Assert.Contains("\"1.0\"", File.ReadAllText(Path.Combine(doel, "geinstalleerd.json")));
                // After the second run neither the progress file nor the download folder remains,
                // and Totaal and Klaar agree.
                Assert.False(File.Exists(Path.Combine(doel, "blokjes_bezig.json")));
                Assert.False(Directory.Exists(Path.Combine(doel, "_blokjes_download")));
                Assert.Equal(u.Totaal, u.Klaar);

                // Een nieuwe Updater leest de versie uit geinstalleerd.json; niets te doen laat ready.
                var u2 = new Updater(cfg);
                Assert.Equal("1.0", u2.Versie);
                var fasen = new List<string>();
                // Veranderd is raised from the updater's task, so the list is locked on each add.
                u2.Veranderd += () => { lock (fasen) fasen.Add(u2.Fase); };
                await Task.Run(() => u2.BijwerkenAsync(false, false));
                Assert.Equal("ready", u2.Fase);
                Assert.DoesNotContain("downloading", fasen);
            }
        }

        [Fact]
        public async Task UpdateVanGrootBestandHaaltMinderDanHetBestand()
        {
            string data;
            using (var s = Omgeving.Server(out data))
            {
                var bouw = Bouw1();
                // A 6 MiB file is added so the next version has a large file whose unchanged parts
                // can be reused.
                bouw["gfx/groot.pak"] = Bytes(6 * 1024 * 1024);
                Publiceer(data, "1.0", bouw);
                var u = Maak(s, out var cfg);
                await u.BijwerkenAsync(false, false);
                Assert.Equal("ready", u.Fase);

                // 2.0: het grote bestand met een stukje anders in het midden en iets erbij.
                var nieuw = new Dictionary<string, byte[]>(bouw);
                var groot = (byte[])bouw["gfx/groot.pak"].Clone();
                // 5000 bytes replaced at offset 3 MiB (3,145,728) and 1000 bytes appended, so
                // nearly all of the 6 MiB file stays the same.
                Array.Copy(Bytes(5000), 0, groot, 3 * 1024 * 1024, 5000);
                nieuw["gfx/groot.pak"] = groot.Concat(Bytes(1000)).ToArray();
                nieuw.Remove("leesmij.txt");
                Publiceer(data, "2.0", nieuw);

                await u.BijwerkenAsync(false, false);
                Assert.Equal("ready", u.Fase);
                Assert.Null(u.Fout);
                Assert.Equal("2.0", u.Versie);
                Klopt(cfg, nieuw);
                // Alleen gewijzigde stukken (en de index) over het net, veel minder dan 6 MB.
                Assert.True(u.NetKlaar > 0 && u.NetKlaar < 3 * 1024 * 1024, "over het net: " + u.NetKlaar);
                // When the run is done, the bytes fetched over the network equal the expected
                // network total.
                Assert.Equal(u.NetTotaal, u.NetKlaar);
                Assert.False(u.InStroom);
                // Wat 2.0 niet meer heeft, is weg.
                Assert.False(File.Exists(Op(cfg, "leesmij.txt")));
            }
        }

        [Fact]
        public async Task AllesNakijkenHersteltEenBeschadigdBestand()
        {
            string data;
            using (var s = Omgeving.Server(out data))
            {
                var bouw = Bouw1();
                Publiceer(data, "1.0", bouw);
                var u = Maak(s, out var cfg);
                await u.BijwerkenAsync(false, false);
                Assert.Equal("ready", u.Fase);

                // Beschadigd, maar even groot: een gewone controle ziet het niet.
                string exe = Op(cfg, "spel/ObvetroFABLE.exe");
                var kapot = File.ReadAllBytes(exe);
                // Flipping byte 1234 keeps the length unchanged, so the ordinary run that follows
                // leaves the damaged file as it is.
                kapot[1234] ^= 0xFF;
                File.WriteAllBytes(exe, kapot);
                await u.BijwerkenAsync(false, false);
                Assert.Equal(kapot, File.ReadAllBytes(exe));

                // With the full check the exe is restored, and NetKlaar below its 300 KiB shows
                // only part of it was fetched.
                await u.BijwerkenAsync(true, false);
                Assert.Equal("ready", u.Fase);
                Assert.Null(u.Fout);
                Klopt(cfg, bouw);
                Assert.True(u.NetKlaar < bouw["spel/ObvetroFABLE.exe"].Length, "over het net: " + u.NetKlaar);
            }
        }

        [Fact]
        public async Task PauzerenEnVerderZonderAfgemaakteBestandenOpnieuw()
        {
            string data;
            using (var s = Omgeving.Server(out data))
            {
                var bouw = new Dictionary<string, byte[]>();
                // Four 8 KiB files and two 3 MiB files; with Limiet at 1 MiB the large ones take
                // long enough to pause midway.
                for (int i = 0; i < 4; i++) bouw["klein/" + i + ".bin"] = Bytes(8 * 1024);
                bouw["groot/a.pak"] = Bytes(3 * 1024 * 1024);
                bouw["groot/b.pak"] = Bytes(3 * 1024 * 1024);
                Publiceer(data, "1.0", bouw);
                var u = Maak(s, out var cfg);
                u.Limiet = 1024 * 1024;   // 6 MB duurt zo zes seconden

                var taak = Task.Run(() => u.BijwerkenAsync(false, false));
                string bezig = Path.Combine(cfg.InstallDir, "blokjes_bezig.json");
                Func<bool> kleineBinnen = () =>
                {
                    // Waits until every small file name shows up in blokjes_bezig.json; a missing
                    // or half-written file raises IOException and counts as not yet.
                    try { string t = File.ReadAllText(bezig); return bouw.Keys.Where(k => k.StartsWith("klein/")).All(t.Contains); }
                    catch (IOException) { return false; }
                };
                // Polls up to 200 × 25 ms = 5 s before asserting the run is still downloading.
                for (int i = 0; i < 200 && !kleineBinnen(); i++) await Task.Delay(25);
                Assert.Equal("downloading", u.Fase);
                // After Pauzeer the task ends in paused, the progress file stays and a large file
                // is not yet in place.
                u.Pauzeer();
                await taak;
                Assert.Equal("paused", u.Fase);
                Assert.Null(u.Fout);
                Assert.False(u.Bezig);
                Assert.True(File.Exists(bezig));
                Assert.False(File.Exists(Op(cfg, "groot/a.pak")));

                // Verder (resumeUpdate): de kleine bestanden komen niet nog eens over het net.
                u.Limiet = 0;
                await Task.Run(() => u.BijwerkenAsync(false, false));
                Assert.Equal("ready", u.Fase);
                Klopt(cfg, bouw);
                // Exactly 2 × 3 MiB = 6,291,456 bytes over the network leaves no room for the 4 ×
                // 8 KiB small files, so they were not fetched again.
                Assert.Equal(6 * 1024 * 1024, u.NetKlaar);
                Assert.False(File.Exists(bezig));
            }
        }

        [Fact]
        public async Task VoorladenTijdensHetSpelEnDaarnaInstalleren()
        {
            string data;
            using (var s = Omgeving.Server(out data))
            {
                var bouw = Bouw1();
                Publiceer(data, "1.0", bouw);
                var u = Maak(s, out var cfg);
                await u.BijwerkenAsync(false, false);
                // A second Bouw1 call gives new random bytes, so 2.0 differs from 1.0 in every
                // file.
                var nieuw = Bouw1();
                Publiceer(data, "2.0", nieuw);

                bool loopt = true;
                // The delegate reads the captured local, so flipping loopt later changes what the
                // updater sees.
                u.SpelLoopt = () => loopt;
                // A quiet run while the game runs fetches 2.0 aside into Voorgeladen and keeps the
                // installed 1.0 files.
                await u.BijwerkenAsync(false, true);
                Assert.Equal("ready", u.Fase);
                Assert.Equal("2.0", u.Voorgeladen);
                Assert.Equal("1.0", u.Versie);
                Klopt(cfg, bouw);   // het geïnstalleerde spel blijft speelbaar

                loopt = false;
                var fasen = new List<string>();
                u.Veranderd += () => { lock (fasen) fasen.Add(u.Fase); };
                // Once the game has stopped, an ordinary run installs the preloaded build without
                // a downloading phase and removes the download folder.
                await u.BijwerkenAsync(false, false);
                Assert.Equal("ready", u.Fase);
                Assert.Equal("", u.Voorgeladen);
                Assert.Equal("2.0", u.Versie);
                Klopt(cfg, nieuw);
                Assert.DoesNotContain("downloading", fasen);
                Assert.False(Directory.Exists(Path.Combine(cfg.InstallDir, "_blokjes_download")));
            }
        }

        [Fact]
        public async Task SlechteHandtekeningGeeftError()
        {
            string data;
            using (var s = Omgeving.Server(out data))
            {
                Publiceer(data, "1.0", Bouw1());
                var u = Maak(s, out var cfg);
                // A freshly generated key replaces the configured public key, so verification
                // against it fails.
                using (var rsa = new RSACryptoServiceProvider(2048)) cfg.BlokjesPubliek = rsa.ToXmlString(false);

                // Stil (achtergrond): fase en foutmelding blijven zoals ze waren.
                await u.BijwerkenAsync(false, true);
                Assert.Equal("checking", u.Fase);
                Assert.Null(u.Fout);

                // An ordinary run reports error with the message, keeps Versie empty and installs
                // nothing.
                await u.BijwerkenAsync(false, false);
                Assert.Equal("error", u.Fase);
                Assert.Equal("The update could not be verified. Please try again later.", u.Fout);
                Assert.Equal("", u.Versie);
                Assert.False(File.Exists(Op(cfg, "spel/ObvetroFABLE.exe")));
            }
        }

        [Fact]
        public async Task VerplaatsenNaarEenAndereMap()
        {
            string data;
            using (var s = Omgeving.Server(out data))
            {
                var bouw = Bouw1();
                Publiceer(data, "1.0", bouw);
                var u = Maak(s, out var cfg);
                await u.BijwerkenAsync(false, false);
                string oud = cfg.InstallDir;
                string doel = Path.Combine(Omgeving.NieuweMap("doel"), "Obvetro 4");

                var fasen = new List<string>();
                u.Veranderd += () => { lock (fasen) fasen.Add(u.Fase); };
                // Moving an installed game passes through moving, updates InstallDir, carries
                // geinstalleerd.json along, leaves no .verplaatsen file and removes the old
                // folder.
                Assert.Null(await Task.Run(() => u.VerplaatsAsync(doel)));
                Assert.Contains("moving", fasen);
                Assert.Equal("ready", u.Fase);
                Assert.False(u.Bezig);
                Assert.Equal(doel, cfg.InstallDir);
                Klopt(cfg, bouw);
                Assert.True(File.Exists(Path.Combine(doel, "geinstalleerd.json")));
                Assert.False(File.Exists(Path.Combine(doel, ".verplaatsen")));
                Assert.False(Directory.Exists(oud));

                // De verplaatste installatie is compleet: niets te halen.
                fasen.Clear();
                await u.BijwerkenAsync(false, false);
                Assert.Equal("ready", u.Fase);
                Assert.DoesNotContain("downloading", fasen);
            }
        }
    }
}
