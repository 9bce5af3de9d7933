// Stand-in, voor tests en lokaal draaien, voor de accountdienst, de publieke API en de downloadsite
// die de launcher aanroept; niet de echte diensten. Zie ../shared/PROTOCOL.md.
// Dit deel: de accountdienst (OAuth met PKCE, /api/v1/...), met zijn toestand in het geheugen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace StandIn
{
    public sealed partial class Server
    {
        const int MaxHelden = 8;
        const long MaxMelding = 16L << 20;
        static readonly TimeSpan CodeDuur = TimeSpan.FromMinutes(10), ToegangDuur = TimeSpan.FromHours(1);
        static readonly string[] MeldingDelen = { "shot", "log", "dump", "context" };

        // Alles hieronder onder dit ene slot; de aantallen zijn klein.
        readonly object slot = new object();
        readonly Dictionary<string, Code> codes = new Dictionary<string, Code>(StringComparer.Ordinal);
        readonly Dictionary<string, Toegang> toegang = new Dictionary<string, Toegang>(StringComparer.Ordinal);
        readonly Dictionary<string, Vernieuwing> vernieuwing = new Dictionary<string, Vernieuwing>(StringComparer.Ordinal);
        readonly List<Held> helden = new List<Held>();
        readonly Dictionary<string, KeyValuePair<int, object>> aanmaakSleutels = new Dictionary<string, KeyValuePair<int, object>>(StringComparer.Ordinal);
        // Per account-id het account zoals het zich het laatst aanmeldde; /me valt erop terug.
        readonly Dictionary<string, Account> aangemeld = new Dictionary<string, Account>(StringComparer.Ordinal);

        sealed class Familie { public string AccountId; public bool Ingetrokken; }
        sealed class Code { public string Challenge, Redirect, ClientId, AccountId; public DateTime Tot; public bool Gebruikt; public Familie Uitgegeven; }
        sealed class Toegang { public Familie F; public DateTime Tot; }
        sealed class Vernieuwing { public Familie F; public bool Gebruikt; }
        sealed class Held { public string Account, Name, Class, Gender, Realm; }
        sealed class Account { public string Email, Id; public List<string> Realms; public bool Weiger; }

        // ---- het account ----

        // account.json bij elk verzoek opnieuw gelezen: een test mag het tussendoor schrijven. Een
        // half geschreven bestand krijgt nog twee kansen.
        Account LeesAccount()
        {
            string p = Path.Combine(data, "account.json");
            for (int poging = 0; ; poging++)
            {
                var a = new Account { Email = "speler@example.test", Id = "acc-1", Realms = new List<string> { "alpha" } };
                try
                {
                    if (!File.Exists(p)) return a;
                    var d = (Dictionary<string, object>)Json().DeserializeObject(File.ReadAllText(p, Encoding.UTF8));
                    object v;
                    if (d.TryGetValue("email", out v) && v != null) a.Email = Convert.ToString(v);
                    if (d.TryGetValue("account_id", out v) && v != null) a.Id = Convert.ToString(v);
                    if (d.TryGetValue("realms", out v) && v is IEnumerable && !(v is string))
                        a.Realms = ((IEnumerable)v).Cast<object>().Select(Convert.ToString).ToList();
                    if (d.TryGetValue("weiger", out v) && v is bool) a.Weiger = (bool)v;
                    return a;
                }
                catch (Exception) when (poging < 2) { System.Threading.Thread.Sleep(50); }
            }
        }

        static string Willekeurig(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return B64Url(b);
        }

        static string B64Url(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        // ---- OAuth ----

        void Authorize(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            string redirect, state, v;
            q.TryGetValue("state", out state);
            Uri u;
            // Zonder bruikbare redirect_uri valt er niets terug te sturen.
            if (!q.TryGetValue("redirect_uri", out redirect) || !Uri.TryCreate(redirect, UriKind.Absolute, out u)
                || (u.Scheme != "http" && u.Scheme != "https"))
            { Fout(ctx, 400, "invalid_request"); return; }
            string fout = null;
            if (!q.TryGetValue("response_type", out v) || v != "code") fout = "unsupported_response_type";
            else if (!q.TryGetValue("code_challenge", out v) || v == "") fout = "invalid_request";
            else if (q.TryGetValue("code_challenge_method", out v) && v != "S256") fout = "invalid_request";
            var account = LeesAccount();
            if (fout == null && account.Weiger) fout = "access_denied";
            string doel = redirect + (redirect.Contains("?") ? "&" : "?");
            if (fout != null) doel += "error=" + fout;
            else
            {
                string code = Willekeurig(32), client;
                q.TryGetValue("client_id", out client);
                lock (slot)
                {
                    codes[code] = new Code {
                        Challenge = q["code_challenge"], Redirect = redirect, ClientId = client ?? "",
                        AccountId = account.Id, Tot = DateTime.UtcNow + CodeDuur };
                    aangemeld[account.Id] = account;
                }
                doel += "code=" + Uri.EscapeDataString(code);
            }
            if (state != null) doel += "&state=" + Uri.EscapeDataString(state);
            Leegmaken(ctx.Request);
            ctx.Response.StatusCode = 302;
            ctx.Response.RedirectLocation = doel;
            ctx.Response.ContentLength64 = 0;
        }

        void Token(HttpListenerContext ctx)
        {
            var body = LeesLichaam(ctx.Request, 64 << 10);
            if (body == null) { Fout(ctx, 413, "too_large"); return; }
            var f = Formulier(Encoding.UTF8.GetString(body));
            string grant;
            f.TryGetValue("grant_type", out grant);
            // Onder het slot alleen beslissen; het antwoord gaat daarna de deur uit.
            Dictionary<string, object> paar = null;
            if (grant == "authorization_code")
            {
                string code, redirect, verifier, client;
                f.TryGetValue("code", out code); f.TryGetValue("redirect_uri", out redirect);
                f.TryGetValue("code_verifier", out verifier); f.TryGetValue("client_id", out client);
                // Any code_verifier is hashed here, whatever its length or characters; RFC 7636
                // allows only 43 to 128 unreserved characters.
                string challenge = verifier == null ? null : B64Url(SHA256Bytes(Encoding.ASCII.GetBytes(verifier)));
                lock (slot)
                {
                    Code c;
                    if (code != null && codes.TryGetValue(code, out c))
                    {
                        if (c.Gebruikt)
                        {
                            // Een code die twee keer komt: wat er de eerste keer mee is uitgegeven vervalt.
                            if (c.Uitgegeven != null) c.Uitgegeven.Ingetrokken = true;
                        }
                        else
                        {
                            // Eenmalig, ook als deze poging niet klopt.
                            c.Gebruikt = true;
                            if (DateTime.UtcNow <= c.Tot && redirect == c.Redirect && challenge == c.Challenge
                                && (string.IsNullOrEmpty(client) || c.ClientId == "" || client == c.ClientId))
                            {
                                c.Uitgegeven = new Familie { AccountId = c.AccountId };
                                paar = GeefUit(c.Uitgegeven);
                            }
                        }
                    }
                }
            }
            else if (grant == "refresh_token")
            {
                string rt;
                f.TryGetValue("refresh_token", out rt);
                lock (slot)
                {
                    Vernieuwing v;
                    if (rt != null && vernieuwing.TryGetValue(rt, out v))
                    {
                        // Hergebruik wijst op een gelekte token: de hele familie vervalt.
                        if (v.Gebruikt || v.F.Ingetrokken) v.F.Ingetrokken = true;
                        else { v.Gebruikt = true; paar = GeefUit(v.F); }
                    }
                }
            }
            else { Fout(ctx, 400, "unsupported_grant_type"); return; }
            if (paar == null) Fout(ctx, 400, "invalid_grant");
            else StuurJson(ctx, 200, paar);
        }

        // Een nieuw paar in familie f; aanroepen onder slot.
        Dictionary<string, object> GeefUit(Familie f)
        {
            string a = Willekeurig(32), r = Willekeurig(32);
            toegang[a] = new Toegang { F = f, Tot = DateTime.UtcNow + ToegangDuur };
            vernieuwing[r] = new Vernieuwing { F = f };
            return new Dictionary<string, object> {
                { "access_token", a }, { "refresh_token", r }, { "expires_in", (int)ToegangDuur.TotalSeconds }, { "token_type", "Bearer" } };
        }

        void Revoke(HttpListenerContext ctx)
        {
            var body = LeesLichaam(ctx.Request, 64 << 10);
            if (body == null) { Fout(ctx, 413, "too_large"); return; }
            string t;
            Formulier(Encoding.UTF8.GetString(body)).TryGetValue("token", out t);
            lock (slot)
            {
                Toegang a; Vernieuwing v;
                if (t != null && toegang.TryGetValue(t, out a)) a.F.Ingetrokken = true;
                if (t != null && vernieuwing.TryGetValue(t, out v)) v.F.Ingetrokken = true;
            }
            // Ook bij een onbekende token 200, zoals RFC 7009 het wil.
            StuurJson(ctx, 200, new Dictionary<string, object>());
        }

        static byte[] SHA256Bytes(byte[] b) { using (var sha = SHA256.Create()) return sha.ComputeHash(b); }

        // Het account-id achter een geldige Bearer-token, of null (dan is er al 401 gestuurd).
        string Drager(HttpListenerContext ctx)
        {
            string kop = ctx.Request.Headers["Authorization"] ?? "";
            if (kop.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                string t = kop.Substring(7).Trim();
                lock (slot)
                {
                    Toegang a;
                    if (toegang.TryGetValue(t, out a) && !a.F.Ingetrokken && DateTime.UtcNow < a.Tot) return a.F.AccountId;
                }
            }
            ctx.Response.Headers["WWW-Authenticate"] = "Bearer";
            Fout(ctx, 401, "invalid_token");
            return null;
        }

        // ---- /api/v1 ----

        void Me(HttpListenerContext ctx)
        {
            string id = Drager(ctx);
            if (id == null) return;
            // Het account achter de token: zoals account.json het nu noemt, of anders zoals het zich aanmeldde.
            var a = LeesAccount();
            if (a.Id != id) lock (slot) a = aangemeld[id];
            StuurJson(ctx, 200, new Dictionary<string, object> { { "email", a.Email }, { "account_id", a.Id }, { "realms", a.Realms } });
        }

        static string RealmUit(Dictionary<string, string> q)
        {
            string r;
            return q.TryGetValue("realm", out r) && r != "" ? r : "alpha";
        }

        void Realm(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            string realm = RealmUit(q);
            if (!GeldigeNaam(realm)) { Fout(ctx, 404, "not_found"); return; }
            int n;
            lock (slot) n = helden.Count(h => h.Realm == realm);
            StuurJson(ctx, 200, new Dictionary<string, object> { { "status", "online" }, { "heroes", n }, { "version", HuidigeVersie(realm) } });
        }

        static Dictionary<string, object> Vorm(Held h)
        {
            return new Dictionary<string, object> { { "name", h.Name }, { "class", h.Class }, { "gender", h.Gender }, { "realm", h.Realm } };
        }

        void Characters(HttpListenerContext ctx, Dictionary<string, string> q)
        {
            string acc = Drager(ctx);
            if (acc == null) return;
            string realm = RealmUit(q);
            List<object> lijst;
            lock (slot) lijst = helden.Where(h => h.Account == acc && h.Realm == realm).Select(h => (object)Vorm(h)).ToList();
            StuurJson(ctx, 200, new Dictionary<string, object> { { "characters", lijst }, { "max", MaxHelden } });
        }

        // Een JSON-object uit het lichaam, of null (dan is er al een fout gestuurd).
        Dictionary<string, object> JsonLichaam(HttpListenerContext ctx)
        {
            var body = LeesLichaam(ctx.Request, 1 << 20);
            if (body == null) { Fout(ctx, 413, "too_large"); return null; }
            try
            {
                var d = Json().DeserializeObject(Encoding.UTF8.GetString(body).TrimStart('\uFEFF')) as Dictionary<string, object>;
                if (d != null) return d;
            }
            catch (Exception) { }
            Fout(ctx, 400, "invalid_json");
            return null;
        }

        static string Veld(Dictionary<string, object> d, string k)
        {
            object v;
            return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }

        void MaakCharacter(HttpListenerContext ctx)
        {
            string acc = Drager(ctx);
            if (acc == null) return;
            var d = JsonLichaam(ctx);
            if (d == null) return;
            string naam = Veld(d, "name").Trim(), realm = Veld(d, "realm"), sleutel = Veld(d, "idempotency_key");
            if (realm == "") realm = "alpha";
            string sleutelId = acc + "\n" + sleutel;
            int status; object antwoord;
            lock (slot)
            {
                KeyValuePair<int, object> eerder;
                // Dezelfde sleutel krijgt hetzelfde antwoord, zonder nieuwe held.
                if (sleutel != "" && aanmaakSleutels.TryGetValue(sleutelId, out eerder)) { StuurJson(ctx, eerder.Key, eerder.Value); return; }
                if (naam == "") { status = 400; antwoord = new Dictionary<string, object> { { "error", "invalid_name" } }; }
                else if (helden.Any(h => h.Realm == realm && string.Equals(h.Name, naam, StringComparison.OrdinalIgnoreCase)))
                { status = 409; antwoord = new Dictionary<string, object> { { "error", "name_taken" } }; }
                else if (helden.Count(h => h.Account == acc && h.Realm == realm) >= MaxHelden)
                { status = 409; antwoord = new Dictionary<string, object> { { "error", "too_many_characters" } }; }
                else
                {
                    var h = new Held { Account = acc, Name = naam, Class = Veld(d, "class"), Gender = Veld(d, "gender"), Realm = realm };
                    helden.Add(h);
                    status = 201; antwoord = new Dictionary<string, object> { { "character", Vorm(h) } };
                }
                if (sleutel != "") aanmaakSleutels[sleutelId] = new KeyValuePair<int, object>(status, antwoord);
            }
            StuurJson(ctx, status, antwoord);
        }

        void Ticket(HttpListenerContext ctx)
        {
            string acc = Drager(ctx);
            if (acc == null) return;
            var d = JsonLichaam(ctx);
            if (d == null) return;
            string naam = Veld(d, "character"), realm = Veld(d, "realm");
            if (realm == "") realm = "alpha";
            bool eigen;
            lock (slot) eigen = helden.Any(h => h.Account == acc && h.Realm == realm && string.Equals(h.Name, naam, StringComparison.OrdinalIgnoreCase));
            if (!eigen) { Fout(ctx, 404, "character_not_found"); return; }
            StuurJson(ctx, 200, new Dictionary<string, object> { { "ticket", Willekeurig(24) }, { "host", "127.0.0.1" }, { "port", 5556 } });
        }

        // ---- meldingen ----

        void Report(HttpListenerContext ctx)
        {
            if (Drager(ctx) == null) return;
            var body = LeesLichaam(ctx.Request, MaxMelding);
            if (body == null) { Fout(ctx, 413, "too_large"); return; }
            var m = Regex.Match(ctx.Request.ContentType ?? "", @"^\s*multipart/form-data\s*;.*?boundary=(""([^""]+)""|[^;\s]+)", RegexOptions.IgnoreCase);
            var delen = m.Success ? Multipart.Lees(body, m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value) : null;
            if (delen == null) { Fout(ctx, 400, "invalid_multipart"); return; }
            var meta = delen.FirstOrDefault(x => x.Naam == "meta");
            if (meta == null) { Fout(ctx, 400, "missing_meta"); return; }
            try
            {
                if (!(Json().DeserializeObject(Encoding.UTF8.GetString(meta.Inhoud).TrimStart('\uFEFF')) is Dictionary<string, object>))
                    throw new FormatException();
            }
            catch (Exception) { Fout(ctx, 400, "invalid_meta"); return; }

            string meldingen = Path.Combine(data, "meldingen");
            string id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Willekeurig(6).Replace('-', 'x').Replace('_', 'y');
            // Eerst in een map met een punt ervoor, dan in één keer op de plek: wie meldingen/ leest,
            // ziet een melding heel of niet.
            string bezig = Path.Combine(meldingen, "." + id), klaar = Path.Combine(meldingen, id);
            Directory.CreateDirectory(bezig);
            File.WriteAllBytes(Path.Combine(bezig, "meta.json"), meta.Inhoud);
            var namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "meta.json" };
            foreach (var deel in delen.Where(x => MeldingDelen.Contains(x.Naam)))
            {
                string naam = (deel.Bestand ?? "").Replace('\\', '/');
                naam = naam.Substring(naam.LastIndexOf('/') + 1);
                if (!Regex.IsMatch(naam, @"^[A-Za-z0-9][A-Za-z0-9._ -]{0,99}$") || naam.Contains("..") || namen.Contains(naam)) naam = deel.Naam;
                // Een tweede deel met dezelfde naam telt niet mee.
                if (!namen.Add(naam)) continue;
                File.WriteAllBytes(Path.Combine(bezig, naam), deel.Inhoud);
            }
            Directory.Move(bezig, klaar);
            StuurJson(ctx, 201, new Dictionary<string, object> { { "id", id } });
        }
    }

    // Een kleine multipart/form-data-lezer: alleen wat /api/v1/reports nodig heeft.
    static class Multipart
    {
        internal sealed class Deel { public string Naam, Bestand; public byte[] Inhoud; }

        static readonly byte[] CrLf = { 13, 10 }, Leeg = { 13, 10, 13, 10 };

        // De delen, of null als het lichaam niet klopt.
        internal static List<Deel> Lees(byte[] body, string grens)
        {
            if (string.IsNullOrEmpty(grens)) return null;
            byte[] scheiding = Encoding.ASCII.GetBytes("--" + grens), tussen = Encoding.ASCII.GetBytes("\r\n--" + grens);
            int i = Zoek(body, scheiding, 0);
            if (i < 0) return null;
            i += scheiding.Length;
            var delen = new List<Deel>();
            for (; ; )
            {
                // "--" na de scheiding sluit af.
                if (i + 1 < body.Length && body[i] == '-' && body[i + 1] == '-') return delen;
                int eol = Zoek(body, CrLf, i);
                if (eol < 0) return null;
                int kopBegin = eol + 2, inhoudBegin;
                string kop;
                if (kopBegin + 1 < body.Length && body[kopBegin] == 13 && body[kopBegin + 1] == 10) { kop = ""; inhoudBegin = kopBegin + 2; }
                else
                {
                    int kopEind = Zoek(body, Leeg, kopBegin);
                    if (kopEind < 0) return null;
                    kop = Encoding.UTF8.GetString(body, kopBegin, kopEind - kopBegin);
                    inhoudBegin = kopEind + 4;
                }
                int eind = Zoek(body, tussen, inhoudBegin);
                if (eind < 0) return null;
                var deel = new Deel { Inhoud = new byte[eind - inhoudBegin] };
                Buffer.BlockCopy(body, inhoudBegin, deel.Inhoud, 0, deel.Inhoud.Length);
                foreach (var regel in kop.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int c = regel.IndexOf(':');
                    if (c < 0 || !regel.Substring(0, c).Trim().Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var p in Parameters(regel.Substring(c + 1)))
                    {
                        if (p.Key == "name") deel.Naam = p.Value;
                        else if (p.Key == "filename") deel.Bestand = p.Value;
                    }
                }
                delen.Add(deel);
                i = eind + tussen.Length;
            }
        }

        // form-data; name="x"; filename=y  ->  (name, x), (filename, y); sleutels in kleine letters.
        static IEnumerable<KeyValuePair<string, string>> Parameters(string s)
        {
            var stukken = new List<string>();
            var sb = new StringBuilder();
            bool aanhaling = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (aanhaling && c == '\\' && i + 1 < s.Length) { sb.Append(s[++i]); continue; }
                if (c == '"') { aanhaling = !aanhaling; continue; }
                if (c == ';' && !aanhaling) { stukken.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            stukken.Add(sb.ToString());
            foreach (var st in stukken)
            {
                int e = st.IndexOf('=');
                if (e > 0) yield return new KeyValuePair<string, string>(st.Substring(0, e).Trim().ToLowerInvariant(), st.Substring(e + 1).Trim());
            }
        }

        static int Zoek(byte[] hooi, byte[] naald, int van)
        {
            for (int i = van; i <= hooi.Length - naald.Length; i++)
            {
                if (hooi[i] != naald[0]) continue;
                int j = 1;
                while (j < naald.Length && hooi[i + j] == naald[j]) j++;
                if (j == naald.Length) return i;
            }
            return -1;
        }
    }
}
