extern alias standin;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace PelraRel.Tests
{
    /// <summary>
    /// De testomgeving: een eigen gegevensmap voor de launcher (Config.Data) en een eigen
    /// stand-in server per test.
    /// </summary>
    static class Omgeving
    {
        public static readonly string Wortel = Path.Combine(Path.GetTempPath(), "pelrarel-tests-" + Guid.NewGuid().ToString("N"));

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Begin()
        {
            // Config.Data ligt onder LocalApplicationData; mono leest die uit XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Wortel, "appdata"));
            Directory.CreateDirectory(Path.Combine(Wortel, "appdata"));
        }

        /// <summary>Een nieuwe, lege map voor een test.</summary>
        public static string NieuweMap(string naam)
        {
            var map = Path.Combine(Wortel, naam + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(map);
            return map;
        }

        /// <summary>Een gestarte stand-in server met een eigen gegevensmap.</summary>
        public static standin::StandIn.Server Server(out string data)
        {
            data = NieuweMap("server");
            var s = new standin::StandIn.Server(data);
            s.Start();
            return s;
        }

        /// <summary>De instellingen van de launcher, gericht op de stand-in.</summary>
        public static Config Cfg(standin::StandIn.Server s)
        {
            var c = Config.Laad();
            c.AccountBase = c.PublicApi = c.DownloadBase = s.Basis;
            return c;
        }

        /// <summary>Geen accounts van een vorige test.</summary>
        public static void GeenAccounts()
        {
            File.Delete(Config.Data("accounts.json"));
            File.Delete(Config.Data("session.dat"));
            if (Directory.Exists(Config.Data("accounts"))) Directory.Delete(Config.Data("accounts"), true);
        }

        /// <summary>Aanmelden zoals de speler: de launcher schrijft de URL weg, de test bezoekt hem als browser.</summary>
        public static async Task<string> AanmeldenAsync(AccountProfiles accounts, Config cfg)
        {
            cfg.DevAuthUrlFile = Path.Combine(NieuweMap("auth"), "url.txt");
            var werk = accounts.SignInAsync();
            for (var t = 0; t < 400 && !File.Exists(cfg.DevAuthUrlFile); t++) await Task.Delay(50);
            using (var browser = new HttpClient()) await browser.GetAsync(File.ReadAllText(cfg.DevAuthUrlFile));
            return await werk;
        }
    }
}
