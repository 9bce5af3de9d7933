/*
 * Loads the account list and the selected profile from accounts.json once, keeps a "primary" entry
 * at index 0, and writes both back through Save after each change. RestoreAsync and SignInAsync
 * set a shared busy flag while they run. Select and SignInAsync refuse to act while it is set.
 * SignInAsync either adds a new account or passes verified credentials to a matching existing one,
 * then signs out any account object it did not keep.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace PelraRel
{
    // Catalogue of the signed-in accounts, kept in accounts.json together
    // with the profile that is currently selected.
    internal sealed class AccountProfiles
    {
        private readonly Config cfg;
        private readonly List<Auth> items = new List<Auth>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public Auth Selected { get; private set; }
        /// <summary>
        /// True for the whole run of RestoreAsync and SignInAsync, and reset in their finally
        /// blocks even when they throw.
        /// </summary>
        public bool Bezig { get; private set; }
        /// <summary>
        /// Returns a copy, so RestoreAsync's loop is unaffected if the list changes while it
        /// awaits.
        /// </summary>
        public Auth[] Items { get { return items.ToArray(); } }

        public AccountProfiles(Config c)
        {
            cfg = c;
            // Seeded before the file is read, so a missing or unreadable catalogue still leaves
            // one profile to select.
            items.Add(new Auth(cfg, "primary", null, null));
            string selected = "primary";
            try
            {
                var doc = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Config.Data("accounts.json")));
                selected = doc["selected"] as string;
                foreach (Dictionary<string, object> it in (System.Collections.ArrayList)doc["accounts"])
                {
                    string id = it["id"] as string;
                    string email = it["email"] as string;
                    // Entries without account_id load with a null account id instead of failing.
                    string accountId = it.TryGetValue("account_id", out object v) ? v as string : null;
                    // A repeated id is skipped, except that a stored "primary" entry replaces the
                    // seeded one in place, keeping it at index 0.
                    if (items.Any(a => a.Profile == id))
                    {
                        if (id == "primary") items[0] = new Auth(cfg, id, email, accountId);
                        continue;
                    }
                    items.Add(new Auth(cfg, id, email, accountId));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is InvalidOperationException || ex is KeyNotFoundException || ex is InvalidCastException || ex is FormatException || ex is NullReferenceException)
            {
                // Accounts read before the failure stay loaded, and the rest of the file is
                // dropped.
                Log.Schrijf("account catalogue: " + ex.GetType().Name);
            }
            // A selected id that is null or not in the list falls back to the primary profile.
            Selected = items.FirstOrDefault(a => a.Profile == selected) ?? items[0];
        }

        public async Task RestoreAsync()
        {
            Bezig = true;
            try
            {
                foreach (Auth auth in Items) await auth.HervatAsync();
                Save();
            }
            catch (IOException ex) { Log.Schrijf("account catalogue save: " + ex.GetType().Name); }
            finally { Bezig = false; }
        }

        public bool Select(string id)
        {
            // Refused while a restore or sign-in runs, with the same false result as an unknown
            // id.
            if (Bezig) return false;
            Auth auth = items.FirstOrDefault(a => a.Profile == id);
            if (auth == null) return false;
            Selected = auth;
            Save();
            return true;
        }

        public async Task<string> SignInAsync()
        {
            if (Bezig) return "A sign-in request is already open in your browser.";
            Bezig = true;
            // The random 32-hex-digit profile id cannot collide with a stored profile, so this
            // account starts with no saved state.
            var incoming = new Auth(cfg, Guid.NewGuid().ToString("N"), null, null);
            string error = null;
            try
            {
                error = await incoming.AanmeldenAsync();
                // A sign-in that reports no error but leaves no verified session or email still
                // counts as failed.
                if (error == null && (!incoming.Aangemeld || string.IsNullOrEmpty(incoming.Email)))
                    error = "Your account could not be verified. Please try signing in again.";
                if (error == null)
                {
                    Auth existing = items.FirstOrDefault(a => a.MatchesIdentity(incoming));
                    if (existing != null)
                    {
                        // A sign-in for an identity already listed renews that entry instead of
                        // adding a duplicate.
                        if (!await existing.NeemGeverifieerdOverAsync(incoming))
                            error = "The selected account could not be renewed. Please try again.";
                        else Selected = existing;
                    }
                    else
                    {
                        items.Add(incoming);
                        Selected = incoming;
                    }
                }
                if (error == null) Save();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            {
                Log.Schrijf("account sign-in persistence: " + ex.GetType().Name);
                error = "Your sign-in could not be saved. Check the available disk space and try again.";
            }
            finally
            {
                // Signs out the temporary account whenever it was not added, which covers every
                // error and the renewal of an existing entry.
                if (!items.Contains(incoming)) await incoming.AfmeldenAsync();
                Bezig = false;
            }
            return error;
        }

        public void Save()
        {
            string dest = Config.Data("accounts.json");
            string temp = dest + ".tmp";
            // Only accounts with a bound email are written, so an unbound primary entry is left
            // out and is re-created by the constructor on the next load.
            var doc = new Dictionary<string, object> {
                { "selected", Selected?.Profile ?? "primary" },
                { "accounts", items.Where(a => a.BoundEmail != null).Select(
                      a => new Dictionary<string, object> {
                          { "id", a.Profile }, { "email", a.BoundEmail },
                          { "account_id", a.BoundAccountId } }).ToArray() } };
            // Because the catalogue is written to a temporary file and then replaced or moved,
            // accounts.json holds either the old or the new catalogue.
            File.WriteAllText(temp, json.Serialize(doc));
            if (File.Exists(dest)) File.Replace(temp, dest, null);
            else File.Move(temp, dest);
        }
    }
}
