using System;
using System.IO;
using System.Text;

namespace PelraRel
{
    /// <summary>
    /// Het logboek van de launcher: launcher.log in de gegevensmap, waar ook de spellogs staan.
    /// Elke regel krijgt een tijdstip; voorbij een maximale grootte begint het bestand opnieuw en
    /// blijft er één vorige kopie.
    /// </summary>
    internal static class Log
    {
        const long MaxGrootte = 4 * 1024 * 1024;
        static readonly object slot = new object();

        public static string Pad { get { return Config.Data("launcher.log"); } }

        /// <summary>Begint deze run: eerst ruimte maken, dan één regel met de bouwversie.</summary>
        public static void Start()
        {
            Schrijf("---- PelraRel " + Bouw.Versie + " gestart (pid " + System.Diagnostics.Process.GetCurrentProcess().Id + ") ----");
        }

        /// <summary>Eén regel, van elke thread; gooit nooit.</summary>
        public static void Schrijf(string tekst)
        {
            try
            {
                lock (slot)
                {
                    var pad = Pad;
                    // Te groot: de vorige kopie vervangen en opnieuw beginnen.
                    var info = new FileInfo(pad);
                    if (info.Exists && info.Length > MaxGrootte)
                    {
                        var vorige = Path.ChangeExtension(pad, ".vorige.log");
                        if (File.Exists(vorige)) File.Delete(vorige);
                        File.Move(pad, vorige);
                    }
                    File.AppendAllText(pad, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + tekst + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception) { }
        }
    }
}
