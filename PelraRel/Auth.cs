using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace PelraRel {
// OAuth sign-in per the account service contract: public client with PKCE,
// loopback redirect; PKCE is the proof, so there is no handoff secret to
// leak in the process table. The refresh token rotates and is
// kept DPAPI-protected per-user, separate from mirror config.
sealed class Auth {
    public const string ClientId = "obvetro-launcher";
    readonly Config cfg;
    readonly HttpClient http;
    string access, refresh;
    DateTime accessTot;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static readonly byte[] Entropie = Encoding.UTF8.GetBytes("PelraRel.v1");
    public List<string> Realms = new List<string> { "alpha" };
    // whether /api/v1/me has answered since sign-in; callers must not act
    // on an empty Realms list before then (the alpha-only default would
    // otherwise look final and let the game start with the wrong vault).
    public bool RealmsBekend;
    // Token state is also one profile. The profile id is a CSPRNG capability
    // generated before sign-in; display names are never used as storage keys.
    public string Profile { get; }
    public string BoundEmail { get; private set; }
    public string BoundAccountId { get; private set; }
    string SessionPath => Profile == "primary"
        ? Config.Data("session.dat")
        : Config.Data(Path.Combine("accounts", Profile, "session.dat"));
    // Serialises refresh: two concurrent uses of one refresh token make the
    // server treat it as replay and revoke the whole chain.
    readonly SemaphoreSlim verversen = new SemaphoreSlim(1, 1);

    public bool Aangemeld => refresh != null;
    public bool Bezig { get; private set; }
    public string Email { get; private set; }

    enum Uitslag { Ok, Geweigerd, Tijdelijk }
    Uitslag laatste;

    // Bumped by AfmeldenAsync. An in-flight Token() records the epoch it
    // started under and refuses to adopt its tokens once the epoch has
    // moved on: /oauth/revoke revokes the current access token and the
    // whole family, but a Token() already past its network call holds
    // its own copy in locals and would otherwise adopt it after revoke.
    int tijdperk;

    // Artwork/roster uploads can take longer than the API timeout on
    // ordinary asymmetric residential links. Keep the small API client's
    // shorter timeout, but give an ongoing authenticated upload its own
    // lifetime-matched channel.
    HttpClient httpGroot;

    public Auth(Config c, string profile = "primary", string boundEmail = null,
        string boundAccountId = null) {
        // A null profile becomes "", which fails the check below and throws.
        Profile = profile ?? "";
        if (Profile != "primary"
                && !System.Text.RegularExpressions.Regex.IsMatch(Profile, "^[a-f0-9]{32}$"))
            throw new ArgumentException("Invalid account profile");
        BoundEmail = boundEmail;
        BoundAccountId = boundAccountId;
        cfg = c;
        ServicePointManager.SecurityProtocol =
            SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; // TLS 1.3 where the OS offers it
        // Only raises the process-wide limit, never lowers it.
        ServicePointManager.DefaultConnectionLimit =
            Math.Max(ServicePointManager.DefaultConnectionLimit, 32);
        http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PelraRel/1.0");
    }

    /// <summary>
    /// Base64url without padding, as PKCE and the state parameter expect. Example: 48 random bytes
    /// give 64 base64 characters, none of which are '=', so nothing is trimmed.
    /// </summary>
    static string B64Url(byte[] b) => Convert.ToBase64String(b)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string Willekeurig(int n) {
        var b = new byte[n];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return B64Url(b);
    }

    public async Task<string> AanmeldenAsync() {
        Bezig = true;
        TcpListener lus = null;
        try {
            // 48 bytes give a 64-character verifier, inside the 43–128 characters PKCE allows. 24
            // bytes give a 32-character state.
            string verifier = Willekeurig(48), state = Willekeurig(24);
            string challenge;
            // S256 challenge: base64url of SHA-256 over the ASCII verifier. The server recomputes
            // it from the code_verifier sent in the token exchange.
            using (var sha = SHA256.Create())
                challenge = B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            // Port 0 lets the OS pick a free loopback port. The same redirect string must be sent
            // again to /oauth/token, because the server compares the two.
            lus = new TcpListener(IPAddress.Loopback, 0);
            lus.Start();
            int poort = ((IPEndPoint)lus.LocalEndpoint).Port;
            string redirect = string.Format("http://127.0.0.1:{0}/callback", poort);
            string url = cfg.AccountBase + "/oauth/authorize?response_type=code&client_id=" + ClientId
                + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                + "&code_challenge=" + challenge + "&code_challenge_method=S256&state=" + state;
            // When DevAuthUrlFile is set, the URL is only written to that file and no browser is
            // opened, so something else has to visit it.
            if (!string.IsNullOrEmpty(cfg.DevAuthUrlFile))
                File.WriteAllText(cfg.DevAuthUrlFile, url);
            else
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            Log.Schrijf("aanmelden: browser geopend, wacht op terugkeer (poort " + poort + ")");
            var terug = new TaskCompletionSource<Dictionary<string, string>>();
            // Not awaited. The accept loop ends when lus.Stop() in the finally block makes
            // AcceptTcpClientAsync throw.
            _ = LuisterAsync(lus, state, terug);
            // After five minutes the wait is abandoned. The finally block then stops the listener,
            // which also ends LuisterAsync.
            if (await Task.WhenAny(terug.Task, Task.Delay(TimeSpan.FromMinutes(5))) != terug.Task)
                return "Sign-in took too long. Please try again.";
            // Safe to read synchronously: WhenAny has just returned this task, so it has
            // completed.
            var q = terug.Task.Result;
            if (q.ContainsKey("error"))
                return q["error"] == "access_denied" ? "Sign-in was cancelled." : "Sign-in failed. Please try again.";
            string code;
            if (!q.TryGetValue("code", out code))
                return "Sign-in failed. Please try again.";
            // Both code_verifier and redirect_uri must be the exact values used to build the
            // authorize URL above.
            if (await Token(new Dictionary<string, string> {
                { "grant_type", "authorization_code" }, { "code", code },
                { "redirect_uri", redirect }, { "code_verifier", verifier },
                { "device_name", Environment.MachineName } }) == null)
                return "Sign-in failed. Please try again.";
            // Failures inside HaalMeAsync are logged there and never turn this sign-in into an
            // error message.
            await HaalMeAsync();
            Log.Schrijf("aanmelden: gelukt");
            return null;
        } catch (Exception e) {
            Log.Schrijf("aanmelden: " + e.GetType().Name);
            return "Sign-in failed: the account service can't be reached.";
        } finally {
            // Runs on every path, including the timeout and the exception.
            Bezig = false;
            try { if (lus != null) lus.Stop(); } catch { }
        }
    }

    // Accepts the one redirect this sign-in is waiting for, asynchronously,
    // with a concurrency ceiling: a probe on the loopback port must neither
    // stall sign-in for the whole timeout nor be able to queue unbounded
    // browser-backed tasks while waiting. A request is bounded in both
    // bytes and time, so a connect-and-silence client cannot hold a slot.
    // Works on Mono (no registry permission, unlike HttpListener).
    static async Task LuisterAsync(TcpListener lus, string state,
            TaskCompletionSource<Dictionary<string, string>> terug) {
        // At most 16 connections are handled at once. Further connections are closed at once
        // instead of queued.
        var plaatsen = new SemaphoreSlim(16);
        while (!terug.Task.IsCompleted) {
            TcpClient tc;
            try { tc = await lus.AcceptTcpClientAsync(); }
            catch (Exception) { break; } // listener stopped
            // Wait(0) never blocks. A full semaphore drops the connection, and the accept loop
            // goes straight back to waiting.
            if (!plaatsen.Wait(0)) { tc.Close(); continue; }
            _ = Task.Run(async () => {
                try {
                    using (tc) {
                        string regel = await LeesRegelAsync(tc, TimeSpan.FromSeconds(5));
                        var q = regel == null ? new Dictionary<string, string>()
                            : Query(regel);
                        string st;
                        // Any request without this sign-in's state gets an empty 400 and cannot
                        // complete the wait. A missing or oversized request line ends up here as
                        // an empty query.
                        if (!q.TryGetValue("state", out st) || st != state) {
                            Schrijf(tc.GetStream(),
                                "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n",
                                null);
                            return;
                        }
                        Antwoord(tc.GetStream(), q.ContainsKey("code"));
                        // TrySetResult lets only the first matching request win. Later ones are
                        // still answered but ignored.
                        terug.TrySetResult(q);
                    }
                } catch (Exception) {
                } finally { plaatsen.Release(); }
            });
        }
    }

    // One request line, capped to 4 KiB and 5 s. Everything after the
    // first CRLF is ignored by design: the reply closes the connection
    // so no keep-alive state is left behind by a probe.
    static async Task<string> LeesRegelAsync(TcpClient tc, TimeSpan max) {
        var s = tc.GetStream();
        var buf = new byte[4096];
        int n = 0;
        // One deadline covers all reads together, so a client trickling one byte at a time still
        // gets at most five seconds.
        var tot = DateTime.UtcNow + max;
        while (n < buf.Length) {
            var rest = tot - DateTime.UtcNow;
            if (rest <= TimeSpan.Zero) return null;
            // Reads only into the unused tail, so the 4096-byte cap holds across several reads.
            var lees = s.ReadAsync(buf, n, buf.Length - n);
            if (await Task.WhenAny(lees, Task.Delay(rest)) != lees) { tc.Close(); return null; }
            int g = lees.Result;
            if (g <= 0) return null;
            // Searches only the bytes just received, starting at the old count. Example: n = 10
            // and g = 20 searches indices 10..29.
            int nl = Array.IndexOf(buf, (byte)'\n', n, g);
            n += g;
            if (nl >= 0)
                return Encoding.ASCII.GetString(buf, 0, nl).TrimEnd('\r');
        }
        // A 4 KiB buffer with no newline counts as no request at all.
        return null;
    }

    static void Schrijf(NetworkStream s, string kop, byte[] body) {
        var h = Encoding.ASCII.GetBytes(kop);
        s.Write(h, 0, h.Length);
        if (body != null) s.Write(body, 0, body.Length);
    }

    static Dictionary<string, string> Query(string verzoekregel) {
        var q = new Dictionary<string, string>();
        var delen = verzoekregel.Split(' ');
        // Only a GET to /callback with a query string is parsed. Everything else yields an empty
        // dictionary.
        if (delen.Length < 2 || delen[0] != "GET" || !delen[1].StartsWith("/callback?", StringComparison.Ordinal))
            return q;
        // 10 is the length of "/callback?", so only the query part remains.
        foreach (var paar in delen[1].Substring(10).Split('&')) {
            int i = paar.IndexOf('=');
            // Pairs without a name or without '=' are skipped, and a repeated name keeps its last
            // value. '+' becomes a space only in values.
            if (i > 0) q[Uri.UnescapeDataString(paar.Substring(0, i))]
                = Uri.UnescapeDataString(paar.Substring(i + 1).Replace('+', ' '));
        }
        return q;
    }

    static void Antwoord(NetworkStream s, bool ok) {
        var body = Encoding.UTF8.GetBytes(ResultaatPagina(ok));
        Schrijf(s, "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n"
            + "Content-Length: " + body.Length + "\r\nCache-Control: no-store\r\n"
            + "Referrer-Policy: no-referrer\r\nConnection: close\r\n\r\n", body);
    }

    // Shown on the loopback callback page. Self-contained: the logo,
    // background, frame border and UI font are embedded inline, so the
    // page renders fully offline. When the embedded files are missing
    // the page degrades to a minimal plain version.
    static string ResultaatPagina(bool ok) {
        string titel = ok ? "Return to the launcher" : "Sign-in not completed";
        string tekst = ok
            ? "Your sign-in request was sent. Return to the Obvetro&#160;4 launcher to finish. The launcher will confirm whether you are signed in."
            : "Return to the Obvetro&#160;4 launcher and try again.";
        // Falls back to an empty directory, so the ui path becomes relative, when the assembly
        // location has no directory.
        string ui = Path.Combine(Path.GetDirectoryName(typeof(Auth).Assembly.Location) ?? "", "ui");
        // Any read failure yields null. That makes the page switch to the plain version instead of
        // throwing.
        Func<string, string, string> Data = (rel, soort) => {
            try { return "data:" + soort + ";base64,"
                + Convert.ToBase64String(File.ReadAllBytes(Path.Combine(ui, rel))); }
            catch { return null; }
        };
        // assets come from the ui folder beside the launcher
        string logo = Data("assets\\logo.webp", "image/webp");
        string bg = Data("assets\\background.webp", "image/webp");
        // the gilded frame the app's own panels use
        string kader = Data("assets\\frame-panel.webp", "image/webp");
        // the app's own UI face (Cinzel SemiBold); without it the page
        // falls back to system serif
        string cinzel = Data("fonts\\Cinzel-SemiBold.ttf", "font/ttf");
        // All four embedded files must be present. One missing file switches the whole page to the
        // plain layout.
        if (logo == null || bg == null || kader == null || cinzel == null)
            return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">"
                + "<title>Obvetro 4</title><style>body{margin:0;min-height:100vh;display:grid;"
                + "place-items:center;background:#0d0b10;color:#efe4cc;font:18px Georgia,serif}"
                + "div{padding:32px 40px;border:1px solid rgba(201,164,92,.4);background:#15111a;"
                + "text-align:center}h1{margin:0 0 8px;color:#ecd29a;font-weight:600;"
                + "letter-spacing:.06em}</style></head><body><div><h1>" + titel + "</h1><p>"
                + tekst + "</p></div></body></html>";
        return "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">"
            + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
            + "<title>Obvetro 4 · " + titel + "</title><style>"
            + "@font-face{font-family:Cinzel;src:url(" + cinzel
            + ") format('truetype');font-weight:600}"
            + "html,body{margin:0;min-height:100%}body{min-height:100vh;box-sizing:border-box;"
            + "padding:28px 16px;display:flex;flex-direction:column;align-items:center;"
            + "justify-content:center;gap:14px;background:linear-gradient(180deg,"
            + "rgba(7,6,10,.45),rgba(7,6,10,.88) 62%,#07060a),url(" + bg
            + ") center 30%/cover no-repeat fixed #07060a;"
            + "color:#efe4cc;font:18px/1.5 Georgia,'Times New Roman',serif}"
            + ".logo{width:min(260px,62vw);height:auto;"
            + "filter:drop-shadow(0 10px 26px rgba(0,0,0,.75))}"
            + ".kaart{position:relative;width:min(470px,100%);box-sizing:border-box;"
            + "padding:28px 34px 26px;text-align:center;border:12px solid transparent;"
            + "border-image:url(" + kader + ") 128 / 34px / 0 round;"
            + "background:rgba(14,11,13,.9);background-clip:padding-box;border-radius:6px;"
            + "box-shadow:0 18px 50px rgba(0,0,0,.6)}"
            + ".teken{display:grid;place-items:center;width:52px;height:52px;margin:0 auto 12px;"
            + "border-radius:50%;"
            + (ok ? "border:1px solid #c9a45c;color:#ecd29a;"
                + "background:radial-gradient(circle,rgba(201,164,92,.22),rgba(201,164,92,0) 70%)"
                : "border:1px solid rgba(226,115,92,.7);color:#f5d6cc;"
                + "background:radial-gradient(circle,rgba(142,35,27,.35),rgba(142,35,27,0) 70%)")
            + ";font:600 26px/1 Cinzel,Georgia,serif}"
            + "h1{margin:0 0 10px;font:600 25px/1.25 Cinzel,Georgia,serif;"
            + "letter-spacing:.06em;color:#ecd29a;text-shadow:0 2px 10px #000}"
            + "p{margin:0;color:#cbbfa6}"
            + ".regel{width:60%;height:1px;margin:14px auto;background:linear-gradient(90deg,"
            + "transparent,rgba(201,164,92,.55),transparent)}</style></head><body>"
            + "<img class=\"logo\" src=\"" + logo + "\" alt=\"Obvetro 4\">"
            + "<main class=\"kaart\"><div class=\"teken\">" + (ok ? "&#10003;" : "!")
            + "</div><h1>" + titel + "</h1><div class=\"regel\"></div><p>" + tekst
            + "</p></main></body></html>";
    }

    // Exchange against the account service's own /oauth/token; a 400
    // invalid_grant means the grant was rejected, anything else (net/5xx)
    // is temporary rather than a signed-out account.
    async Task<Dictionary<string, object>> Token(Dictionary<string, string> velden) {
        velden["client_id"] = ClientId;
        // The epoch is taken before the network call, so a sign-out during the call can be
        // detected afterwards.
        int mijnTijdperk = Volatile.Read(ref tijdperk);
        using (var resp = await http.PostAsync(cfg.AccountBase + "/oauth/token",
        new FormUrlEncodedContent(velden))) {
            if (mijnTijdperk != Volatile.Read(ref tijdperk)) {
                // AfmeldenAsync ran while this request was in flight. Its
                // revoke already killed the server family; adopting the
                // tokens would resurrect a session the user just ended.
                Log.Schrijf("token: antwoord na afmelden genegeerd");
                laatste = Uitslag.Geweigerd;
                return null;
            }
            var rauw = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) {
                string fout = "";
                try { fout = json.Deserialize<Dictionary<string, object>>(rauw)["error"] as string; }
                catch { }
                // Only 400 with invalid_grant counts as rejection. A 500, a 401 or an unparsable
                // body is treated as temporary.
                laatste = resp.StatusCode == HttpStatusCode.BadRequest && fout == "invalid_grant"
                    ? Uitslag.Geweigerd : Uitslag.Tijdelijk;
                Log.Schrijf("token: " + (int)resp.StatusCode + " " + fout);
                return null;
            }
            laatste = Uitslag.Ok;
            var r = json.Deserialize<Dictionary<string, object>>(rauw);
            // Both tokens are replaced together. The refresh token rotates, so the old one is no
            // longer usable after this.
            access = r["access_token"] as string;
            refresh = r["refresh_token"] as string;
            // Sixty seconds of margin so the token is renewed before the server rejects it.
            // Example: expires_in 3600 gives a local expiry 3540 s from now.
            accessTot = DateTime.UtcNow.AddSeconds(
                Convert.ToInt32(r["expires_in"]) - 60);
            // Stored immediately, because after rotation only the new refresh token can renew the
            // session.
            BewaarRefresh();
            return r;
        }
    }

    void BewaarRefresh() {
        string pad = SessionPath;
        // A null refresh token means signed out. The stored file is removed, and a failed delete
        // is ignored.
        if (refresh == null) {
            try { File.Delete(pad); } catch { }
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(pad));
        // The protected bytes go to a temporary file first. An interrupted write then never
        // truncates the existing session file.
        string tmp = pad + ".tmp";
        File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(refresh),
            Entropie, DataProtectionScope.CurrentUser));
        if (File.Exists(pad)) File.Replace(tmp, pad, null); // atomic, no TOCTOU window
        else File.Move(tmp, pad);
    }

    // Returns true when a stored session was restored and reconciled.
    public async Task<bool> HervatAsync() {
        string pad = SessionPath;
        if (!File.Exists(pad)) return false;
        try {
            // Decryption only works for the same Windows user and the same entropy bytes.
            refresh = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(pad), Entropie, DataProtectionScope.CurrentUser));
        } catch {
            // An unreadable or foreign file is deleted, so it is not retried on every start.
            refresh = null;
            BewaarRefresh();
            return false;
        }
        // a transient outage at start-up (5xx / offline) is not a revoked
        // account: keep the refresh token so the next start can retry
        if (await VerversAsync() == Uitslag.Ok)
            await HaalMeAsync();
        // This is also true after a temporary failure, because the refresh token is kept for a
        // later retry.
        return Aangemeld;
    }

    // Ok = a usable access token is in hand. Geweigerd = the account
    // service rejected the refresh grant (the account is gone or revoked).
    // Tijdelijk = neither success nor rejection. Those three must not be
    // collapsed: «cannot reach the account service» is normal on a flaky
    // line and must not end a session or trigger sign-in prompts.
    async Task<Uitslag> VerversAsync() {
        // Checked under the lock: a caller that waited here usually finds the token the previous
        // holder just refreshed and sends no second refresh.
        await verversen.WaitAsync();
        try {
            if (access != null && DateTime.UtcNow < accessTot) return Uitslag.Ok;
            // Without a refresh token there is nothing to retry, so this counts as rejection
            // rather than as temporary.
            if (refresh == null) return Uitslag.Geweigerd;
            Dictionary<string, object> r = null;
            try {
                r = await Token(new Dictionary<string, string> {
                    { "grant_type", "refresh_token" }, { "refresh_token", refresh } });
            } catch (HttpRequestException) {
                return Uitslag.Tijdelijk;
            } catch (TaskCanceledException) {
                return Uitslag.Tijdelijk;
            }
            if (r != null) return Uitslag.Ok;
            // Only a real rejection forgets the session; anything else
            // leaves the refresh token in place for the next attempt.
            if (laatste == Uitslag.Geweigerd) {
                refresh = access = null;
                Email = null;
                BewaarRefresh();
            }
            return laatste;
        } finally {
            verversen.Release();
        }
    }

    public async Task AfmeldenAsync() {
        // Bumped first, so any Token() or ApiAsync already in flight sees the change before it
        // adopts tokens or returns data.
        Interlocked.Increment(ref tijdperk);
        string rt = refresh;
        refresh = access = null;
        Email = null;
        Realms = new List<string> { "alpha" };
        RealmsBekend = false;
        // Local state is cleared and the file deleted before the network revoke. Offline sign-out
        // still takes effect.
        BewaarRefresh();
        if (rt == null) return;
        try {
            await http.PostAsync(cfg.AccountBase + "/oauth/revoke", new FormUrlEncodedContent(
                new Dictionary<string, string> { { "token", rt }, { "client_id", ClientId } }));
        } catch { } // local session ends regardless
        Log.Schrijf("afgemeld");
    }

    // Atomic: hold verversen across the snapshot, the save of the adopted
    // session, and the revoke of the superseded family.
    internal async Task<bool> NeemGeverifieerdOverAsync(Auth incoming) {
        // Only a signed-in profile of the same identity, whose confirmed email equals its bound
        // email, can be adopted.
        if (incoming == null || incoming == this || !MatchesIdentity(incoming)
                || incoming.Email != incoming.BoundEmail || !incoming.Aangemeld)
            return false;
        await verversen.WaitAsync();
        try {
            string oldRefresh = refresh;
            string oldAccess = access;
            DateTime oldExpiry = accessTot;
            string oldEmail = Email;
            var oldRealms = Realms;
            bool oldRealmsKnown = RealmsBekend;
            // Bumping the epoch makes in-flight calls that still carry the old account's tokens
            // discard their results.
            Interlocked.Increment(ref tijdperk);
            refresh = incoming.refresh;
            access = incoming.access;
            accessTot = incoming.accessTot;
            Email = incoming.Email;
            Realms = incoming.Realms;
            RealmsBekend = incoming.RealmsBekend;
            try {
                BewaarRefresh();
            } catch {
                refresh = oldRefresh;
                access = oldAccess;
                accessTot = oldExpiry;
                Email = oldEmail;
                Realms = oldRealms;
                RealmsBekend = oldRealmsKnown;
                throw;
            }
            // The incoming profile gives up its tokens and its file, so two profiles never hold
            // the same rotating family.
            incoming.refresh = incoming.access = null;
            incoming.Email = null;
            incoming.BewaarRefresh();
            BoundEmail = Email;
            // The old family is revoked only when it differs from the adopted one. Revoking the
            // adopted token would end the new session.
            if (oldRefresh != null && oldRefresh != refresh) {
                try {
                    await http.PostAsync(cfg.AccountBase + "/oauth/revoke",
                        new FormUrlEncodedContent(new Dictionary<string, string> {
                            { "token", oldRefresh }, { "client_id", ClientId } }));
                } catch (Exception) {
                    Log.Schrijf("old account family revocation will expire normally");
                }
            }
            return true;
        } finally {
            verversen.Release();
        }
    }

    // Profiles normally carry the immutable account identity. The verified
    // email is the fallback for profiles that never received an account_id.
    internal bool MatchesIdentity(Auth other) {
        if (other == null) return false;
        // When either side has an account id, the ids alone decide, and a missing id never
        // matches. Email is compared only when neither has one.
        if (BoundAccountId != null || other.BoundAccountId != null)
            return BoundAccountId != null && string.Equals(BoundAccountId, other.BoundAccountId,
                StringComparison.Ordinal);
        return !string.IsNullOrEmpty(BoundEmail)
            && string.Equals(BoundEmail, other.BoundEmail, StringComparison.OrdinalIgnoreCase);
    }

    // Calls the account service with our own bearer token and one retry
    // with a refreshed token on 401. Transport failures surface as status
    // codes, never as exceptions to callers.
    public async Task<(int, Dictionary<string, object>)> ApiAsync(
    HttpMethod methode, string pad, object body = null) {
        // Captured per attempt-chain: an upload that straddles a sign-out
        // must stop uploading as someone else's account after it.
        int mijnTijdperk = Volatile.Read(ref tijdperk);
        for (int poging = 0; poging < 2; poging++) {
            var u = await VerversAsync();
            // A sign-out during the refresh wait makes this chain answer 401 instead of using
            // another account's token.
            if (mijnTijdperk != Volatile.Read(ref tijdperk))
                return (401, null);
            if (u != Uitslag.Ok)
                // No token at all is HTTP 401 in the account contract (its
                // own profile fetch answers 401 on a missing Authorization
                // header). A transport failure is 503, matching the server's
                // own subscription check for an unreachable upstream.
                return (u == Uitslag.Geweigerd ? 401 : 503, null);
            try {
                using (var req = new HttpRequestMessage(methode, cfg.AccountBase + pad)) {
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
                    if (body != null)
                        req.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                    using (var resp = await http.SendAsync(req)) {
                        if (mijnTijdperk != Volatile.Read(ref tijdperk))
                            // the caller has since signed out: the response
                            // must never be consumed as this account's data
                            return (401, null);
                        // The first 401 drops the access token so the next pass forces a refresh.
                        // A second 401 is returned to the caller.
                        if (resp.StatusCode == HttpStatusCode.Unauthorized && poging == 0) {
                            access = null;
                            continue;
                        }
                        var rauw = await resp.Content.ReadAsStringAsync();
                        if (mijnTijdperk != Volatile.Read(ref tijdperk))
                            return (401, null);
                        Dictionary<string, object> uit = null;
                        try {
                            // A non-JSON body leaves the dictionary null but keeps the status
                            // code.
                            uit = json.Deserialize<Dictionary<string, object>>(rauw);
                        } catch { }
                        return ((int)resp.StatusCode, uit);
                    }
                }
            } catch (HttpRequestException) {
                return (503, null);
            } catch (TaskCanceledException) {
                // HttpClient reports its own timeout as TaskCanceledException.
                // 504 (not 503): the request timed out rather than being
                // refused, so players can tell «it is slow» from «it is
                // unreachable».
                return (504, null);
            }
        }
        return (401, null);
    }

    // Binary POST on its own authenticated channel. Unlike ApiAsync this
    // returns only the status. The request has its own client and timeout
    // because artwork uploads legitimately take much longer than roster
    // calls; retry only happens on a 401 that follows a token refresh,
    // mirroring ApiAsync.
    // A factory rather than a HttpContent instance: the retry after a 401
    // refresh needs a fresh content object, since one instance can only
    // ever be attached to one message and would otherwise ship a zero-length
    // request on the retry path.
    public async Task<int> UploadAsync(string pad, Func<HttpContent> inhoud) {
        // Created on first upload and kept for later uploads.
        if (httpGroot == null) {
            httpGroot = new HttpClient { Timeout = TimeSpan.FromMinutes(4) };
            httpGroot.DefaultRequestHeaders.UserAgent.ParseAdd("PelraRel/1.0");
        }
        // As in ApiAsync: a sign-out or adoption during the chain ends it with 401.
        int mijnTijdperk = Volatile.Read(ref tijdperk);
        for (int poging = 0; poging < 2; poging++) {
            var u = await VerversAsync();
            if (mijnTijdperk != Volatile.Read(ref tijdperk))
                return 401;
            if (u != Uitslag.Ok)
                return u == Uitslag.Geweigerd ? 401 : 503;
            try {
                using (var req = new HttpRequestMessage(HttpMethod.Post, cfg.AccountBase + pad)) {
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Bearer", access);
                    // Content is built fresh on each pass, as explained above.
                    req.Content = inhoud.Invoke();
                    using (var resp = await httpGroot.SendAsync(req)) {
                        // Same single retry as ApiAsync: drop the access token and refresh once.
                        if (resp.StatusCode == HttpStatusCode.Unauthorized && poging == 0) {
                            access = null;
                            continue;
                        }
                        return (int)resp.StatusCode;
                    }
                }
            } catch (HttpRequestException) {
                return 503;
            } catch (TaskCanceledException) {
                // 504, not 503: timed out rather than refused, so the UI can
                // say «it is slow» instead of «it is unreachable», exactly as
                // ApiAsync does for roster requests.
                return 504;
            }
        }
        return 401;
    }

    async Task HaalMeAsync() {
        try {
            var (code, v) = await ApiAsync(HttpMethod.Get, "/api/v1/me");
            if (code == 200 && v != null) {
                var em = v["email"] as string;
                string aid = null;
                object idv;
                if (v.TryGetValue("account_id", out idv)) aid = idv as string;
                // Only an email identifies the account; refuse a response
                // without one (never let unverified input key
                // anything security-relevant).
                if (string.IsNullOrEmpty(em)) { return; }
                // Bind a profile before carrying its refresh token. An
                // existing binding must match; an unbound profile adopts
                // the first identity the account service proves for this
                // login.
                if ((BoundAccountId != null && BoundAccountId != aid)
                        || (BoundAccountId == null && BoundEmail != null
                            && !string.Equals(BoundEmail, em, StringComparison.OrdinalIgnoreCase))) {
                    await AfmeldenAsync();
                    Log.Schrijf("account identity mismatch refused");
                    return;
                }
                // Binding happens only after the check, so a mismatching login never overwrites an
                // existing binding.
                BoundAccountId = aid;
                BoundEmail = Email = em;
                // "alpha" is always first and never listed twice. Non-string entries are skipped.
                var rs = new List<string> { "alpha" };
                object rv;
                if (v.TryGetValue("realms", out rv)) {
                    var lijst = rv as ArrayList;
                    if (lijst != null) foreach (object o in lijst) {
                        string s = o as string;
                        if (s != null && s != "alpha") rs.Add(s);
                    }
                }
                Realms = rs;
                // Set only after a 200 with an email, so a failed call leaves the previous realm
                // state untouched.
                RealmsBekend = true;
            }
        } catch (Exception e) { Log.Schrijf("me: " + e.GetType().Name); }
    }

    public async Task<Dictionary<string, object>> RealmAsync() {
        try {
            using (var resp = await http.GetAsync(cfg.AccountBase + "/api/v1/realm" + cfg.RealmQuery)) {
                if (!resp.IsSuccessStatusCode)
                    return new Dictionary<string, object> { { "status", "offline" }, { "heroes", 0 }, { "version", "" } };
                var rauw = await resp.Content.ReadAsStringAsync();
                return json.Deserialize<Dictionary<string, object>>(rauw);
            }
        } catch { return new Dictionary<string, object> { { "status", "offline" }, { "heroes", 0 }, { "version", "" } }; }
    }
}
}
