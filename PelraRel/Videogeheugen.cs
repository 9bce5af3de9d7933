namespace PelraRel
{
    /// <summary>
    /// Schat het videogeheugen (MB) dat een stand nodig heeft: een gemeten waarde per kwaliteit bij
    /// 1920x1080 met marge, plus een toeslag per megapixel daarboven.
    /// </summary>
    internal static class Videogeheugen
    {
        /// <summary>Marge in MB bovenop het gemeten gebruik.</summary>
        public const int DrukteMarge = 300;

        /// <summary>Extra MB per megapixel boven 1920x1080.</summary>
        public const int PerMegapixel = 110;
        /// <summary>Gemeten gebruik in MB per kwaliteit bij 1920x1080.</summary>
        private static readonly int[] Gemeten1080 = { 2808, 3322, 4074, 4767 };
        /// <summary>
        /// Example: quality 1 needs 2808 + 300 = 3108 MB at 1920x1080.
        /// </summary>
        public static readonly int[] Op1080 = {
            Gemeten1080[0] + DrukteMarge, Gemeten1080[1] + DrukteMarge,
            Gemeten1080[2] + DrukteMarge, Gemeten1080[3] + DrukteMarge
        };

        private const long Pixels1080 = 1920L * 1080L;

        public static int Nodig(int kwaliteit, long pixels)
        {
            var index = System.Math.Max(1, System.Math.Min(4, kwaliteit)) - 1;
            var boven = pixels - Pixels1080;
            // Example: 3840x2160 is 6,220,800 pixels more, times 110 / 1,000,000 = 684 MB extra.
            // Smaller screens get no reduction.
            return Op1080[index] + (int)System.Math.Max(0, boven * PerMegapixel / 1000000);
        }

        /// <summary>
        /// Bruikbaar budget: 92% van het videogeheugen min 400 MB, of -1 als het videogeheugen onbekend is.
        /// </summary>
        public static long Budget(long vramMb) => vramMb > 0 ? vramMb * 92 / 100 - 400 : -1;
    }
}
