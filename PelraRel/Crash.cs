namespace PelraRel
{
    /// <summary>
    /// Gegevens voor een crashverslag: de map, de exitcode, het spellog, de versie, de held, de reden en de GPU.
    /// </summary>
    internal sealed class Crash
    {
        /// <summary>
        /// Gpu starts as an empty string, so it is not null when never set; the other fields
        /// default to null or 0.
        /// </summary>
        public string Map;
        public int ExitCode;
        public string SpelLog;
        public string Versie;
        public string Held;
        public string Reden;
        public string Gpu = "";
    }
}
