/*
 * Lists the window sizes the display dialog offers and fits the compact window into the usable
 * screen area. Sizes are "WIDTHxHEIGHT" strings, and every entry must parse as two integers or
 * ordering them throws.
 */
using System;
using System.Linq;

namespace PelraRel
{
    // Pure window-size choices for the display dialog.
    internal static class WindowSizes
    {
        public static readonly string[] Presets = { "932x582", "1024x640", "1280x720" };

        // Presets and client display modes together, without duplicates,
        // ordered by area.
        public static string[] Choices(string[] displayModes)
        {
            // Duplicates are dropped by exact string match, and entries are sorted by width times
            // height computed as a long so it cannot overflow; sizes with equal area keep their
            // input order.
            return Presets
                .Concat(displayModes)
                .Distinct()
                .OrderBy(s => { string[] p = s.Split('x'); return (long)int.Parse(p[0]) * int.Parse(p[1]); })
                .ToArray();
        }

        public static System.Drawing.Size FitCompact(int workWidth, int workHeight,
                                                     int frameWidth, int frameHeight)
        {
            // Caps each side at 932x582 after subtracting the window frame, with a floor of 1. For
            // example, a 1366x768 work area with a 16x39 frame stays at 932x582, while 800x600
            // gives 784x561.
            return new System.Drawing.Size(Math.Max(1, Math.Min(932, workWidth - frameWidth)),
                                            Math.Max(1, Math.Min(582, workHeight - frameHeight)));
        }
    }
}
