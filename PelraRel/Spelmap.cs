/*
 * Reads, stores, creates and validates the game folder. The path is kept under a per-user registry
 * key, and a folder counts as an installation when any of several marker files or folders exists.
 * New folders get access rules limited to the current user, SYSTEM and the administrators, falling
 * back to plain creation. Controleer runs a chosen folder through a chain of checks: drive type,
 * path length, overlap with the current game folder, the launcher folder, Windows and OneDrive,
 * emptiness, and a write test. Overlap is tested on normalised text and again on paths resolved
 * through Echt, so a link or another spelling of the same folder is caught.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PelraRel {

    /// De speel-/installatiemap. Lees of kies de map waar het spel in staat.
    internal static class Spelmap {
        private const string Sleutel = @"Software\Obvetro4";
        public const string Naam = "Obvetro 4";
        /// Een langer pad voor een nieuwe doelmap weigeren we, zodat de
        /// bestanden erin binnen de padlengte van Windows blijven.
        private const int MaxMapLengte = 100;

        /// <summary>
        /// Yields null when the key or value is missing, the value is not a string, or reading
        /// throws.
        /// </summary>
        public static string Lees() {
            try {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Sleutel))
                    return k?.GetValue("GameFolder") as string;
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// CreateSubKey makes the key if needed; unlike Lees, errors here reach the caller.
        /// </summary>
        public static void Bewaar(string pad) {
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Sleutel))
                k.SetValue("GameFolder", pad);
        }

        /// <summary>
        /// Any one marker is enough, including traces of an unfinished block download, so a partial
        /// install also counts; an unreadable path counts as none.
        /// </summary>
        public static bool HeeftInstallatie(string map) {
            try {
                return File.Exists(Path.Combine(map, "geinstalleerd.json"))
                    || File.Exists(Path.Combine(map, "spel", "ObvetroFABLE.exe"))
                    || File.Exists(Path.Combine(map, "blokjes_bezig.json"))
                    || Directory.Exists(Path.Combine(map, "_blokjes_download"));
            } catch (Exception) { return false; }
        }

        /// Onze map: alleen voor deze gebruiker, SYSTEM en de beheerders.
        /// Mapjes die er onder staan, erven die rechten.
        private static DirectorySecurity Rechten() {
            var rechten = new DirectorySecurity();
            // This blocks rules inherited from the parent and drops the copies, so only the three
            // rules added below apply.
            rechten.SetAccessRuleProtection(true, false);
            var onder = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            foreach (var sid in new[] { WindowsIdentity.GetCurrent().User,
                                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) }) {
                rechten.AddAccessRule(new FileSystemAccessRule(sid,
                    FileSystemRights.FullControl, onder, PropagationFlags.None, AccessControlType.Allow));
            }
            return rechten;
        }

        /// Lukt beveiligen niet, dan de gewone map.
        public static void Maak(string map) {
            if (Directory.Exists(map)) return;
            // Only the final folder gets the restricted rules; its parents are created with normal
            // inherited rights. The trim matters because GetDirectoryName of "D:\Games\" would
            // return "D:\Games" itself.
            string ouder = Path.GetDirectoryName(Path.GetFullPath(map).TrimEnd('\\'));
            if (!string.IsNullOrEmpty(ouder)) Directory.CreateDirectory(ouder);
            try {
                Directory.CreateDirectory(map, Rechten());
            } catch (Exception e) when (e is UnauthorizedAccessException
                || e is PrivilegeNotHeldException
                || e is NotSupportedException) {
                // Setting rules can fail without the needed rights, so the folder is then created
                // without them.
                Directory.CreateDirectory(map);
            }
        }

        public static void Beveilig(string map) {
            Directory.SetAccessControl(map, Rechten());
        }

        /// De spelmap is van deze gebruiker, ook die al bestond.
        public static void Neem(string map) {
            // A new folder goes through Maak; an existing one has its rules replaced, and a
            // failure there is only logged.
            if (!Directory.Exists(map)) { Maak(map); return; }
            try { Beveilig(map); } catch (Exception e) {
                Log.Schrijf("spelmap beveiligen: " + e.GetType().Name);
            }
        }

        /// Een lokale schijf (geen netwerk of cd), met een volledig pad van
        /// meer dan drie tekens.
        public static bool Geldig(string pad) {
            try {
                if (string.IsNullOrWhiteSpace(pad)
                    || !System.Text.RegularExpressions.Regex.IsMatch(pad, @"^[A-Za-z]:\\")) return false;
                // e.g. "D:\Games\" becomes "D:\Games" (length 8, accepted), while "D:\" becomes
                // "D:" (length 2, rejected). Relative and UNC paths already fail the first
                // pattern.
                string map = Path.GetFullPath(pad).TrimEnd('\\');
                if (map.Length <= 3 || !System.Text.RegularExpressions.Regex.IsMatch(map, @"^[A-Za-z]:\\"))
                    return false;
                var type = new DriveInfo(map.Substring(0, 3)).DriveType;
                return type != DriveType.Network && type != DriveType.CDRom;
            } catch (Exception) { return false; }
        }

        /// De map echt open, ook als hij nog niet bestaat: we zoeken zijn eerste
        /// bestaande ouder.
        private static string Echt(string p) {
            // e.g. for "D:\Link\New\Game" where only "D:\Link" exists, the loop collects
            // "New\Game" into rest, opens "D:\Link", and appends rest to the path Windows reports
            // for it. If no part exists, or the handle or name lookup fails, the full path is
            // returned unresolved.
            try {
                string volledig = Path.GetFullPath(p);
                string rest = "";
                // A root such as "C:\" keeps its backslash, because "C:" alone would mean the
                // current directory on that drive.
                if (volledig.Length > 3) volledig = volledig.TrimEnd('\\');
                string deel = volledig;
                while (deel != null && !Directory.Exists(deel)) {
                    rest = Path.Combine(Path.GetFileName(deel), rest);
                    deel = Path.GetDirectoryName(deel);
                }
                if (deel == null) return volledig;
                // FILE_FLAG_BACKUP_SEMANTICS is what lets CreateFile return a handle to a
                // directory.
                using (SafeFileHandle h = CreateFile(deel, 0, 7, IntPtr.Zero, 3,
                        FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero)) {
                    if (h.IsInvalid) return volledig;
                    var buf = new StringBuilder(1024);
                    uint n = GetFinalPathNameByHandle(h, buf, (uint)buf.Capacity, 0);
                    // n is the length without the terminator; a value at or above the capacity
                    // means the buffer was too small and holds no path.
                    if (n == 0 || n >= buf.Capacity) return volledig;
                    string echt = buf.ToString();
                    // The long-path prefix is removed, and "\\?\UNC\server\share" becomes
                    // "\\server\share", so callers can detect a network path by its leading "\\".
                    echt = echt.StartsWith(@"\\?\UNC\") ? @"\\" + echt.Substring(8)
                         : echt.StartsWith(@"\\?\") ? echt.Substring(4) : echt;
                    return rest == "" ? echt : Path.Combine(echt, rest);
                }
            } catch (Exception) { return p; }
        }

        /// Dezelfde map, ook via een koppeling of een andere schrijfwijze van
        /// het pad.
        public static bool RaaktEcht(string a, string b) {
            // The textual test is tried first; the resolved test also catches links and short or
            // differently cased names.
            return Raakt(a, b) || Raakt(Echt(a), Echt(b));
        }

        /// Vrije ruimte op de schijf van de map, -1 als het niet lukt.
        public static long Vrij(string map) {
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(map))).AvailableFreeSpace; }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// e.g. "D:\Games" gives "D:"; a path that cannot be resolved gives an empty string.
        /// </summary>
        public static string Schijf(string map) {
            try { return Path.GetPathRoot(Path.GetFullPath(map)).TrimEnd('\\'); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// The added backslash keeps siblings apart: "D:\Gamesx\" does not start with "D:\Games\",
        /// so Binnen is false for that pair.
        /// </summary>
        private static string Norm(string p) { return Path.GetFullPath(p).TrimEnd('\\') + "\\"; }
        private static bool Gelijk(string a, string b) {
            return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }
        private static bool Binnen(string a, string b) {
            return !Gelijk(a, b) && Norm(a).StartsWith(Norm(b), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// True when the folders are equal or either one lies inside the other.
        /// </summary>
        private static bool Raakt(string a, string b) {
            return Gelijk(a, b) || Binnen(a, b) || Binnen(b, a);
        }

        /// De map waar de launcher staat. Draait hij uit een app-map met
        /// datum en tijd, dan telt de map daarboven.
        private static string Programma() {
            // A folder named "app-" followed by eight digits, a hyphen and six digits counts as a
            // versioned app folder, so its parent is returned.
            string eigen = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            if (System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(eigen),
                    @"^app-\d{8}-\d{6}$"))
                return Path.GetDirectoryName(eigen);
            return eigen;
        }

        /// Controleert een gekozen map als nieuwe spelmap. Geeft een foutmelding,
        /// of null als de map bruikbaar is; doel is dan de echte doelmap.
        public static string Controleer(string gekozen, string huidig, out string doel) {
            doel = null;
            string echte;
            try {
                if (string.IsNullOrWhiteSpace(gekozen) || !Path.IsPathRooted(gekozen))
                    return "Choose a folder on a drive of this PC (not a network folder).";
                echte = Path.GetFullPath(gekozen);
                // The root keeps its backslash here, so "D:\" is not trimmed to the drive-relative
                // "D:".
                if (echte.Length > 3) echte = echte.TrimEnd('\\');
            } catch (Exception) { return "This folder can't be used. Choose another folder."; }
            // Full paths starting with "\\" are UNC shares.
            if (echte.StartsWith(@"\\"))
                return "Choose a folder on a drive of this PC (not a network folder).";

            try {
                var info = new DriveInfo(Path.GetPathRoot(echte));
                // Only fixed and removable drives pass; readiness is checked after the type.
                if (info.DriveType != DriveType.Fixed && info.DriveType != DriveType.Removable)
                    return "Choose a folder on a drive of this PC (not a network folder).";
                if (!info.IsReady) return "That drive is not ready.";
            } catch (Exception) { return "Choose a folder on a drive of this PC (not a network folder)."; }

            // De map waar al een installatie staat, noemen we niet opnieuw.
            if (echte.Length > 3 && HeeftInstallatie(echte)) doel = echte;
            else if (HeeftInstallatie(Path.Combine(echte, Naam)))
                doel = Path.Combine(echte, Naam);
            else doel = string.Equals(Path.GetFileName(echte), Naam, StringComparison.OrdinalIgnoreCase)
                ? echte : Path.Combine(echte, Naam);

            // The length limit applies only to a new target; an existing installation is accepted
            // even when its path is longer.
            if (doel.Length > MaxMapLengte && !HeeftInstallatie(doel))
                return "This folder path is too long for Windows. Choose a folder with a shorter path, for example D:\\Games.";

            string doelEcht = Echt(doel);
            // A local path can still resolve, through a link, to a network share.
            if (doelEcht.StartsWith(@"\\"))
                return "Choose a folder on a drive of this PC (not a network folder).";
            if (Gelijk(doel, huidig) || Gelijk(doelEcht, Echt(huidig)))
                return "The game is already in this folder.";
            // The "-Test" sibling of the current folder is excluded as well.
            if (RaaktEcht(doel, huidig) || RaaktEcht(doel, huidig.TrimEnd('\\') + "-Test"))
                return "Choose a folder outside the current game folder.";
            // The folder that holds launcher.log is protected the same way as the launcher's own
            // folder.
            if (RaaktEcht(doel, Programma()) || RaaktEcht(doel, Path.GetDirectoryName(Config.Data("launcher.log"))))
                return "Choose a folder outside the Obvetro 4 program folder.";
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windows) && (Gelijk(doelEcht, windows) || Binnen(doelEcht, windows)))
                return "You can't install there. Choose a folder you can write to.";
            foreach (string elders in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }) {
                string od = Environment.GetEnvironmentVariable(elders);
                // Unset or relative variables are skipped; each remaining folder is checked
                // against both the textual and the resolved target.
                if (string.IsNullOrEmpty(od) || !Path.IsPathRooted(od)) continue;
                if (Gelijk(doelEcht, od) || Binnen(doelEcht, od)
                    || Gelijk(doel, od) || Binnen(doel, od))
                    return "Choose a folder outside OneDrive (it would upload the whole game to the cloud).";
            }
            try {
                // The ".verplaatsen" marker shows that a move into this folder was left
                // unfinished, so that target may be non-empty or already hold an installation.
                bool halfVerplaatst = File.Exists(Path.Combine(doel, ".verplaatsen"));
                if (Directory.Exists(doel) && !HeeftInstallatie(doel) && !halfVerplaatst
                    && Directory.EnumerateFileSystemEntries(doel).Any())
                    return "The folder \"" + doel + "\" already exists and is not empty. Choose another folder.";
                if (HeeftInstallatie(doel) && !halfVerplaatst && HeeftInstallatie(huidig))
                    return "There is already another Obvetro 4 installation in \"" + doel + "\". Choose another folder.";
            } catch (Exception) { return "You can't install there. Choose a folder you can write to."; }

            // The write test needs the folder to exist. A folder created only for this check is
            // removed again on both outcomes; the non-recursive delete removes it only if it is
            // empty.
            bool nieuw = !Directory.Exists(doel);
            try {
                Maak(doel);
                string proef = Path.Combine(doel, ".schrijfproef");
                File.WriteAllText(proef, "ok");
                File.Delete(proef);
            } catch (Exception) {
                if (nieuw) { try { Directory.Delete(doel); } catch (Exception) { } }
                return "You can't install there. Choose a folder you can write to.";
            }
            if (nieuw) { try { Directory.Delete(doel); } catch (Exception) { } }
            return null;
        }

        private const int FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string naam, uint toegang, uint delen,
            IntPtr sec, uint maak, uint vlaggen, IntPtr sjabloon);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle h,
            StringBuilder pad, uint lengte, uint vlaggen);
    }
}
