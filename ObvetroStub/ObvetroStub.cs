using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;

// The stable launcher stub. It carries no version of its own:
// it just runs whichever update folder next to it is the newest, so the game can
// update itself without ever replacing this file.
internal static class ObvetroStub
{
    const int Kansen = 2;
    const string Mutex = "Local\\Obvetro4TesterLauncher";

    [STAThread]
    static int Main(string[] args)
    {
        // Names like app-20240101-120000 sort ordinally newest first; only folders with the .klaar
        // marker and the launcher count as complete.
        var mappen = Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory, "app-*")
            .Where(d => Regex.IsMatch(Path.GetFileName(d), @"^app-\d{8}-\d{6}$") &&
                        File.Exists(Path.Combine(d, ".klaar")) &&
                        File.Exists(Path.Combine(d, "PelraRel.exe")))
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
            .ToList();
        // An existing mutex means a launcher instance is already running; then attempts are not
        // counted, so a restart while the game is open does not use up an update's chances.
        var al = System.Threading.Mutex.TryOpenExisting(Environment.GetEnvironmentVariable("OBVETRO_STUB_MUTEX") ?? Mutex, out var m);
        if (m != null) m.Dispose();
        for (var n = 0; n < mappen.Count; n++)
        {
            var map = mappen[n];
            var laatste = n == mappen.Count - 1;
            var gestart = Path.Combine(map, ".gestart");
            // Once .gestart exists, the folder is started without counting.
            if (!File.Exists(gestart))
            {
                var tel = Path.Combine(map, ".pogingen");
                var pogingen = 0;
                // A missing or unreadable counter counts as zero attempts.
                try { pogingen = int.Parse(File.ReadAllText(tel).Trim()); } catch (Exception) { }
                // With Kansen = 2, a folder whose count reads 2 is skipped unless it is the
                // oldest, which is always tried.
                if (pogingen >= Kansen && !laatste) continue; // Dit updatepakket mislukt at al: de vorige versie starten.
                if (!al) { try { File.WriteAllText(tel, (pogingen + 1).ToString()); } catch (Exception) { } } // De poging begonnen: tellen, tegen het herhalen van een patch die niet werkt.
            }
            try
            {
                // Each argument is quoted with its own quotes removed, so spaces survive; trailing
                // backslashes are doubled, so they do not escape the closing quote.
                Process.Start(new ProcessStartInfo(Path.Combine(map, "PelraRel.exe"), String.Join(" ", args.Select(a => "\"" + Regex.Replace(a.Replace("\"", ""), @"\\+$", "$0$0") + "\"")))
                {
                    UseShellExecute = false,
                    WorkingDirectory = map
                });
                return 0;
            }
            catch (Exception)
            {
                continue; // Die map kon niet worden gestart: de vorige versie dan.
            }
        }
        MessageBox.Show("Obvetro 4 is not installed correctly. Please run the installer again.", "Obvetro 4", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
    }
}
