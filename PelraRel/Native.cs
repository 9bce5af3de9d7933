using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PelraRel
{
    /// <summary>De Win32-aanroepen en -constanten van het venster.</summary>
    internal static class Native
    {
        public const int HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13,
            HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
        public const int WM_GETMINMAXINFO = 0x24, WM_STYLECHANGING = 0x7C, WM_NCLBUTTONDOWN = 0xA1;
        public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10,
            SWP_FRAMECHANGED = 0x20;

        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            public Point Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr h, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        public static extern int SetWindowLong(IntPtr h, int index, int waarde);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr h, IntPtr na, int x, int y, int b, int hg, uint vlaggen);
        [DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(IntPtr h, int attribuut, ref int waarde, int grootte);
        [DllImport("user32.dll")]
        public static extern int GetDpiForWindow(IntPtr h);
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr h, int bericht, IntPtr w, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool PostMessage(IntPtr h, int bericht, IntPtr w, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int RegisterWindowMessage(string naam);
        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(int pid);
        [DllImport("user32.dll")]
        static extern int GetSystemMetricsForDpi(int index, int dpi);

        const int SM_CYCAPTION = 4, SM_CXSIZEFRAME = 32, SM_CYSIZEFRAME = 33, SM_CXPADDEDBORDER = 92;

        /// <summary>Het bericht waarmee een tweede start de draaiende launcher naar voren haalt; 0 als het er niet is.</summary>
        public static readonly int WM_TOON = Registreer();

        static int Registreer()
        {
            try { return RegisterWindowMessage(Program.Naam + ".Toon"); }
            catch (Exception) { return 0; }
        }

        /// <summary>Een tweede start: de draaiende launcher naar voren laten komen.</summary>
        public static void ToonBestaand()
        {
            if (WM_TOON == 0) return;
            try
            {
                // De draaiende launcher mag het voorgrondvenster worden; elk venster op het
                // bureaublad krijgt het bericht, alleen dat van de launcher kent het.
                AllowSetForegroundWindow(-1);
                PostMessage((IntPtr)0xFFFF, WM_TOON, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception e) { Log.Schrijf("toon bestaande launcher: " + e.GetType().Name); }
        }

        /// <summary>
        /// De rand van een gewoon venster bij die DPI: beide zijranden in de breedte, de titelbalk
        /// met boven- en onderrand in de hoogte; 16x39 bij 96 dpi.
        /// </summary>
        public static Size FrameSize(int dpi)
        {
            try
            {
                int rand = GetSystemMetricsForDpi(SM_CXSIZEFRAME, dpi) + GetSystemMetricsForDpi(SM_CXPADDEDBORDER, dpi);
                int boven = GetSystemMetricsForDpi(SM_CYSIZEFRAME, dpi) + GetSystemMetricsForDpi(SM_CXPADDEDBORDER, dpi);
                if (rand > 0 && boven > 0) return new Size(2 * rand, GetSystemMetricsForDpi(SM_CYCAPTION, dpi) + 2 * boven);
            }
            catch (Exception) { }
            // Zonder de API (voor Windows 10 1607): de maten van 96 dpi, geschaald.
            return new Size((int)Math.Round(16 * dpi / 96.0), (int)Math.Round(39 * dpi / 96.0));
        }

        /// <summary>De clientgrootte van een compact spelvenster in dat werkgebied.</summary>
        public static Size CompactWindowSize(Rectangle werk, int dpi)
        {
            var rand = FrameSize(dpi);
            return WindowSizes.FitCompact(werk.Width, werk.Height, rand.Width, rand.Height);
        }
    }
}
