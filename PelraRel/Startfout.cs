using System;
using System.IO;
using System.Text.RegularExpressions;

namespace PelraRel
{
    /// <summary>
    /// Waarom een spel dat de pijp van de launcher nooit bereikte niet startte, gelezen uit het
    /// einde van zijn log. De redenen zijn die van LauncherForm.NaSpel en de pagina.
    /// </summary>
    internal static class Startfout
    {
        static readonly Regex Sm6 = new Regex(@"Shader\s*Model\s*6|\bSM6\b|SM_6", RegexOptions.IgnoreCase);
        static readonly Regex Dx12 = new Regex(@"DX12 is not supported|D3D12 is not (supported|available)|Failed to create (a )?D3D12 device|No (suitable |compatible )?D3D12 adapter", RegexOptions.IgnoreCase);
        static readonly Regex VcRuntime = new Regex(@"vcruntime140|msvcp140|Visual C\+\+ (Redistributable|runtime)", RegexOptions.IgnoreCase);

        /// <summary>Het einde van het spellog, of null als het spel geen log schreef.</summary>
        public static string LeesLog(string spelLog)
        {
            return File.Exists(spelLog ?? "") ? Meldingen.Staart(spelLog, 200) : null;
        }

        /// <summary>
        /// "gpu_sm6", "dx12", "vcredist", "nostart" (gestorven voor er een log was) of "unknown";
        /// null als het spel startte (verbonden) of gewoon werd gesloten.
        /// </summary>
        public static string Lees(string log, int exitCode, bool verbonden, TimeSpan duur)
        {
            if (verbonden) return null;
            log = log ?? "";
            if (Sm6.IsMatch(log)) return "gpu_sm6";
            if (Dx12.IsMatch(log)) return "dx12";
            if (VcRuntime.IsMatch(log)) return "vcredist";
            if (exitCode == 0 && log.Contains("LogExit: Exiting.")) return null;
            // Geen log en meteen weg: het proces kwam niet eens tot zijn eerste regel.
            if (log.Trim().Length == 0 && duur < TimeSpan.FromSeconds(20)) return "nostart";
            return "unknown";
        }
    }
}
