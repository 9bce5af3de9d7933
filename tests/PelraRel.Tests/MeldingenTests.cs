/*
 * Tests the report pipeline in Meldingen: packing a launcher bug report with the launcher log,
 * taking a finished report the game left in the inbox with tokens scrubbed from its log, and
 * moving a package the server rejects into a geweigerd folder. A second test covers what happens
 * after the game exits, telling a crash folder, a start failure and a normal close apart.
 * RondeAsync uploads the queue and drains the inbox, so queue counts are checked around it.
 * Received packages appear as subfolders of meldingen in the server's data folder, which Ontvangen
 * lists.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PelraRel.Tests
{
    public class MeldingenTests
    {
        /// <summary>
        /// Returns an empty array until the server has stored its first report, so counts start at
        /// zero.
        /// </summary>
        static string[] Ontvangen(string data)
        {
            var map = Path.Combine(data, "meldingen");
            return Directory.Exists(map) ? Directory.GetDirectories(map) : new string[0];
        }

        [Fact]
        public async Task MeldingenBereikenDeServerOfWordenGeweigerd()
        {
            Omgeving.GeenAccounts();
            using (var server = Omgeving.Server(out var data))
            {
                var cfg = Omgeving.Cfg(server);
                var accounts = new AccountProfiles(cfg);
                Assert.Null(await Omgeving.AanmeldenAsync(accounts, cfg));
                var auth = accounts.Selected;
                var meldingen = new Meldingen(cfg, auth, auth.Profile);

                // Report a problem: het launcherlog gaat mee.
                Log.Schrijf("test: iets ging mis");
                // PakBug only queues the package; nothing is sent until the next RondeAsync.
                meldingen.PakBug("The launcher froze.", "1.0.0", null, "Aria");
                Assert.Equal(1, meldingen.InWachtrij);
                await meldingen.RondeAsync();
                Assert.Equal(0, meldingen.InWachtrij);
                var bug = Ontvangen(data).Single();
                var meta = File.ReadAllText(Path.Combine(bug, "meta.json"));
                Assert.Contains("\"kind\":\"launcher\"", meta);
                Assert.Contains("The launcher froze.", meta);
                Assert.Contains("test: iets ging mis", File.ReadAllText(Directory.GetFiles(bug).Single(f => f.EndsWith("log.txt"))));

                // Een melding die het spel in de inbox achterliet.
                var inbox = Directory.CreateDirectory(Path.Combine(meldingen.InboxPath, "melding1")).FullName;
                // Both token forms must come out scrubbed: the access_token value is replaced by a
                // marker, and the bearer value is removed.
                File.WriteAllText(Path.Combine(inbox, "log.txt"), "LogGame: access_token=geheim123\nLogHttp: Authorization: Bearer geheim456\n");
                File.WriteAllText(Path.Combine(inbox, "melding.json"),
                    "{\"klaar\":true,\"tekst\":\"A wall is missing.\",\"versie\":\"1.0.0\",\"gebied\":3,\"x\":10,\"y\":-20}");
                await meldingen.RondeAsync();
                // The taken inbox folder is removed so the same report is not sent twice.
                Assert.False(Directory.Exists(inbox));
                var spel = Ontvangen(data).Single(m => m != bug);
                meta = File.ReadAllText(Path.Combine(spel, "meta.json"));
                Assert.Contains("\"kind\":\"bug\"", meta);
                Assert.Contains("\"area\":3", meta);
                var log = File.ReadAllText(Directory.GetFiles(spel).Single(f => f.EndsWith("log.txt")));
                Assert.Contains("access_token=<removed>", log);
                Assert.DoesNotContain("geheim456", log);

                // Een pakket dat de server weigert, gaat naar geweigerd in plaats van eindeloos opnieuw.
                var wachtrij = Config.Data(Path.Combine("accounts", auth.Profile, "meldingen", "wachtrij", "20260101-000000-000-abcdef"));
                Directory.CreateDirectory(wachtrij);
                File.WriteAllText(Path.Combine(wachtrij, "meta.json"), "{kapot");
                await meldingen.RondeAsync();
                Assert.False(Directory.Exists(wachtrij));
                Assert.True(Directory.Exists(Config.Data(Path.Combine("accounts", auth.Profile, "meldingen", "geweigerd", "20260101-000000-000-abcdef"))));
                // Still two received reports: the rejected package added nothing on the server.
                Assert.Equal(2, Ontvangen(data).Length);
            }
        }

        [Fact]
        public void NaHetSpelCrashmapStartfoutOfGewoneSluiting()
        {
            // The primary profile with an Auth that never signed in; for primary, the queue lives
            // directly under the data folder's meldingen folder instead of under accounts.
            var cfg = Config.Laad();
            var meldingen = new Meldingen(cfg, new Auth(cfg), "primary");
            var start = DateTime.Now;
            var userDir = Omgeving.NieuweMap("window-0");
            var crash = Directory.CreateDirectory(Path.Combine(userDir, "Saved", "Crashes", "UECC-Windows-1")).FullName;
            // Both the crash context and the minidump contain a user name, which must be blanked
            // or masked when packed.
            File.WriteAllText(Path.Combine(crash, "CrashContext.runtime-xml"), "<UserName>jan</UserName><ErrorMessage>boom</ErrorMessage>");
            File.WriteAllBytes(Path.Combine(crash, "minidump.dmp"), Encoding.ASCII.GetBytes("MDMP...<username>jan<...end"));
            var log = Path.Combine(userDir, "game.log");
            // The adapter line in the game log is where the packed meta's gpu field comes from.
            File.WriteAllText(log, "LogInit: started\nFound D3D12 adapter 0: Voorbeeldkaart 9000 (VendorId: 10de)\n");

            // A crash folder under Saved/Crashes of the user folder is found, and because it is a
            // crash it carries no start-failure reason.
            var c = meldingen.ZoekCrash(start, 3, log, "1.0.0", "Aria", true, userDir);
            Assert.Equal(crash, c.Map);
            Assert.Null(c.Reden);
            var voor = meldingen.InWachtrij;
            meldingen.PakCrash(c, "It crashed in the cave.");
            Assert.Equal(voor + 1, meldingen.InWachtrij);
            // The newest queue folder by name is taken as the package just packed.
            var pakket = Directory.GetDirectories(Config.Data(Path.Combine("meldingen", "wachtrij"))).OrderBy(x => x).Last();
            Assert.Contains("\"exit_code\":\"3\"", File.ReadAllText(Path.Combine(pakket, "meta.json")));
            Assert.Contains("\"gpu\":\"Voorbeeldkaart 9000\"", File.ReadAllText(Path.Combine(pakket, "meta.json")));
            Assert.Contains("<UserName></UserName>", File.ReadAllText(Path.Combine(pakket, "context.xml")));
            // In the dump the name is overwritten with x characters of the same length, three for
            // three, so the binary keeps its size.
            Assert.Contains("<username>xxx<", File.ReadAllText(Path.Combine(pakket, "crash.dmp")));
            // Eenmaal ingepakt wordt dezelfde crashmap niet opnieuw gevonden.
            Assert.Null(meldingen.ZoekCrash(start, 3, log, "1.0.0", "Aria", true, userDir).Map);

            // Negeer: een tweede crashmap wordt weggeklikt en komt niet terug.
            var tweede = Directory.CreateDirectory(Path.Combine(userDir, "Saved", "Crashes", "UECC-Windows-2")).FullName;
            var c2 = meldingen.ZoekCrash(start, 3, log, "1.0.0", "Aria", true, userDir);
            Assert.Equal(tweede, c2.Map);
            meldingen.Negeer(c2);
            Assert.Null(meldingen.ZoekCrash(start, 3, log, "1.0.0", "Aria", true, userDir).Map);

            // Een spel dat niet startte: de reden uit zijn log.
            File.AppendAllText(log, "LogD3D12RHI: Error: DX12 is not supported on your system.\n");
            // A DX12 error at the end of the log, with exit code 1 and the flag false, is read as
            // the start failure dx12.
            Assert.Equal("dx12", meldingen.ZoekCrash(start, 1, log, "1.0.0", "", false, userDir).Reden);
            // Gewoon gesloten: niets te melden.
            File.WriteAllText(log, "LogInit: started\nLogExit: Exiting.\n");
            // Exit code 0 with a clean Exiting line gives null rather than a result object.
            Assert.Null(meldingen.ZoekCrash(start, 0, log, "1.0.0", "Aria", true, userDir));
        }
    }
}
