/*
 * Exercises the account catalogue against a local test server: browser sign-in through
 * Omgeving.AanmeldenAsync, resuming sessions in a fresh AccountProfiles from stored refresh
 * tokens, adding and switching a second account, signing out, a refused sign-in, and realm status
 * per channel. The server's account.json in its data folder decides which identity the next
 * sign-in returns, so tests write it before signing in. GeenAccounts runs first because the
 * catalogue files under Config.Data are shared by every test, which only holds because the
 * assembly disables test parallelization.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace PelraRel.Tests
{
    public class AccountTests
    {
        [Fact]
        public async Task AanmeldenHervattenAfmeldenEnEenTweedeAccount()
        {
            Omgeving.GeenAccounts();
            using (var server = Omgeving.Server(out var data))
            {
                var cfg = Omgeving.Cfg(server);
                var accounts = new AccountProfiles(cfg);
                // AanmeldenAsync returns null when sign-in succeeds and the error text otherwise,
                // so Assert.Null means the round trip completed.
                Assert.Null(await Omgeving.AanmeldenAsync(accounts, cfg));
                var eerste = accounts.Selected;
                Assert.True(eerste.Aangemeld);
                Assert.Equal("speler@example.test", eerste.Email);

                // Een nieuwe start: de catalogus hervat de sessie uit het bewaarde refresh-token.
                var opnieuw = new AccountProfiles(cfg);
                await opnieuw.RestoreAsync();
                Assert.Equal(eerste.Profile, opnieuw.Selected.Profile);
                Assert.True(opnieuw.Selected.Aangemeld);
                Assert.Equal("speler@example.test", opnieuw.Selected.Email);
                Assert.True(opnieuw.Selected.RealmsBekend);

                // Een tweede account, dan terug naar het eerste.
                File.WriteAllText(Path.Combine(data, "account.json"),
                    "{\"email\":\"tweede@example.test\",\"account_id\":\"acc-2\",\"realms\":[\"alpha\",\"test\"]}");
                Assert.Null(await Omgeving.AanmeldenAsync(opnieuw, cfg));
                Assert.Equal("tweede@example.test", opnieuw.Selected.Email);
                Assert.Contains("test", opnieuw.Selected.Realms);
                Assert.Equal(3, opnieuw.Items.Length);   // primary, eerste, tweede
                Assert.True(opnieuw.Select(eerste.Profile));
                Assert.Equal("speler@example.test", opnieuw.Selected.Email);

                // Een nieuwe start hervat beide, elk met het account achter zijn eigen token.
                var beide = new AccountProfiles(cfg);
                await beide.RestoreAsync();
                // Both profiles report signed in because each one's token is resumed on its own,
                // and Items keeps the first account before the second.
                Assert.Equal(new[] { "speler@example.test", "tweede@example.test" },
                    beide.Items.Where(a => a.Aangemeld).Select(a => a.Email));

                // Selected is the first account again after the earlier Select, so this signs out
                // that profile and must delete its per-profile session.dat.
                await opnieuw.Selected.AfmeldenAsync();
                Assert.False(opnieuw.Selected.Aangemeld);
                Assert.False(File.Exists(Config.Data(Path.Combine("accounts", eerste.Profile, "session.dat"))));
                // Het ingetrokken token hervat niets meer.
                var daarna = new AccountProfiles(cfg);
                await daarna.RestoreAsync();
                Assert.False(daarna.Selected.Aangemeld);
            }
        }

        [Fact]
        public async Task GeweigerdeAanmelding()
        {
            Omgeving.GeenAccounts();
            using (var server = Omgeving.Server(out var data))
            {
                // The weiger flag makes the server refuse, so the catalogue must stay at its
                // single default entry with nothing signed in.
                File.WriteAllText(Path.Combine(data, "account.json"), "{\"email\":\"speler@example.test\",\"weiger\":true}");
                var cfg = Omgeving.Cfg(server);
                var accounts = new AccountProfiles(cfg);
                Assert.Equal("Sign-in was cancelled.", await Omgeving.AanmeldenAsync(accounts, cfg));
                Assert.False(accounts.Selected.Aangemeld);
                Assert.Single(accounts.Items);
            }
        }

        [Fact]
        public async Task RealmVoorAlphaEnTestEnOffline()
        {
            using (var server = Omgeving.Server(out var data))
            {
                // Version folders under spel/<channel> in the server data decide the version
                // RealmAsync reports for that channel.
                Directory.CreateDirectory(Path.Combine(data, "spel", "alpha", "1.0.0"));
                Directory.CreateDirectory(Path.Combine(data, "spel", "test", "1.1.0-rc1"));
                var cfg = Omgeving.Cfg(server);
                var alpha = await new Auth(cfg).RealmAsync();
                Assert.Equal("online", alpha["status"]);
                Assert.Equal("1.0.0", alpha["version"]);
                // Changing Kanaal on the same config makes the next lookup ask for the test
                // channel and return its version instead.
                cfg.Kanaal = "test";
                Assert.Equal("1.1.0-rc1", (await new Auth(cfg).RealmAsync())["version"]);
            }
            // The server is already disposed here, and AccountBase points at an address the test
            // does not serve, so an unreachable account service must yield status offline instead
            // of an exception.
            var weg = Config.Laad();
            weg.AccountBase = "http://127.0.0.1:9";
            Assert.Equal("offline", (await new Auth(weg).RealmAsync())["status"]);
        }
    }
}
