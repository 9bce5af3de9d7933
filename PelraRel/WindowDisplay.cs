/*
 * Builds version-tagged stamp strings for a display choice, decides whether an existing game ini
 * may keep its display values, and rewrites that ini's GameUserSettings section. Inherit only
 * reads: it needs a marker file whose text equals a stamp from Stamp or LauncherStamp, plus a
 * complete, valid settings section. Seed and RecoverPending each build the full new file text and
 * pass it to Accept, which swaps it in through a temporary file. RecoverPending may call Seed
 * first and then rereads the file, so its Pending reset lands on top of what Seed wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PelraRel
{
    // The client's own window setting and the Play Now window are separate
    // choices. These functions choose the next start; a damaged swap is
    // recovered before use.
    internal static class WindowDisplay
    {
        /// <summary>
        /// Joins six fields with '|' after a "v2" tag, and the effective values default to the
        /// chosen ones; for example ("Windowed", "1280x720") gives
        /// "v2|Windowed|1280x720|normal|Windowed|1280x720".
        /// </summary>
        public static string Stamp(string mode, string size, bool compact = false,
                                   string effectiveMode = null, string effectiveSize = null)
        {
            return "v2|" + mode + "|" + size + "|" + (compact ? "compact" : "normal")
                 + "|" + (effectiveMode ?? mode) + "|" + (effectiveSize ?? size);
        }

        /// <summary>
        /// For Borderless, the chosen size is always stamped as "desktop", and so is the effective
        /// size unless compact is set; any other mode is stamped unchanged.
        /// </summary>
        public static string LauncherStamp(string mode, string size, bool compact,
                                           string effectiveMode, string effectiveSize)
        {
            if (mode == "Borderless")
                return Stamp(mode, "desktop", compact, effectiveMode, compact ? effectiveSize : "desktop");
            return Stamp(mode, size, compact, effectiveMode, effectiveSize);
        }

        // Only an exact v5 UE config inherits its display values.
        public static bool Inherit(string ini, string marker, string stamp)
        {
            try
            {
                // A missing marker file raises an IOException, which the catch below turns into
                // false, so there is no inheriting without a stamp match.
                if (File.ReadAllText(marker) != stamp) return false;
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                bool graphics = false;
                foreach (string raw in File.ReadAllLines(ini))
                {
                    // Lines are trimmed and a leading byte-order mark is dropped, so a header on
                    // the file's first line still starts with '['.
                    string line = raw.Trim().TrimStart('\uFEFF');
                    // Each header line switches the flag, so only keys inside the GameUserSettings
                    // section are collected; if a key repeats, the last value wins.
                    if (line.StartsWith("[")) graphics = line.Equals("[/Script/Engine.GameUserSettings]", StringComparison.OrdinalIgnoreCase);
                    else
                    {
                        int equal = line.IndexOf('=');
                        if (graphics && equal > 0) values[line.Substring(0, equal).Trim()] = line.Substring(equal + 1).Trim();
                    }
                }
                string version, width, height, fullscreen;
                int parsedVersion, parsedWidth, parsedHeight, parsedFullscreen;
                // All four keys must parse: Version exactly 5, both sizes above zero and
                // FullscreenMode from 0 to 2. One missing or bad key makes the whole result false.
                return values.TryGetValue("Version", out version) && int.TryParse(version, out parsedVersion) && parsedVersion == 5
                    && values.TryGetValue("ResolutionSizeX", out width) && int.TryParse(width, out parsedWidth) && parsedWidth > 0
                    && values.TryGetValue("ResolutionSizeY", out height) && int.TryParse(height, out parsedHeight) && parsedHeight > 0
                    && values.TryGetValue("FullscreenMode", out fullscreen) && int.TryParse(fullscreen, out parsedFullscreen) && parsedFullscreen >= 0 && parsedFullscreen <= 2;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        // Write the clean mode of the next start and keep every other setting.
        public static void Seed(string ini, string mode, string size)
        {
            // The size must be "WIDTHxHEIGHT" with two positive integers; "1280x720" passes, while
            // "1280" or "0x720" throw before the file is touched.
            string[] parts = size.Split('x');
            int width, height;
            if (parts.Length != 2 || !int.TryParse(parts[0], out width) || !int.TryParse(parts[1], out height) || width <= 0 || height <= 0)
                throw new ArgumentException("Invalid display size");
            // Mode names map to 2, 1 and 0. PreferredFullscreenMode is 0 only for Fullscreen and 1
            // for both other modes, so Borderless writes 1/1/1 and Fullscreen writes 0/0/0.
            int fullscreen = mode == "Windowed" ? 2 : mode == "Borderless" ? 1 : mode == "Fullscreen" ? 0 : -1;
            if (fullscreen < 0) throw new ArgumentException("Invalid display mode");
            var target = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"Version","5"}, {"ResolutionSizeX",width.ToString()}, {"ResolutionSizeY",height.ToString()},
                {"LastUserConfirmedResolutionSizeX",width.ToString()}, {"LastUserConfirmedResolutionSizeY",height.ToString()},
                {"FullscreenMode",fullscreen.ToString()}, {"LastConfirmedFullscreenMode",fullscreen.ToString()},
                {"PreferredFullscreenMode",fullscreen==0 ? "0" : "1"}
            };
            string text = File.Exists(ini) ? File.ReadAllText(ini) : "";
            // The file keeps its line-ending style: CRLF if any appears, otherwise LF; an empty or
            // missing file gets LF.
            string eol = text.Contains("\r\n") ? "\r\n" : "\n";
            var output = new List<string>();
            bool inSection = false, sawSection = false;
            var remaining = new HashSet<string>(target.Keys, StringComparer.OrdinalIgnoreCase);
            // Writes every target key not yet seen in the section, then empties the set, so a key
            // is never appended twice.
            Action flush = delegate { foreach (string key in remaining) output.Add(key + "=" + target[key]); remaining.Clear(); };

            foreach (string original in text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = original.Trim().TrimStart('\uFEFF');
                if (line.StartsWith("["))
                {
                    // Missing keys go in before the next header line is copied, which puts them at
                    // the end of the GameUserSettings section.
                    if (inSection) flush();
                    inSection = line.Equals("[/Script/Engine.GameUserSettings]", StringComparison.OrdinalIgnoreCase);
                    if (inSection) sawSection = true;
                }
                int equal = line.IndexOf('=');
                string value;
                // Target keys inside the section get their new value, and a key that appears twice
                // is rewritten both times; every other line, including unknown keys, is copied
                // exactly as it was.
                if (inSection && equal > 0 && target.TryGetValue(line.Substring(0, equal).Trim(), out value))
                {
                    string key = line.Substring(0, equal).Trim(); remaining.Remove(key); output.Add(key + "=" + value);
                }
                else output.Add(original);
            }
            // With no such section in the file, a header is appended at the end; the flush below
            // then adds all target keys after it. If the section was the last one, that same flush
            // adds its missing keys.
            if (!sawSection) { output.Add("[/Script/Engine.GameUserSettings]"); inSection = true; }
            if (inSection) flush();
            Accept(ini, String.Join(eol, output));
        }

        // If the client closed during the trial, restore the exact previous display.
        public static void RecoverPending(string ini)
        {
            // With no ini there is no trial to undo, so nothing is written.
            if (!File.Exists(ini)) return;
            bool inTrial = false, pending = false, haveMode = false;
            int modeX = 0, modeY = 0, mode = -1;
            foreach (string raw in File.ReadAllLines(ini))
            {
                string line = raw.Trim().TrimStart('\uFEFF');
                // Only keys under the trial section header count; a key that fails to parse leaves
                // its value at 0, so the check below fails.
                if (line.StartsWith("[")) { inTrial = line.Equals("[Obvetro.DisplayTrial]", StringComparison.OrdinalIgnoreCase); continue; }
                if (!inTrial) continue;
                int equal = line.IndexOf('=');
                if (equal <= 0) continue;
                string key = line.Substring(0, equal).Trim(), value = line.Substring(equal + 1).Trim();
                if (key.Equals("Pending", StringComparison.OrdinalIgnoreCase)) pending = value == "1" || value.Equals("True", StringComparison.OrdinalIgnoreCase);
                if (key.Equals("PreviousX", StringComparison.OrdinalIgnoreCase)) Int32.TryParse(value, out modeX);
                if (key.Equals("PreviousY", StringComparison.OrdinalIgnoreCase)) Int32.TryParse(value, out modeY);
                if (key.Equals("PreviousMode", StringComparison.OrdinalIgnoreCase)) haveMode = Int32.TryParse(value, out mode);
            }
            // Unless Pending is "1" or "True", the file is left untouched.
            if (!pending) return;
            // The previous display is restored only when both sizes are positive and the mode is 0
            // to 2; for example X=1920, Y=1080, Mode=1 seeds Borderless at "1920x1080". Pending is
            // cleared either way.
            if (modeX > 0 && modeY > 0 && haveMode && mode >= 0 && mode <= 2)
                Seed(ini, mode == 2 ? "Windowed" : mode == 1 ? "Borderless" : "Fullscreen", modeX + "x" + modeY);
            // Reread after Seed may have rewritten the file, so the Pending change is made on top
            // of the restored values.
            string text = File.ReadAllText(ini);
            string eol = text.Contains("\r\n") ? "\r\n" : "\n";
            var output = new List<string>();
            inTrial = false;
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                string trim = raw.Trim().TrimStart('\uFEFF');
                if (trim.StartsWith("[")) inTrial = trim.Equals("[Obvetro.DisplayTrial]", StringComparison.OrdinalIgnoreCase);
                int equal = trim.IndexOf('=');
                // Only Pending lines in the trial section are replaced with "Pending=False"; all
                // other lines keep their original, untrimmed text.
                output.Add(inTrial && equal > 0 && trim.Substring(0, equal).Trim().Equals("Pending", StringComparison.OrdinalIgnoreCase) ? "Pending=False" : raw);
            }
            Accept(ini, String.Join(eol, output));
        }

        public static void Accept(string path, string text)
        {
            // A new GUID in the name keeps the temp file from clashing with another writer or with
            // an earlier leftover.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                // File.Replace needs an existing target, so a first write moves the temp file into
                // place instead; no backup is kept.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            finally
            {
                // After success the temp file is gone; after a failure it is removed here and the
                // exception still propagates.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
    }
}
