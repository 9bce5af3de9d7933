/*
 * Checks Config.Laad: a dev.json in the data folder overrides selected settings and unknown keys
 * are ignored, while the built-in signing key and URLs derived from AccountBase keep their normal
 * rules. It also checks the channel file written by ZetKanaal, which switches the install folder
 * and the realm query, and stores any value other than test as alpha.
 */
using System.IO;
using Xunit;

namespace PelraRel.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void DevJsonBereiktConfig()
        {
            var pad = Config.Data("dev.json");
            File.WriteAllText(pad, "{\"AccountBase\":\"http://127.0.0.1:9\",\"DevSkipUpdate\":true,\"DevGameArgs\":[\"-log\",\"-x=1\"],"
                + "\"DevWerkgebied\":\"1366x728\",\"BlokjesPubliek\":\"vervalst\",\"Onbekend\":1}");
            // The finally deletes dev.json so later tests, which share the data folder, load
            // defaults again.
            try
            {
                var c = Config.Laad();
                Assert.Equal("http://127.0.0.1:9", c.AccountBase);
                Assert.True(c.DevSkipUpdate);
                Assert.Equal(new[] { "-log", "-x=1" }, c.DevGameArgs);
                Assert.Equal(new System.Drawing.Size(1366, 728), c.DevWerkgebied);
                // De rest van Laad loopt zoals altijd: de ingebouwde sleutel blijft, Discord volgt AccountBase.
                Assert.StartsWith("<RSAKeyValue>", c.BlokjesPubliek);
                Assert.Equal("http://127.0.0.1:9/account/discord", c.Discord);
            }
            finally { File.Delete(pad); }
            // With dev.json gone, AccountBase is back at its built-in default.
            Assert.Equal("https://account.gameportal.example", Config.Laad().AccountBase);
        }

        [Fact]
        public void KanaalTestGeeftDeTestmap()
        {
            try
            {
                Config.ZetKanaal("test");
                var c = Config.Laad();
                Assert.Equal("test", c.Kanaal);
                Assert.Equal(c.AlphaDir + "-Test", c.InstallDir);
                Assert.Equal("?realm=test", c.RealmQuery);
                Config.ZetKanaal("iets anders");
                // An unrecognised channel is stored as alpha, and the install folder returns to
                // AlphaDir.
                Assert.Equal("alpha", File.ReadAllText(Config.Data("kanaal.txt")));
                Assert.Equal(c.AlphaDir, Config.Laad().InstallDir);
            }
            finally { File.Delete(Config.Data("kanaal.txt")); }
        }
    }
}
