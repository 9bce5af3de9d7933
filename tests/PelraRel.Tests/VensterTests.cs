/*
 * Checks two helpers: ExtraVenster, which reads and prunes a saved window position in an ini file
 * against a list of work areas, and WebView2Herstel, which keeps a step marker file and moves the
 * WebView2 data folder aside.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace PelraRel.Tests
{
    public class VensterTests
    {
        [Fact]
        public void OnzichtbarePlekVergeten()
        {
            var ini = Path.Combine(Omgeving.NieuweMap("venster"), "GameUserSettings.ini");
            var werk = new[] { new Rectangle(0, 0, 1920, 1040) };
            var boven = ExtraVenster.Boven(new Size(16, 39));
            File.WriteAllText(ini, "[/Script/Engine.GameUserSettings]\r\nVersion=5\r\nWindowPositions=(X=100,Y=100)\r\n[Other]\r\nWindowPositions=(X=9000,Y=0)\r\n");
            // X=100,Y=100 lies inside the 1920 × 1040 work area, so nothing is removed; the X=9000
            // entry under [Other] is not considered.
            Assert.False(ExtraVenster.VergeetOnzichtbarePlek(ini, werk, boven));
            Assert.Equal(new Point(100, 100), ExtraVenster.BewaardePlek(ini));

            File.WriteAllText(ini, "[/Script/Engine.GameUserSettings]\r\nVersion=5\r\nWindowPositions=(X=5000,Y=300)\r\n+WindowPositions=(X=5000,Y=300)\r\n[Other]\r\nWindowPositions=(X=9000,Y=0)\r\n");
            // X=5000 lies outside, so both the plain and the + line go from the first section,
            // while [Other] stays unchanged.
            Assert.True(ExtraVenster.VergeetOnzichtbarePlek(ini, werk, boven));
            Assert.Null(ExtraVenster.BewaardePlek(ini));
            Assert.Equal("[/Script/Engine.GameUserSettings]\r\nVersion=5\r\n[Other]\r\nWindowPositions=(X=9000,Y=0)\r\n", File.ReadAllText(ini));
        }

        [Fact]
        public void WebView2Herstelstappen()
        {
            var merk = Config.Data("webview2-herstel.txt");
            File.Delete(merk);
            Assert.Equal(0, WebView2Herstel.GedaneStap());
            Assert.True(WebView2Herstel.ZetStap(1));
            Assert.Equal(1, WebView2Herstel.GedaneStap());
            // Een merk van meer dan een uur oud telt niet meer.
            File.WriteAllText(merk, "2|" + DateTime.UtcNow.AddHours(-2).Ticks);
            Assert.Equal(0, WebView2Herstel.GedaneStap());

            Directory.CreateDirectory(Path.Combine(WebView2Herstel.Gegevensmap, "EBWebView"));
            Assert.True(WebView2Herstel.ZetStap(2));
            // VerseGegevensmap moves the data folder aside to one WebView2.oud-* sibling; Geslaagd
            // then deletes the marker and those folders.
            Assert.True(WebView2Herstel.VerseGegevensmap());
            Assert.False(Directory.Exists(WebView2Herstel.Gegevensmap));
            var ouder = Path.GetDirectoryName(WebView2Herstel.Gegevensmap);
            Assert.Single(Directory.GetDirectories(ouder, "WebView2.oud-*"));
            WebView2Herstel.Geslaagd();
            Assert.False(File.Exists(merk));
            Assert.Empty(Directory.GetDirectories(ouder, "WebView2.oud-*"));
        }
    }
}
