// Stand-in, voor tests en lokaal draaien, voor de accountdienst, de publieke API en de downloadsite
// die de launcher aanroept; niet de echte diensten. Zie ../shared/PROTOCOL.md.
// Dit deel: luisteren, routeren, antwoorden, en de downloadsite (nieuws, launcher, blokjes).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace StandIn
{
    public sealed partial class Server : IDisposable
    {
        readonly string data;
        int poort;
        HttpListener luisteraar;
        Thread lus;
        volatile bool gestopt;

        public Server(string data, int port = 0)
        {
            if (string.IsNullOrEmpty(data)) throw new ArgumentException("geen datamap", nameof(data));
            this.data = Path.GetFullPath(data);
            poort = port;
        }

        public int Port { get { return poort; } }
        public string Basis { get { return "http://127.0.0.1:" + poort; } }

        public void Start()
        {
            if (luisteraar != null) throw new InvalidOperationException("al gestart");
            // Bij poort 0 laat het OS een vrije poort kiezen; tussen het vrijgeven en het binden kan
            // een ander proces hem pakken, dus een paar pogingen.
            for (int poging = 0; ; poging++)
            {
                int p = poort;
                if (p == 0)
                {
                    var tl = new TcpListener(IPAddress.Loopback, 0);
                    tl.Start();
                    p = ((IPEndPoint)tl.LocalEndpoint).Port;
                    tl.Stop();
                }
                var l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + p + "/");
                try { l.Start(); }
                catch (Exception) when (poort == 0 && poging < 5) { l.Close(); continue; }
                luisteraar = l; poort = p;
                break;
            }
            lus = new Thread(Luister) { IsBackground = true, Name = "StandIn " + poort };
            lus.Start();
        }

        public void Dispose()
        {
            gestopt = true;
            var l = luisteraar;
            if (l == null) return;
            try { l.Stop(); } catch { }
            try { l.Close(); } catch { }
        }

        void Luister()
        {
            while (!gestopt)
            {
                HttpListenerContext ctx;
                try { ctx = luisteraar.GetContext(); }
                catch (Exception) { if (gestopt) return; Thread.Sleep(10); continue; }
                // Elk verzoek op de threadpool: de launcher downloadt parallel.
                ThreadPool.QueueUserWorkItem(_ => Behandel(ctx));
            }
        }

        void Behandel(HttpListenerContext ctx)
        {
            try
            {
                Route(ctx);
            }
            catch (Exception e)
            {
                // Lukt een 500 niet meer (het antwoord was al begonnen), dan de verbinding afbreken.
                try { Antwoord(ctx, 500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(e.GetType().Name + ": " + e.Message)); }
                catch { try { ctx.Response.Abort(); } catch { } }
            }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
        }

        // ---- routeren ----

        void Route(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string raw = req.RawUrl ?? "/";
            int q = raw.IndexOf('?');
            string pad = q >= 0 ? raw.Substring(0, q) : raw;
            var query = Formulier(q >= 0 ? raw.Substring(q + 1) : "");
            // Elk segment apart decoderen, zodat een %2F geen scheiding wordt.
            var segs = pad.Split('/').Skip(1).Select(s => Uri.UnescapeDataString(s)).ToArray();
            string m = req.HttpMethod;
            string eerste = segs.Length > 0 ? segs[0] : "";

            if (eerste == "oauth" && segs.Length == 2)
            {
                if (segs[1] == "authorize" && m == "GET") { Authorize(ctx, query); return; }
                if (segs[1] == "token" && m == "POST") { Token(ctx); return; }
                if (segs[1] == "revoke" && m == "POST") { Revoke(ctx); return; }
            }
            else if (eerste == "api" && segs.Length == 3 && segs[1] == "v1")
            {
                switch (segs[2] + " " + m)
                {
                    case "me GET": Me(ctx); return;
                    case "realm GET": Realm(ctx, query); return;
                    case "characters GET": Characters(ctx, query); return;
                    case "characters POST": MaakCharacter(ctx); return;
                    case "tickets POST": Ticket(ctx); return;
                    case "reports POST": Report(ctx); return;
                }
            }
            else if (eerste == "v1" && segs.Length == 3 && segs[1] == "public" && segs[2] == "realm" && m == "GET")
            {
                PubliekRealm(ctx); return;
            }
            else if (eerste == "launcher" && m == "GET")
            {
                if (segs.Length == 2 && segs[1] == "news.json") { Nieuws(ctx); return; }
                if (segs.Length == 2 && segs[1] == "huidig.json") { LauncherWijzer(ctx); return; }
                if (segs.Length >= 3 && Regex.IsMatch(segs[1], @"^\d{8}-\d{6}$"))
                {
                    StuurBestand(ctx, Binnen(new[] { "launcher" }.Concat(segs.Skip(1))), false); return;
                }
            }
            else if (eerste == "blokjes" && m == "GET" && segs.Length >= 3 && GeldigeNaam(segs[1]))
            {
                if (segs.Length == 3 && segs[2] == "huidig.json") { BlokjesWijzer(ctx, segs[1]); return; }
                if (segs.Length >= 4 && GeldigeNaam(segs[2])) { Blokje(ctx, segs); return; }
            }
            Fout(ctx, 404, "not_found");
        }

        // ---- antwoorden ----

        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        internal static void Antwoord(HttpListenerContext ctx, int status, string type, byte[] body)
        {
            Leegmaken(ctx.Request);
            var r = ctx.Response;
            r.StatusCode = status;
            r.ContentType = type;
            r.Headers["Cache-Control"] = "no-store";
            r.ContentLength64 = body.Length;
            r.OutputStream.Write(body, 0, body.Length);
        }

        internal static void StuurJson(HttpListenerContext ctx, int status, object o)
        {
            Antwoord(ctx, status, "application/json; charset=utf-8", new UTF8Encoding(false).GetBytes(Json().Serialize(o)));
        }

        internal static void Fout(HttpListenerContext ctx, int status, string fout)
        {
            StuurJson(ctx, status, new Dictionary<string, object> { { "error", fout } });
        }

        // Wat de client nog meestuurt eerst lezen (tot een grens), zodat een vroeg antwoord
        // (401, 413) bij de client aankomt in plaats van een afgebroken verbinding.
        static void Leegmaken(HttpListenerRequest req)
        {
            if (!req.HasEntityBody) return;
            try
            {
                var buf = new byte[81920]; long totaal = 0; int n;
                var s = req.InputStream;
                while (totaal < (256L << 20) && (n = s.Read(buf, 0, buf.Length)) > 0) totaal += n;
            }
            catch { }
        }

        // Het hele lichaam, of null als het meer dan max bytes is.
        internal static byte[] LeesLichaam(HttpListenerRequest req, long max)
        {
            if (req.ContentLength64 > max) return null;
            var ms = new MemoryStream();
            var buf = new byte[81920]; int n;
            while ((n = req.InputStream.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                if (ms.Length > max) return null;
            }
            return ms.ToArray();
        }

        // application/x-www-form-urlencoded, ook voor de query.
        internal static Dictionary<string, string> Formulier(string tekst)
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var deel in (tekst ?? "").Split('&'))
            {
                if (deel.Length == 0) continue;
                int i = deel.IndexOf('=');
                string k = i < 0 ? deel : deel.Substring(0, i), v = i < 0 ? "" : deel.Substring(i + 1);
                k = Uri.UnescapeDataString(k.Replace('+', ' '));
                if (!d.ContainsKey(k)) d[k] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return d;
        }

        // ---- paden ----

        static bool GeldigeNaam(string s) { return s != "." && s != ".." && Regex.IsMatch(s ?? "", @"^[0-9A-Za-z._-]{1,40}$"); }

        // Het volledige pad binnen de datamap, of null als een segment niet deugt of het pad buiten
        // de datamap uitkomt.
        string Binnen(IEnumerable<string> segmenten)
        {
            string p = data;
            foreach (var s in segmenten)
            {
                if (s.Length == 0 || s == "." || s == ".." || s.Contains("..") || s.IndexOfAny(new[] { '/', '\\', ':', '\0' }) >= 0) return null;
                p = Path.Combine(p, s);
            }
            p = Path.GetFullPath(p);
            string wortel = data.EndsWith(Path.DirectorySeparatorChar.ToString()) ? data : data + Path.DirectorySeparatorChar;
            return p.StartsWith(wortel, StringComparison.Ordinal) ? p : null;
        }

        // ---- downloadsite: nieuws en events ----

        void Nieuws(HttpListenerContext ctx)
        {
            string p = Path.Combine(data, "news.json");
            if (!File.Exists(p)) { Fout(ctx, 404, "not_found"); return; }
            Antwoord(ctx, 200, "application/json; charset=utf-8", File.ReadAllBytes(p));
        }

        void PubliekRealm(HttpListenerContext ctx)
        {
            object events = new object[0];
            string p = Path.Combine(data, "events.json");
            if (File.Exists(p))
            {
                var o = Json().DeserializeObject(File.ReadAllText(p, Encoding.UTF8));
                var d = o as Dictionary<string, object>;
                object e;
                if (d != null) events = d.TryGetValue("events", out e) && e != null ? e : new object[0];
                else if (o is object[] || o is System.Collections.ArrayList) events = o;
            }
            StuurJson(ctx, 200, new Dictionary<string, object> {
                { "events", events },
                { "generatedAt", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) } });
        }

        // ---- downloadsite: wijzers ----

        void LauncherWijzer(HttpListenerContext ctx)
        {
            string map = Path.Combine(data, "launcher");
            string versie = Directory.Exists(map)
                ? Directory.GetDirectories(map).Select(Path.GetFileName)
                    .Where(n => Regex.IsMatch(n, @"^\d{8}-\d{6}$")).OrderBy(n => n, StringComparer.Ordinal).LastOrDefault()
                : null;
            if (versie == null) { Fout(ctx, 404, "no_build"); return; }
            StuurJson(ctx, 200, Wijzer("obvetro.launcher.wijzer.v1", "obvetro.launcher.v1", versie, Path.Combine(map, versie)));
        }

        void BlokjesWijzer(HttpListenerContext ctx, string kanaal)
        {
            string versie = HuidigeVersie(kanaal);
            if (versie == "") { Fout(ctx, 404, "no_build"); return; }
            StuurJson(ctx, 200, Wijzer("obvetro.blokjes.wijzer.v1", "obvetro.blokjes.v1", versie, Path.Combine(data, "spel", kanaal, versie)));
        }

        // De huidige bouw van een kanaal: de ordinaal grootste mapnaam onder spel/<kanaal>/, "" als er
        // geen is. Elke keer opnieuw gelezen, zodat een test tussendoor een versie kan publiceren.
        internal string HuidigeVersie(string kanaal)
        {
            if (!GeldigeNaam(kanaal)) return "";
            string map = Path.Combine(data, "spel", kanaal);
            if (!Directory.Exists(map)) return "";
            return Directory.GetDirectories(map).Select(Path.GetFileName).Where(GeldigeNaam)
                .OrderBy(n => n, StringComparer.Ordinal).LastOrDefault() ?? "";
        }

        // De ondertekende wijzer over alle bestanden onder map. t is de laatste schrijftijd van de map
        // of van een bestand erin, zodat nieuwere inhoud een hogere t krijgt.
        static Dictionary<string, object> Wijzer(string envelopSchema, string schema, string versie, string map)
        {
            var wortel = new DirectoryInfo(map);
            DateTime laatst = wortel.LastWriteTimeUtc;
            var bestanden = new List<Dictionary<string, object>>();
            foreach (var f in wortel.GetFiles("*", SearchOption.AllDirectories))
            {
                string rel = f.FullName.Substring(wortel.FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1)
                    .Replace(Path.DirectorySeparatorChar, '/');
                if (f.LastWriteTimeUtc > laatst) laatst = f.LastWriteTimeUtc;
                bestanden.Add(new Dictionary<string, object> { { "p", rel }, { "s", f.Length }, { "h", Hash(f) } });
            }
            bestanden.Sort((a, b) => string.CompareOrdinal((string)a["p"], (string)b["p"]));
            long t = Math.Max(1, new DateTimeOffset(laatst).ToUnixTimeSeconds());
            var inhoud = new Dictionary<string, object> {
                { "schema", schema }, { "versie", versie }, { "t", t }, { "bestanden", bestanden } };
            byte[] payload = new UTF8Encoding(false).GetBytes(Json().Serialize(inhoud));
            return new Dictionary<string, object> {
                { "schema", envelopSchema },
                { "wijzer", Convert.ToBase64String(payload) },
                { "sig", Convert.ToBase64String(Onderteken(payload)) } };
        }

        static string sleutelXml;

        // RSA PKCS#1 v1.5 over SHA-256 van precies de payload-bytes.
        static byte[] Onderteken(byte[] payload)
        {
            if (sleutelXml == null) sleutelXml = LeesSleutel();
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(sleutelXml);
                return rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        static string LeesSleutel()
        {
            using (var s = typeof(Server).Assembly.GetManifestResourceStream("prive_sleutel.xml"))
                if (s != null) using (var r = new StreamReader(s)) return r.ReadToEnd();
            foreach (var map in new[] { Path.GetDirectoryName(typeof(Server).Assembly.Location), AppDomain.CurrentDomain.BaseDirectory })
            {
                string p = Path.Combine(map ?? "", "prive_sleutel.xml");
                if (File.Exists(p)) return File.ReadAllText(p);
            }
            throw new FileNotFoundException("prive_sleutel.xml niet gevonden");
        }

        // SHA-256 per bestand, bewaard per pad+lengte+schrijftijd: een groot bestand wordt niet bij
        // elk verzoek opnieuw gehasht.
        static readonly ConcurrentDictionary<string, string> hashes = new ConcurrentDictionary<string, string>();

        static string Hash(FileInfo f)
        {
            string sleutel = f.FullName + "|" + f.Length + "|" + f.LastWriteTimeUtc.Ticks;
            string h;
            if (hashes.TryGetValue(sleutel, out h)) return h;
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
                h = Hex(sha.ComputeHash(fs));
            hashes[sleutel] = h;
            return h;
        }

        internal static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // ---- downloadsite: bestanden ----

        void Blokje(HttpListenerContext ctx, string[] segs)
        {
            // segs = blokjes, kanaal, versie, pad...
            var rel = new[] { "spel" }.Concat(segs.Skip(1)).ToArray();
            string laatste = rel[rel.Length - 1];
            if (laatste.EndsWith(".cdc", StringComparison.Ordinal) && laatste.Length > 4)
            {
                var bron = (string[])rel.Clone();
                bron[bron.Length - 1] = laatste.Substring(0, laatste.Length - 4);
                string bronPad = Binnen(bron);
                if (bronPad != null && File.Exists(bronPad))
                {
                    StuurIndex(ctx, bronPad);
                    return;
                }
            }
            StuurBestand(ctx, Binnen(rel), true);
        }

        static readonly ConcurrentDictionary<string, object> indexSloten = new ConcurrentDictionary<string, object>();

        // De chunk-index met ObvetroDelta.WriteIndex, bewaard in de tijdelijke map per
        // pad+lengte+schrijftijd.
        static void StuurIndex(HttpListenerContext ctx, string bron)
        {
            var f = new FileInfo(bron);
            string sleutel = f.FullName + "|" + f.Length + "|" + f.LastWriteTimeUtc.Ticks;
            string naam;
            using (var sha = SHA256.Create()) naam = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(sleutel))).Substring(0, 32);
            string cache = Path.Combine(Path.GetTempPath(), "StandIn-cdc");
            Directory.CreateDirectory(cache);
            string doel = Path.Combine(cache, naam + ".cdc");
            lock (indexSloten.GetOrAdd(sleutel, _ => new object()))
            {
                if (!File.Exists(doel))
                {
                    // Eerst onder een eigen naam, dan verplaatsen: een ander proces met dezelfde
                    // cache ziet nooit een half bestand.
                    string eigen = doel + "." + Guid.NewGuid().ToString("N");
                    ObvetroDelta.WriteIndex(bron, eigen);
                    try { File.Move(eigen, doel); }
                    catch (IOException) { if (!File.Exists(doel)) throw; File.Delete(eigen); }
                }
            }
            Antwoord(ctx, 200, "application/octet-stream", File.ReadAllBytes(doel));
        }

        // Een bestand, met Range: bytes=a-b / a- / -n (206) als bereik toegestaan is.
        static void StuurBestand(HttpListenerContext ctx, string pad, bool bereik)
        {
            if (pad == null || !File.Exists(pad)) { Fout(ctx, 404, "not_found"); return; }
            Leegmaken(ctx.Request);
            var r = ctx.Response;
            using (var fs = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
            {
                long lengte = fs.Length, van = 0, tot = lengte - 1;
                int status = 200;
                string kop = bereik ? ctx.Request.Headers["Range"] : null;
                if (bereik) r.Headers["Accept-Ranges"] = "bytes";
                if (!string.IsNullOrEmpty(kop))
                {
                    var mt = Regex.Match(kop.Trim(), @"^bytes=(\d*)-(\d*)$");
                    if (mt.Success && (mt.Groups[1].Length > 0 || mt.Groups[2].Length > 0))
                    {
                        long a, b;
                        if (mt.Groups[1].Length == 0)
                        {
                            // -n: de laatste n bytes
                            b = lengte - 1;
                            a = lengte - Math.Min(lengte, long.Parse(mt.Groups[2].Value));
                            if (long.Parse(mt.Groups[2].Value) == 0) a = lengte;
                        }
                        else
                        {
                            a = long.Parse(mt.Groups[1].Value);
                            b = mt.Groups[2].Length > 0 ? Math.Min(long.Parse(mt.Groups[2].Value), lengte - 1) : lengte - 1;
                        }
                        if (a >= lengte || a > b)
                        {
                            r.StatusCode = 416;
                            r.Headers["Content-Range"] = "bytes */" + lengte;
                            r.ContentLength64 = 0;
                            return;
                        }
                        van = a; tot = b; status = 206;
                        r.Headers["Content-Range"] = "bytes " + a + "-" + b + "/" + lengte;
                    }
                    // Een bereik dat niet te lezen is (of meerdere) geeft gewoon het hele bestand.
                }
                r.StatusCode = status;
                r.ContentType = "application/octet-stream";
                long over = tot - van + 1;
                r.ContentLength64 = over;
                fs.Position = van;
                var buf = new byte[1 << 16];
                var uit = r.OutputStream;
                while (over > 0)
                {
                    int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, over));
                    if (n <= 0) break;
                    uit.Write(buf, 0, n);
                    over -= n;
                }
            }
        }
    }
}
