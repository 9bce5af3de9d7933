/*
 * Tests Spelerinstellingen: a save and reload round trip compared through AlsDict, and the upgrade
 * of a settings file without a version field to version 3. It also checks how SpelArgs turns the
 * settings into engine command-line arguments, with a single -ForceDPCVars entry first and the
 * resolution and window flags after it.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PelraRel.Tests
{
    public class SpelerinstellingenTests
    {
        [Fact]
        public void BewarenEnTeruglezen()
        {
            File.Delete(Config.Data("settings.json"));
            var s = Spelerinstellingen.Laad();
            s.Venster = "Windowed"; s.Resolutie = "1280x720"; s.Kwaliteit = 3; s.Fps = 144; s.Limiet = 5;
            s.TijdensSpel = true; s.Achtergrond = false; s.NaStart = "tray"; s.Api = "dx11"; s.Schaal = 75;
            s.Bewaar();
            var t = Spelerinstellingen.Laad();
            Assert.Equal(s.AlsDict(), t.AlsDict());
            // Limiet is in megabytes: 5 becomes 5 × 1024 × 1024 = 5,242,880 bytes.
            Assert.Equal(5L * 1024 * 1024, t.LimietBytes);
            File.Delete(Config.Data("settings.json"));
        }

        [Fact]
        public void BestandVanVoorVersie3WordtOpgewaardeerd()
        {
            // With no v field the file counts as older than version 3; quality 9 comes back as 4,
            // vsync false still loads as VSync true, and loading rewrites the file with v 3.
            File.WriteAllText(Config.Data("settings.json"), "{\"background\":true,\"vsync\":false,\"fps\":60,\"quality\":9}");
            var s = Spelerinstellingen.Laad();
            // "background" betekende toen "tijdens het spel"; de achtergrondkeuze gaat aan.
            Assert.True(s.TijdensSpel);
            Assert.True(s.Achtergrond);
            Assert.True(s.VSync);
            Assert.False(s.VideoOvergedragen);
            Assert.Equal(4, s.Kwaliteit);
            Assert.Contains("\"v\":3", File.ReadAllText(Config.Data("settings.json")));
            File.Delete(Config.Data("settings.json"));
        }

        [Fact]
        public void SpelArgs()
        {
            var s = new Spelerinstellingen { Venster = "Windowed", Resolutie = "1280x720", Kwaliteit = 3,
                VideoOvergedragen = false, VSync = false, Fps = 60, Schaal = 75 };
            var args = s.SpelArgs().ToList();
            // The first argument holds all cvars; the rest are ResX, ResY and the windowed flag,
            // in that order.
            Assert.Equal(new[] { "-ResX=1280", "-ResY=720", "-windowed" }, args.Skip(1));
            var cvars = args[0].Substring("-ForceDPCVars=".Length).Split(',');
            // Quality 3 gives shadow quality 2 but global illumination 1, so each cvar has its own
            // mapping from the one quality level.
            Assert.Contains("sg.ShadowQuality=2", cvars);
            Assert.Contains("sg.GlobalIlluminationQuality=1", cvars);
            Assert.Contains("r.VSync=0", cvars);
            Assert.Contains("t.MaxFPS=60", cvars);
            Assert.Contains("r.ScreenPercentage=75", cvars);
            Assert.DoesNotContain(cvars, c => c.StartsWith("r.FullScreenMode"));

            // Een compact extra venster erft de weergave en draait zuinig.
            s.VideoOvergedragen = true; s.Venster = "Fullscreen";
            // With inheritDisplay and zuinig only the cvar argument remains: no resolution or
            // window flags, lowest shadows and a streaming pool of 256, and no VSync or fullscreen
            // cvar.
            var zuinig = s.SpelArgs(inheritDisplay: true, zuinig: true).Single().Split(',');
            Assert.Contains("sg.ShadowQuality=0", zuinig);
            Assert.Contains("r.Nanite.Streaming.StreamingPoolSize=256", zuinig);
            Assert.DoesNotContain(zuinig, c => c.StartsWith("r.VSync") || c.StartsWith("r.FullScreenMode"));
        }
    }
}
