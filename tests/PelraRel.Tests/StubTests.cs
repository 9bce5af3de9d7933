/*
 * Checks the stub launcher end to end. A tiny program is compiled and copied as PelraRel.exe into
 * several app folders next to a copy of the stub. Each run of the stub reveals, through a marker
 * file, which folder it started and with which arguments. AppMap builds one folder, optionally
 * marked finished; Start runs the stub and returns what the started program wrote. The test then
 * follows the attempt counter in .pogingen over repeated starts and the fall back to the previous
 * folder.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace PelraRel.Tests
{
    public class StubTests
    {
        /// <summary>Een app-map met een PelraRel.exe die alleen opschrijft dat hij gestart werd, en met wat.</summary>
        static string AppMap(string root, string naam, bool klaar, string exe)
        {
            var map = Directory.CreateDirectory(Path.Combine(root, naam)).FullName;
            File.Copy(exe, Path.Combine(map, "PelraRel.exe"));
            // The .klaar file holds the folder name; a folder without it is not considered
            // finished.
            if (klaar) File.WriteAllText(Path.Combine(map, ".klaar"), naam);
            return map;
        }

        static string Start(string root, string gestart, string argumenten = "--systeemvak")
        {
            // The marker is deleted first so a result left by an earlier start is never read back.
            File.Delete(gestart);
            var psi = new ProcessStartInfo(Path.Combine(root, "Obvetro 4.exe"), argumenten) { UseShellExecute = false };
            // A fresh mutex name for every run, so an earlier or parallel stub does not block this
            // one.
            psi.EnvironmentVariables["OBVETRO_STUB_MUTEX"] = "Local\\StubTest" + Guid.NewGuid().ToString("N");
            // The stub may exit before the program it launched has written the marker, so after
            // waiting up to 60 s for the stub the marker is polled for up to 300 × 100 ms = 30 s;
            // if it never appears, ReadAllText throws and the test fails.
            using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(60000));
            for (var t = 0; t < 300 && !File.Exists(gestart); t++) Thread.Sleep(100);
            return File.ReadAllText(gestart);
        }

        [Fact]
        public void StartDeNieuwsteMapEnNaTweePogingenDeVorige()
        {
            var root = Omgeving.NieuweMap("stub");
            var gestart = Path.Combine(root, "gestart.txt");
            var bron = Path.Combine(root, "spel.cs");
            // The compiled program writes gestart.txt into the parent of its own folder, which is
            // the test root, containing its folder name, a space and its arguments joined by |.
            File.WriteAllText(bron, "class P { static void Main(string[] a) { System.IO.File.WriteAllText(System.IO.Path.Combine("
                + "System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\\\')), \"gestart.txt\"),"
                + " System.IO.Path.GetFileName(System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\\\')) + \" \" + string.Join(\"|\", a)); } }");
            var exe = Path.Combine(root, "spel.exe");
            // Compiled with CodeDom into an executable; every app folder gets a copy of this one
            // file.
            var uit = new CSharpCodeProvider().CompileAssemblyFromFile(new CompilerParameters { OutputAssembly = exe, GenerateExecutable = true }, bron);
            Assert.False(uit.Errors.HasErrors);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Obvetro 4.exe"), Path.Combine(root, "Obvetro 4.exe"));
            var oud = AppMap(root, "app-20260101-120000", true, exe);
            var nieuw = AppMap(root, "app-20260201-120000", true, exe);
            AppMap(root, "app-20260301-120000", false, exe);   // zonder .klaar: niet af

            // The newest folder has no .klaar, so the middle one starts and its counter goes to 1.
            Assert.Equal("app-20260201-120000 --systeemvak", Start(root, gestart));
            Assert.Equal("1", File.ReadAllText(Path.Combine(nieuw, ".pogingen")));
            Assert.Equal("app-20260201-120000 --systeemvak", Start(root, gestart));
            // Twee pogingen zonder .gestart: het pakket werkt niet, de vorige versie start.
            Assert.Equal("app-20260101-120000 --systeemvak", Start(root, gestart));
            Assert.Equal("2", File.ReadAllText(Path.Combine(nieuw, ".pogingen")));
            Assert.Equal("1", File.ReadAllText(Path.Combine(oud, ".pogingen")));
            // Een map met een backslash aan het eind blijft een eigen argument.
            Assert.Equal("app-20260101-120000 C:\\map\\|--systeemvak", Start(root, gestart, "\"C:\\map\\\\\" --systeemvak"));
        }
    }
}
