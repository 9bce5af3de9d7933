using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading.Tasks;

namespace PelraRel
{
    /// <summary>
    /// Eén vaste AppUserModelID voor een geïnstalleerde launcher (Windows 7 en later). Het proces
    /// krijgt hem meteen; de snelkoppelingen naar de stub krijgen hem ook, zodat Windows het
    /// vastgemaakte taakbalkpictogram houdt, welke app-* map er ook draait.
    /// </summary>
    internal static class ShellIdentity
    {
        public const string Id = "Obvetro4.Launcher";

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SetCurrentProcessExplicitAppUserModelID(string id);

        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLink { }

        /// <summary>Alleen de eerste methode wordt gebruikt; de rest van de vtable blijft onaangeroerd.</summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pad, int lengte, IntPtr data, uint vlaggen);
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PropertyKey { public Guid Fmtid; public uint Pid; }

        [StructLayout(LayoutKind.Sequential)]
        struct PropVariant { public ushort Vt; ushort r1, r2, r3; public IntPtr Waarde; IntPtr r4; }

        [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IPropertyStore
        {
            void GetCount(out uint aantal);
            void GetAt(uint i, out PropertyKey sleutel);
            void GetValue(ref PropertyKey sleutel, out PropVariant waarde);
            void SetValue(ref PropertyKey sleutel, ref PropVariant waarde);
            void Commit();
        }

        [DllImport("ole32.dll")]
        static extern int PropVariantClear(ref PropVariant waarde);

        static PropertyKey AppUserModelId = new PropertyKey { Fmtid = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), Pid = 5 };
        const ushort VtLpwstr = 31;

        /// <summary>Niets zonder installatie (root null); fouten gaan naar log.</summary>
        public static void Start(string root, Action<string> log, bool wachten)
        {
            if (root == null) return;
            try
            {
                // Voor het eerste venster, anders groepeert Windows het venster al onder het pad van de exe.
                int hr = SetCurrentProcessExplicitAppUserModelID(Id);
                if (hr < 0) log("shell-identiteit: 0x" + hr.ToString("X8"));
            }
            catch (Exception e) { log("shell-identiteit: " + e.GetType().Name); return; }
            string stub = Path.Combine(root, Zelfupdate.StubNaam);
            var werk = Task.Factory.StartNew(() => Snelkoppelingen(stub, log), TaskCreationOptions.LongRunning);
            if (wachten) werk.Wait();
        }

        /// <summary>De snelkoppelingen naar de stub in het startmenu, op het bureaublad en op de taakbalk.</summary>
        static void Snelkoppelingen(string stub, Action<string> log)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            foreach (var map in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.Combine(appData, "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar") })
            {
                try
                {
                    if (string.IsNullOrEmpty(map) || !Directory.Exists(map)) continue;
                    foreach (var lnk in Directory.EnumerateFiles(map, "*.lnk", SearchOption.AllDirectories))
                    {
                        try { Merk(lnk, stub); }
                        catch (Exception e) { log("shell-identiteit " + Path.GetFileName(lnk) + ": " + e.GetType().Name); }
                    }
                }
                catch (Exception e) { log("shell-identiteit: " + e.GetType().Name); }
            }
        }

        /// <summary>Een snelkoppeling naar de stub krijgt de AppUserModelID, als hij die nog niet heeft.</summary>
        static void Merk(string lnk, string stub)
        {
            object link = new ShellLink();
            try
            {
                ((IPersistFile)link).Load(lnk, 2 /* STGM_READWRITE */);
                var doel = new StringBuilder(260);
                ((IShellLinkW)link).GetPath(doel, doel.Capacity, IntPtr.Zero, 0);
                if (!string.Equals(Path.GetFullPath(doel.ToString()), Path.GetFullPath(stub), StringComparison.OrdinalIgnoreCase)) return;
                var store = (IPropertyStore)link;
                var sleutel = AppUserModelId;
                store.GetValue(ref sleutel, out PropVariant oud);
                bool al = oud.Vt == VtLpwstr && Marshal.PtrToStringUni(oud.Waarde) == Id;
                PropVariantClear(ref oud);
                if (al) return;
                var nieuw = new PropVariant { Vt = VtLpwstr, Waarde = Marshal.StringToCoTaskMemUni(Id) };
                try { store.SetValue(ref sleutel, ref nieuw); store.Commit(); }
                finally { PropVariantClear(ref nieuw); }
                ((IPersistFile)link).Save(null, true);
            }
            finally { Marshal.ReleaseComObject(link); }
        }
    }
}
