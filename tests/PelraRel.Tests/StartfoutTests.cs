/*
 * Checks Startfout.Lees, which takes the lines read by LeesLog, the exit code, whether the game
 * had connected and how long it ran, and returns a reason key or null. The rows show that a
 * connected game gives no reason even with a DX12 error, and that an exit code with no log after 2
 * seconds gives nostart.
 */
using System;
using System.IO;
using Xunit;

namespace PelraRel.Tests
{
    public class StartfoutTests
    {
        // Eén log per reden: het einde van een echt spellog bepaalt waarom het spel niet startte.
        [Theory]
        [InlineData("LogD3D12RHI: Error: Your GPU does not support Shader Model 6", 1, false, 5, "gpu_sm6")]
        [InlineData("LogD3D12RHI: Error: DX12 is not supported on your system.", 1, false, 5, "dx12")]
        [InlineData("LogWindows: Failed to load 'VCRUNTIME140_1.dll' (GetLastError=126)", 1, false, 5, "vcredist")]
        [InlineData(null, -1073741515, false, 2, "nostart")]
        [InlineData("LogInit: Display: Starting Game.\nLogWindows: Error: Fatal error!", 3, false, 40, "unknown")]
        [InlineData("LogInit: Display: Starting Game.\nLogExit: Exiting.", 0, false, 40, null)]
        [InlineData("LogD3D12RHI: Error: DX12 is not supported on your system.", 1, true, 5, null)]
        public void RedenUitHetSpellog(string regels, int exitCode, bool verbonden, int seconden, string reden)
        {
            // A null row leaves log null, so LeesLog is called without a log file.
            string log = null;
            if (regels != null)
            {
                log = Path.Combine(Omgeving.NieuweMap("startfout"), "game.log");
                // Each log starts with a build line and uses CRLF endings, so the reason must come
                // from the last lines.
                File.WriteAllText(log, "LogInit: Build: 1.0\r\n" + regels.Replace("\n", "\r\n") + "\r\n");
            }
            Assert.Equal(reden, Startfout.Lees(Startfout.LeesLog(log), exitCode, verbonden, TimeSpan.FromSeconds(seconden)));
        }
    }
}
