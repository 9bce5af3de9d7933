/*
 * Runs the self-update check in a separate AppDomain whose base folder is an app-* folder inside a
 * test install root, so the code sees the layout of an installed launcher. ZelfupdateInDomein is
 * created inside that domain and called across the domain boundary. The test first shows that with
 * an unrelated public key nothing is staged, then that the configured key stages the published
 * launcher folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace PelraRel.Tests
{
    /// <summary>Draait in een AppDomain met een app-* map als basis, zoals een geïnstalleerde launcher.</summary>
    public sealed class ZelfupdateInDomein : MarshalByRefObject
    {
        /// <summary>
        /// Loads the configuration, points it at the given server and replaces the public key only
        /// when sleutel is not null; it blocks on ControleerAsync and returns its result, which the
        /// test expects to be the new version name or null.
        /// </summary>
        public string Controleer(string basis, string sleutel)
        {
            var c = Config.Laad();
            c.DownloadBase = basis;
            if (sleutel != null) c.BlokjesPubliek = sleutel;
            return new Zelfupdate(c).ControleerAsync().GetAwaiter().GetResult();
        }
    }

    public class ZelfupdateTests
    {
        [Fact]
        public void NieuweLauncherKlaarzettenAlleenMetDeEigenSleutel()
        {
            // Removed first so a value left by an earlier run does not affect the check.
            File.Delete(Config.Data("launcher_wijzer.txt"));
            using (var server = Omgeving.Server(out var data))
            {
                var nieuw = Directory.CreateDirectory(Path.Combine(data, "launcher", "20990101-000000", "ui")).Parent.FullName;
                File.WriteAllText(Path.Combine(nieuw, "PelraRel.exe"), "nieuwe launcher");
                File.WriteAllText(Path.Combine(nieuw, "ui", "index.html"), "<!doctype html>");

                var root = Omgeving.NieuweMap("installatie");
                File.WriteAllText(Path.Combine(root, Zelfupdate.StubNaam), "stub");
                var eigen = Directory.CreateDirectory(Path.Combine(root, "app-" + Bouw.Versie)).FullName;
                var oud = Directory.CreateDirectory(Path.Combine(root, "app-20200101-000000")).FullName;
                // Both files are copied so the new domain, based on this folder, can load the
                // launcher code and ZelfupdateInDomein.
                foreach (var f in new[] { "PelraRel.exe", "PelraRel.Tests.dll" })
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(eigen, f));
                var domein = AppDomain.CreateDomain("launcher", null, new AppDomainSetup { ApplicationBase = eigen });
                try
                {
                    var z = (ZelfupdateInDomein)domein.CreateInstanceAndUnwrap(typeof(ZelfupdateInDomein).Assembly.FullName, typeof(ZelfupdateInDomein).FullName);
                    using (var ander = new RSACryptoServiceProvider(2048))
                        Assert.Null(z.Controleer(server.Basis, ander.ToXmlString(false)));
                    Assert.False(Directory.Exists(Path.Combine(root, "app-20990101-000000")));
                    // Opruimen: een oudere, nooit gestarte map gaat weg.
                    Assert.False(Directory.Exists(oud));

                    // With the configured key the new version is staged, its .klaar holding the
                    // version name and both files copied.
                    Assert.Equal("20990101-000000", z.Controleer(server.Basis, null));
                    var klaar = Path.Combine(root, "app-20990101-000000");
                    Assert.Equal("20990101-000000", File.ReadAllText(Path.Combine(klaar, ".klaar")));
                    Assert.Equal("nieuwe launcher", File.ReadAllText(Path.Combine(klaar, "PelraRel.exe")));
                    Assert.Equal("<!doctype html>", File.ReadAllText(Path.Combine(klaar, "ui", "index.html")));
                }
                finally { AppDomain.Unload(domein); }
            }
        }
    }
}
