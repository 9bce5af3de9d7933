using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace PelraRel
{
    internal sealed class Spelerinstellingen
    {
        // De kwaliteitsgroepen van het spel (sg.<Groep>Quality).
        public static readonly string[] Groepen = { "ViewDistance", "AntiAliasing", "Shadow", "GlobalIllumination", "Reflection", "PostProcess", "Texture", "Effects", "Foliage", "Shading", "Landscape" };

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public static readonly int[] FpsStappen = { 30, 60, 90, 120, 144, 165, 240, 0 };
        public static readonly int[] Schalen = { 0, 100, 85, 75, 67, 50 };
        public static readonly int[] Limieten = { 0, 1, 2, 5, 10, 25, 50 };

        public string Resolutie = Scherm.Bureaublad();
        public string Venster = "Borderless";
        public int Kwaliteit = Scherm.AanbevolenKwaliteit();
        public bool Effecten = true;
        public int Fps = Scherm.StandaardFps();
        public bool VSync = true;
        public bool VideoOvergedragen = true;
        public string Api = "auto";
        public string ApiAutoKaart = "";
        public string ApiAutoDatum = "";
        public string NaStart = "minimize";
        public int Schaal;
        public int Limiet;
        public bool TijdensSpel;
        public bool MetWindows;
        public bool Achtergrond = true;

        public long LimietBytes { get { return (long)Limiet * 1024 * 1024; } }

        /// <summary>De resoluties voor de gekozen stand: volledig scherm krijgt die van het scherm, anders de venstermaten.</summary>
        public static string[] Resoluties(string mode = "Windowed")
        {
            return mode == "Fullscreen" ? Scherm.Resoluties() : WindowSizes.Choices(Scherm.Resoluties());
        }

        public static Spelerinstellingen Laad()
        {
            var instellingen = new Spelerinstellingen();
            try
            {
                var d = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Config.Data("settings.json")));
                instellingen.Neem(d);
                // Zonder "fps"/"vsync" in het bestand geldt de video als overgedragen.
                instellingen.VideoOvergedragen = d == null || !d.ContainsKey("fps") && !d.ContainsKey("vsync") ||
                    d.TryGetValue("videoHandedOver", out var v) && v is bool && (bool)v;
                // Voor v3 stond "Tijdens spel" onder "background"; de achtergrondkeuze gaat dan naar aan.
                object versie;
                // Before version 3 the "background" key meant "during play", so it is read into
                // TijdensSpel and the background choice is forced on; the earlier Neem call had
                // already read it as Achtergrond.
                if (d != null && Convert.ToInt32(d.TryGetValue("v", out versie) ? versie : 0) < 3)
                {
                    object oud;
                    instellingen.TijdensSpel = d.TryGetValue("background", out oud) && oud is bool && (bool)oud;
                    instellingen.Achtergrond = true;
                }
                // Bestanden zonder versie: VSync gaat naar de nieuwe standaard (aan).
                if (d != null && !d.ContainsKey("v") && !instellingen.VSync)
                {
                    // Saving here rewrites the file with "v" set to 3, so this upgrade runs at
                    // most once; if saving throws, the catch below also drops it silently.
                    instellingen.VSync = true;
                    instellingen.Bewaar();
                    Log.Schrijf("instellingen: VSync naar de nieuwe standaard (aan)");
                }
            }
            catch { }
            return instellingen;
        }

        public void Neem(Dictionary<string, object> d)
        {
            if (d == null) { return; }
            object w, res, kw, fp, sc, vs, fx, na, li, ac, api;
            if (d.TryGetValue("window", out w) && new[] { "Windowed", "Borderless", "Fullscreen" }.Contains(w as string))
            {
                Venster = (string)w;
            }
            // The window mode is read first because the allowed resolutions depend on it; a
            // resolution outside that list keeps the default.
            if (d.TryGetValue("resolution", out res) && Resoluties(Venster).Contains(res as string))
            {
                Resolutie = (string)res;
            }
            // Een resolutie die het scherm niet meer kent, valt terug op het bureaublad.
            if (Venster == "Fullscreen" && !Resoluties(Venster).Contains(Resolutie))
            {
                Resolutie = Scherm.Bureaublad();
            }
            // Quality is clamped to 1-4 rather than rejected, so 0 becomes 1 and 9 becomes 4; a
            // non-numeric value throws and ends loading.
            if (d.TryGetValue("quality", out kw)) { Kwaliteit = Math.Max(1, Math.Min(4, Convert.ToInt32(kw))); }
            if (d.TryGetValue("fps", out fp))
            {
                var v = Convert.ToInt32(fp);
                // Only listed steps are accepted; 0 in FpsStappen stands for no cap.
                if (FpsStappen.Contains(v)) { Fps = v; }
            }
            if (d.TryGetValue("scale", out sc))
            {
                var v = Convert.ToInt32(sc);
                if (Schalen.Contains(v)) { Schaal = v; }
            }
            if (d.TryGetValue("vsync", out vs)) { VSync = vs is bool && (bool)vs; }
            // A non-bool value keeps effects on, unlike the other flags, which treat it as off.
            if (d.TryGetValue("effects", out fx)) { Effecten = !(fx is bool) || (bool)fx; }
            if (d.TryGetValue("afterLaunch", out na) && new[] { "minimize", "tray", "open" }.Contains(na as string))
            {
                NaStart = (string)na;
            }
            if (d.TryGetValue("limit", out li))
            {
                var v = Convert.ToInt32(li);
                if (Limieten.Contains(v)) { Limiet = v; }
            }
            // This key means the background choice only from version 3 on; Laad overrides it for
            // older files.
            if (d.TryGetValue("background", out ac)) { Achtergrond = ac is bool && (bool)ac; }
            object tijdens;
            if (d.TryGetValue("duringPlay", out tijdens)) { TijdensSpel = tijdens is bool && (bool)tijdens; }
            object metWin;
            if (d.TryGetValue("withWindows", out metWin)) { MetWindows = metWin is bool && (bool)metWin; }
            if (d.TryGetValue("api", out api) && new[] { "auto", "dx12", "dx11" }.Contains(api as string))
            {
                Api = (string)api;
            }
            object kaart, apidatum;
            if (d.TryGetValue("apiAutoCard", out kaart) && kaart is string) { ApiAutoKaart = (string)kaart; }
            if (d.TryGetValue("apiAutoDate", out apidatum) && apidatum is string) { ApiAutoDatum = (string)apidatum; }
        }

        /// <summary>
        /// Every field is written with "v" 3, which marks the file as upgraded for the checks in
        /// Laad.
        /// </summary>
        public Dictionary<string, object> AlsDict()
        {
            return new Dictionary<string, object>
            {
                { "resolution", Resolutie }, { "window", Venster }, { "quality", Kwaliteit }, { "fps", Fps },
                { "scale", Schaal }, { "vsync", VSync }, { "effects", Effecten }, { "afterLaunch", NaStart },
                { "limit", Limiet }, { "background", Achtergrond }, { "videoHandedOver", VideoOvergedragen },
                { "api", Api }, { "apiAutoCard", ApiAutoKaart }, { "apiAutoDate", ApiAutoDatum },
                { "duringPlay", TijdensSpel }, { "withWindows", MetWindows }, { "v", 3 }
            };
        }

        /// <summary>
        /// Throws on write errors; callers decide whether to catch.
        /// </summary>
        public void Bewaar()
        {
            File.WriteAllText(Config.Data("settings.json"), Json.Serialize(AlsDict()));
        }

        /// <summary>Legt eenmalig vast dat fps en VSync aan het spel zijn overgedragen en bewaart dat.</summary>
        public void VideoOverdrachtKlaar()
        {
            // Runs only once: after the flag is set, SpelArgs stops sending VSync and FPS so the
            // game's own choice wins.
            if (VideoOvergedragen) { return; }
            VideoOvergedragen = true;
            try { Bewaar(); }
            catch (Exception ex) { Log.Schrijf("instellingen bewaren: " + ex.GetType().Name); }
            Log.Schrijf("instellingen: fps " + Fps + " en VSync " + (VSync ? "aan" : "uit") + " overgedragen aan het spel (SETTINGS > VIDEO)");
        }

        /// <summary>Het niveau (0-3) van een groep bij een kwaliteit (1-4). Bij kwaliteit 3 staan
        /// GlobalIllumination en Effects een niveau lager, bij kwaliteit 2 staat GlobalIllumination op het laagste.</summary>
        public static int GroepNiveau(int kwaliteit, string groep)
        {
            // Example: quality 3 gives level 2 for most groups but 1 for GlobalIllumination and
            // Effects; quality 2 gives 1, with GlobalIllumination at 0.
            var index = Math.Max(1, Math.Min(4, kwaliteit)) - 1;
            if (kwaliteit == 3 && (groep == "GlobalIllumination" || groep == "Effects")) { index = 1; }
            if (kwaliteit == 2 && groep == "GlobalIllumination") { index = 0; }
            return index;
        }

        /// <summary>
        /// inheritDisplay geeft de weergavestand (venster, schermstand, resolutie) niet door: tijdens het
        /// spel heeft het spel die al zelf (F11). Anders kan elke heropstart (vernieuwen, OPEN OBVETRO)
        /// de stand terugzetten naar wat er bij de start stond. Kwaliteit, FPS, schaal en de cvars gaan
        /// wel mee, want die wijzigt het spel niet.
        /// </summary>
        public IEnumerable<string> SpelArgs(bool inheritDisplay = false, bool zuinig = false)
        {
            // Borderless always uses the desktop size whatever Resolutie holds; the value must
            // have the form "WxH" or the ResX and ResY lines fail.
            var parts = (Venster == "Borderless" ? Scherm.Bureaublad() : Resolutie).Split('x');
            var cvars = new List<string>();
            // Zuinig: de laagste kwaliteit plus de zuinige cvars.
            var niveau = zuinig ? ExtraVenster.ZuinigKwaliteit : Kwaliteit;
            foreach (var groep in Groepen)
            {
                cvars.Add(string.Format("sg.{0}Quality={1}", groep, GroepNiveau(niveau, groep)));
            }
            if (zuinig) { cvars.AddRange(ExtraVenster.ZuinigCvars); }
            // VSync en fps alleen zolang ze nog niet aan het spel zijn overgedragen.
            if (!VideoOvergedragen)
            {
                cvars.Add("r.VSync=" + (VSync ? 1 : 0));
                // With VSync on and a cap of 0 or at least the standard rate, 0 (uncapped) is sent
                // so VSync alone limits the frame rate; e.g. VSync with 240 on a 144 standard
                // gives 0.
                cvars.Add("t.MaxFPS=" + (VSync && (Fps == 0 || Fps >= Scherm.StandaardFps()) ? 0 : Fps));
            }
            if (!inheritDisplay && Venster != "Windowed")
            {
                // 0 is exclusive fullscreen and 1 is borderless; windowed sends no mode.
                cvars.Add("r.FullScreenMode=" + (Venster == "Fullscreen" ? 0 : 1));
            }
            if (Schaal > 0)
            {
                // Vaste renderschaal: kwaliteitsschaal en dynamische resolutie uit.
                cvars.Add("sg.ResolutionQuality=0");
                cvars.Add("r.ScreenPercentage=" + Schaal);
                cvars.Add("r.ScreenPercentage.Default.Desktop.Mode=0");
                cvars.Add("r.DynamicRes.OperationMode=0");
            }
            // All cvars travel as one comma-separated argument, so no cvar value may contain a
            // comma.
            var args = new List<string> { "-ForceDPCVars=" + string.Join(",", cvars) };
            if (!inheritDisplay)
            {
                args.Add("-ResX=" + parts[0]);
                args.Add("-ResY=" + parts[1]);
                args.Add(Venster == "Windowed" ? "-windowed" : "-fullscreen");
            }
            return args;
        }
    }
}
