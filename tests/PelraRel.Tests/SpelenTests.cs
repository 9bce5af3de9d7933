/*
 * Drives Game against the local test server. It covers StartAsync's refusals before install and
 * before sign-in, and the settings file it writes into the per-window user folder before
 * launching. It also covers the JSON requests the game sends over its pipe, reached by invoking
 * the private VerwerkAsync through reflection with a deserialized dictionary. Those requests run
 * in order because they share the server's character list and the Held state on one Game instance.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace PelraRel.Tests
{
    public class SpelenTests
    {
        [Fact]
        public async Task StartAsyncTotDePijp()
        {
            Omgeving.GeenAccounts();
            using (var server = Omgeving.Server(out var data))
            {
                var cfg = Omgeving.Cfg(server);
                cfg.InstallDir = Omgeving.NieuweMap("spel");
                var accounts = new AccountProfiles(cfg);
                var inst = Spelerinstellingen.Laad();
                // The fresh install folder has no executable, so the start stops before any
                // sign-in check.
                Assert.Equal("The game is not installed yet.", await new Game(cfg, accounts.Selected).StartAsync("1.0.0", inst));
                cfg.DevGameExe = Path.Combine(cfg.InstallDir, "ObvetroFABLE.exe");
                // Any file at DevGameExe counts as installed, which lets the next refusal, the
                // missing sign-in, be reached.
                File.WriteAllText(cfg.DevGameExe, "geen echt spel");
                Assert.Equal("Please sign in again.", await new Game(cfg, accounts.Selected).StartAsync("1.0.0", inst));

                Assert.Null(await Omgeving.AanmeldenAsync(accounts, cfg));
                // The window number 1 passed here is why the user folder must end in window-1.
                var spel = new Game(cfg, accounts.Selected, 1, null);
                inst.Venster = "Windowed"; inst.Resolutie = "1280x720";
                // Wat deze machine toelaat: de weergave wordt overgedragen, de pijp vraagt Windows.
                Assert.Equal("The game could not be started.", await spel.StartAsync("1.0.0", inst, werk: new Rectangle(0, 0, 1920, 1040)));
                Assert.False(spel.Start);
                // GameUserSettings.ini is written before the launch attempt, so it exists even
                // though the start failed; Windowed shows up as FullscreenMode 2.
                var ini = File.ReadAllText(Path.Combine(spel.UserDir, "GameUserSettings.ini"));
                Assert.Contains("[/Script/Engine.GameUserSettings]", ini);
                Assert.Contains("ResolutionSizeX=1280", ini);
                Assert.Contains("FullscreenMode=2", ini);
                Assert.EndsWith(Path.Combine("clients", accounts.Selected.Profile, "window-1"), spel.UserDir);
            }
        }

        [Fact]
        public async Task PijpverzoekenVanHetSpel()
        {
            Omgeving.GeenAccounts();
            using (var server = Omgeving.Server(out var data))
            {
                var cfg = Omgeving.Cfg(server);
                var accounts = new AccountProfiles(cfg);
                Assert.Null(await Omgeving.AanmeldenAsync(accounts, cfg));
                var spel = new Game(cfg, accounts.Selected);
                var json = new JavaScriptSerializer();
                // VerwerkAsync is private, so it is fetched by reflection and each request line is
                // deserialized into the dictionary it takes.
                var verwerk = typeof(Game).GetMethod("VerwerkAsync", BindingFlags.NonPublic | BindingFlags.Instance);
                async Task<Dictionary<string, object>> Vraag(string regel) =>
                    await (Task<Dictionary<string, object>>)verwerk.Invoke(spel, new object[] { json.Deserialize<Dictionary<string, object>>(regel) });

                var hallo = await Vraag("{\"op\":\"hello\"}");
                Assert.Equal(true, hallo["ok"]);
                Assert.Equal("speler@example.test", hallo["email"]);
                var lijst = await Vraag("{\"op\":\"characters\"}");
                Assert.Empty((ArrayList)lijst["characters"]);
                Assert.Equal(8, lijst["max"]);

                var maak = "{\"op\":\"create\",\"name\":\"Aria\",\"class\":\"mage\",\"gender\":\"f\"}";
                var gemaakt = await Vraag(maak);
                Assert.Equal(true, gemaakt["ok"]);
                Assert.Equal("Aria", ((Dictionary<string, object>)gemaakt["character"])["name"]);
                // Dezelfde vraag opnieuw (een time-out die toch lukte) maakt geen tweede held.
                Assert.Equal(true, (await Vraag(maak))["ok"]);
                Assert.Single((ArrayList)(await Vraag("{\"op\":\"characters\"}"))["characters"]);

                var ticket = await Vraag("{\"op\":\"ticket\",\"character\":\"Aria\"}");
                Assert.Equal(true, ticket["ok"]);
                // A valid ticket returns port 5556 and records the chosen hero in Held.
                Assert.Equal(5556, ticket["port"]);
                Assert.Equal("Aria", spel.Held);
                // An unknown name fails with character_unavailable and leaves Held on the hero
                // chosen before.
                Assert.Equal("character_unavailable", (await Vraag("{\"op\":\"ticket\",\"character\":\"Niemand\"}"))["error"]);
                Assert.Equal("Aria", spel.Held);
                await Vraag("{\"op\":\"characters\"}");
                // Asking for the character list clears Held back to the empty string.
                Assert.Equal("", spel.Held);
                Assert.Equal("unknown_op", (await Vraag("{\"op\":\"iets\"}"))["error"]);
            }
        }
    }
}
