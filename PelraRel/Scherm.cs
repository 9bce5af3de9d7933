using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelraRel
{
    /// <summary>
    /// Het hoofdscherm en de videokaart, uit de bronnen van Windows zelf (de beeldscherminstellingen
    /// en de registersleutel van de beeldschermadapter). Lukt een bron niet, dan een veilige
    /// standaard, zodat Spelerinstellingen overal gemaakt kan worden.
    /// </summary>
    internal static class Scherm
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency,
                dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2,
                dmPanningWidth, dmPanningHeight;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplaySettings(string apparaat, int stand, ref DEVMODE dm);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool EnumDisplayDevices(string apparaat, int nummer, ref DISPLAY_DEVICE dd, int vlaggen);

        const int HuidigeStand = -1, PrimairApparaat = 4;

        /// <summary>Het hoofdscherm als "BxH"; 1920x1080 als het niet te lezen is.</summary>
        public static string Bureaublad()
        {
            try
            {
                var b = Screen.PrimaryScreen.Bounds;
                if (b.Width > 0 && b.Height > 0) return b.Width + "x" + b.Height;
            }
            catch (Exception) { }
            return "1920x1080";
        }

        /// <summary>De standen van het hoofdscherm als "BxH", zonder dubbele, de kleinste eerst.</summary>
        public static string[] Resoluties()
        {
            var standen = new List<KeyValuePair<int, int>>();
            try
            {
                var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
                for (int i = 0; EnumDisplaySettings(null, i, ref dm); i++)
                    if (dm.dmPelsWidth > 0 && dm.dmPelsHeight > 0) standen.Add(new KeyValuePair<int, int>(dm.dmPelsWidth, dm.dmPelsHeight));
            }
            catch (Exception) { }
            // Zonder de lijst van Windows: alleen het bureaublad zelf.
            if (standen.Count == 0) return new[] { Bureaublad() };
            return standen.Distinct().OrderBy(s => (long)s.Key * s.Value).ThenBy(s => s.Key)
                .Select(s => s.Key + "x" + s.Value).ToArray();
        }

        /// <summary>De verversingsfrequentie van het hoofdscherm; 60 als die onbekend is.</summary>
        public static int StandaardFps()
        {
            try
            {
                var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
                // 0 en 1 betekenen "de standaard van de hardware".
                if (EnumDisplaySettings(null, HuidigeStand, ref dm) && dm.dmDisplayFrequency > 1) return dm.dmDisplayFrequency;
            }
            catch (Exception) { }
            return 60;
        }

        static readonly Lazy<KeyValuePair<string, int>> kaart = new Lazy<KeyValuePair<string, int>>(LeesKaart);

        /// <summary>De naam van de videokaart van het hoofdscherm, "" als die onbekend is.</summary>
        public static string Videokaart { get { return kaart.Value.Key; } }

        /// <summary>Het eigen videogeheugen in MB, 0 als het onbekend is.</summary>
        public static int VideoMB { get { return kaart.Value.Value; } }

        static KeyValuePair<string, int> LeesKaart()
        {
            string naam = "";
            int mb = 0;
            try
            {
                var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
                for (int i = 0; EnumDisplayDevices(null, i, ref dd, 0); i++, dd.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)))
                {
                    if ((dd.StateFlags & PrimairApparaat) == 0) continue;
                    naam = dd.DeviceString ?? "";
                    // DeviceKey is \Registry\Machine\System\...\Video\{id}\0000: de sleutel van de adapter.
                    const string Machine = @"\Registry\Machine\";
                    if (dd.DeviceKey != null && dd.DeviceKey.StartsWith(Machine, StringComparison.OrdinalIgnoreCase))
                        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(dd.DeviceKey.Substring(Machine.Length)))
                            mb = Geheugen(k);
                    break;
                }
            }
            catch (Exception e) { Log.Schrijf("videokaart: " + e.GetType().Name); }
            return new KeyValuePair<string, int>(naam, mb);
        }

        /// <summary>qwMemorySize (QWORD) is er vanaf 4 GB; MemorySize is een DWORD of vier bytes.</summary>
        static int Geheugen(Microsoft.Win32.RegistryKey k)
        {
            if (k == null) return 0;
            object q = k.GetValue("HardwareInformation.qwMemorySize"), d = k.GetValue("HardwareInformation.MemorySize");
            long bytes = q is long ? (long)q
                : d is int ? (uint)(int)d
                : d is byte[] b && b.Length >= 4 ? BitConverter.ToUInt32(b, 0) : 0;
            return (int)(bytes / (1024 * 1024));
        }

        /// <summary>
        /// De hoogste kwaliteit (1-4) die bij het bureaublad in het videobudget past; 2 als het
        /// videogeheugen onbekend is.
        /// </summary>
        public static int AanbevolenKwaliteit()
        {
            long budget = Videogeheugen.Budget(VideoMB);
            if (budget < 0) return 2;
            var d = Bureaublad().Split('x');
            long pixels = long.Parse(d[0]) * long.Parse(d[1]);
            for (int k = 4; k > 1; k--) if (Videogeheugen.Nodig(k, pixels) <= budget) return k;
            return 1;
        }
    }
}
