using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// ---------------------------------------------------------------------------
// Pet library: the website account. A signed-in user's own pets are sent to
// the site for review; packages that came from the library are remembered so
// they are never sent back and are the only ones automatic updates replace.
// ---------------------------------------------------------------------------
internal sealed class SiteUser
{
    public long Id;
    public string Name;
    public string Email;
    public string Token;
}

// A sign-in that passed the password and is waiting for the code
// mailed to its owner
internal sealed class CodeChallenge
{
    /// <summary>
    /// Sent back as it stands to the code and resend calls.
    /// </summary>
    public string Challenge;
    public string SentTo;
}

// What a round of sharing one's pets did — used for the status line and the log.
internal sealed class ShareReport
{
    public int Shared;
    public int AlreadyInLibrary;
    public int Unchanged;
    public string Stopped;                     // why the rest could not be sent, if it could not
    public readonly List<string> Problems = new List<string>();

    public string Summary()
    {
        var parts = new List<string>();
        if (Shared > 0) { parts.Add(Shared == 1 ? "1 pet sent for review" : Shared + " pets sent for review"); }
        if (AlreadyInLibrary > 0) { parts.Add(AlreadyInLibrary == 1 ? "1 is already in the library" : AlreadyInLibrary + " are already in the library"); }
        // "nothing new to share" appears only when there is nothing else to report; Unchanged is
        // never shown. Shared 2 and AlreadyInLibrary 1 give "2 pets sent for review; 1 is already
        // in the library".
        if (parts.Count == 0 && Stopped == null && Problems.Count == 0) { parts.Add("nothing new to share"); }
        if (Stopped != null) { parts.Add(Stopped); }
        parts.AddRange(Problems);
        return String.Join("; ", parts.ToArray());
    }
}

internal static class SiteAccount
{
    private const string AccountFile = "account";
    private const string FromLibraryFile = "library_packages";
    private const string SharedMarker = ".site-shared";

    // Where the account lives: the origin of the catalog the app reads.
    public static Uri Site
    {
        get
        {
            // An unparsable stored URL falls back to DefaultUrl, so the account always has a site.
            Uri catalog; if (!Uri.TryCreate(PetLibrary.Url, UriKind.Absolute, out catalog))
            {
                catalog = new Uri(PetLibrary.DefaultUrl);
            }
            return new Uri(catalog.GetLeftPart(UriPartial.Authority) + "/");
        }
    }

    // On by default; off, nothing is shared.
    public static bool AutoShare
    {
        // Anything but exactly "0", including no setting, means on.
        get { return Store.Read("share_pets") != "0"; }
        set { Store.Write(value ? "1" : "0", "share_pets"); }
    }

    // The stored account, or null when there is none
    public static SiteUser Current()
    {
        try
        {
            // Any failure to read or decode the account reads as signed out.
            var data = Json.Parse(Store.Read(AccountFile) ?? "") as Dictionary<string, object>;
            string token = Unprotect(J.Str(data, "token"));
            // A missing token, or one that could not be unprotected, means no account.
            if (token == null) { return null; }
            return new SiteUser {
                Id = (long)(J.Double(J.Get(data, "id")) ?? 0),
                Name = J.Str(data, "name"),
                Email = J.Str(data, "email"),
                Token = token
            };
        }
        catch { return null; }
    }

    private static void Save(SiteUser user)
    {
        // The token is stored protected for this Windows user (see Protect).
        var data = new Dictionary<string, object> {
            { "id", (double)user.Id }, { "name", user.Name ?? "" }, { "email", user.Email ?? "" },
            { "token", Protect(user.Token) }
        };
        Store.Write(Json.Write(data).TrimEnd(), AccountFile);
    }

    // Bound to this Windows user, so the file alone cannot be replayed as a session on
    // another account.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Desktop Pets account");

    private static string Protect(string token)
    {
        // The prefix marks the protected form; when protection fails, the token is stored as it
        // is.
        try { return "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser)); }
        catch { return token; }    // no DPAPI here: keep the old format rather than lose the account
    }

    private static string Unprotect(string stored)
    {
        // Values without the prefix are returned unchanged, so tokens stored unprotected keep
        // working.
        if (stored == null || !stored.StartsWith("dpapi:")) { return stored; }   // a file from before this scheme
        // 6 is the length of "dpapi:".
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored.Substring(6)), Entropy, DataProtectionScope.CurrentUser)); }
        catch { return null; }     // written by another user: not this account
    }

    private static SiteUser FromJson(Dictionary<string, object> user, string token)
    {
        return new SiteUser {
            Id = (long)(J.Double(J.Get(user, "id")) ?? 0),
            Name = J.Str(user, "name"), Email = J.Str(user, "email"),
            Token = token
        };
    }

    // --------------------------------------------------------------- API
    // All calls are small JSON over HTTPS.

    // Signs in with the site's own password. An account may answer with a
    // code emailed to its owner instead (waiting is set then, and the
    // returned user is null); the code, not the password, finishes the job.
    // Throws PetError with a sentence that can be shown to the reader.
    public static SiteUser SignIn(string email, string password, out CodeChallenge waiting)
    {
        // waiting stays null on every path except a code challenge.
        waiting = null;
        var body = new Dictionary<string, object> {
            { "email", (email ?? "").Trim() }, { "password", password ?? "" },
            // so the site can name the computer
            { "device", "Desktop Pets on " + Environment.MachineName },
            // this app asks for the code itself
            { "can_enter_code", true }
        };
        var reply = Call("POST", "api/auth/token", null, "application/json", Encoding.UTF8.GetBytes(Json.Write(body)));
        if (reply.Status != 200) { throw new PetError(reply.Message("Couldn't sign in")); }
        if (J.Bool(J.Get(reply.Body, "code_required")) == true)
        {
            waiting = new CodeChallenge { Challenge = J.Str(reply.Body, "challenge"), SentTo = J.Str(reply.Body, "sent_to") ?? "your email" };
            return null;
        }
        return SignedIn(reply);
    }

    // Finishes a waiting sign-in.
    public static SiteUser EnterCode(CodeChallenge waiting, string code)
    {
        var body = new Dictionary<string, object> { { "challenge", waiting.Challenge }, { "code", (code ?? "").Trim() } };
        var reply = Call("POST", "api/auth/code", null, "application/json", Encoding.UTF8.GetBytes(Json.Write(body)));
        if (reply.Status != 200) { throw new PetError(reply.Message("Couldn't check the code")); }
        return SignedIn(reply);
    }

    // Sends the same challenge a fresh code
    public static void ResendCode(CodeChallenge waiting)
    {
        var body = new Dictionary<string, object> { { "challenge", waiting.Challenge } };
        var reply = Call("POST", "api/auth/code/resend", null, "application/json", Encoding.UTF8.GetBytes(Json.Write(body)));
        if (reply.Status != 200) { throw new PetError(reply.Message("Couldn't send a new code")); }
    }

    // Stores a token the site accepted and hands the caller the account
    private static SiteUser SignedIn(Reply reply)
    {
        // The token comes from the top of the body, the account details from its "user" object.
        var user = FromJson(J.Obj(J.Get(reply.Body, "user")), J.Str(reply.Body, "token"));
        // Nothing is saved unless the reply carried a token.
        if (user.Token == null) { throw new PetError("the website did not answer as expected — please try again"); }
        Save(user);
        return user;
    }

    // Forget the token here and revoke it on the site
    public static void SignOut()
    {
        var user = Current();
        // Cleared before the revoke call, so this computer is signed out even when the site is
        // unreachable; the revoke's reply is ignored.
        Store.Clear(AccountFile);
        if (user != null) { Call("DELETE", "api/auth/token", user.Token, null, null); }
    }

    // Asks the site who the stored token belongs to. A site that answers
    // without a user forgets the account; no answer keeps the stored one.
    public static SiteUser Refresh()
    {
        var user = Current();
        if (user == null) { return null; }
        var reply = Call("GET", "api/auth/me", user.Token, null, null);
        // Any status other than 200, including 0 and 401, keeps the stored account as it is.
        if (reply.Status != 200) { return user; }
        var who = J.Obj(J.Get(reply.Body, "user"));
        // Only a 200 without a user object forgets the account.
        if (who == null) { Store.Clear(AccountFile); return null; }
        user = FromJson(who, user.Token);
        Save(user);
        return user;
    }

    internal sealed class Reply
    {
        public int Status;                              // 0 when the site could not be reached
        public Dictionary<string, object> Body;

        public string Code { get { return J.Str(Body, "code"); } }

        public string Message(string fallback)
        {
            // The site's own sentence takes precedence over the status-based wording.
            string detail = J.Str(Body, "detail");
            if (detail != null) { return detail; }      // the site's sentence, if it sent one
            if (Status == 0) { return "can't reach " + SiteAccount.Site.Host + " — check your internet connection"; }
            if (Status == 413) { return "the pet is too large to share (25 MB at most)"; }
            if (Status == 429) { return "too many tries — please wait a few minutes"; }
            // For example, fallback "Couldn't sign in" with status 500 gives "Couldn't sign in
            // (error 500)".
            return fallback + " (error " + Status + ")";
        }
    }

    /// <summary>
    /// Never throws. A WebException without a response leaves Status 0 and is not logged; other
    /// exceptions are logged and return Status 0 with a null Body.
    /// </summary>
    internal static Reply Call(string method, string path, string token = null, string contentType = null, byte[] body = null)
    {
        var reply = new Reply();
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(new Uri(Site, path));
            req.Method = method;
            req.UserAgent = "DesktopPets/1.4.0 (Windows)";
            req.Accept = "application/json";
            req.Timeout = 30000;             // covers the reply; an upload must not be cut off while bytes are still flowing
            req.ReadWriteTimeout = 120000;
            req.AllowAutoRedirect = false;   // a redirect must not repeat a POST elsewhere
            req.Headers["X-DA-Request"] = "1";
            if (token != null) { req.Headers["Authorization"] = "Bearer " + token; }
            if (body != null)
            {
                req.ContentType = contentType;
                // ContentLength has to be set before GetRequestStream is called.
                req.ContentLength = body.Length;
                using (var stream = req.GetRequestStream()) { stream.Write(body, 0, body.Length); }
            }
            using (var resp = (HttpWebResponse)req.GetResponse()) { Read(resp, reply); }
        }
        catch (WebException e)
        {
            // A reply from the site is an answer, not a connection problem
            var through = e.Response as HttpWebResponse;
            // Error replies are read too, so their detail and code reach the caller.
            if (through != null) { using (through) { Read(through, reply); } }
        }
        catch (Exception e) { Log.Write("Website request failed: " + e.Message); }
        return reply;
    }

    private static void Read(HttpWebResponse response, Reply reply)
    {
        // The status is set first so that it stands even when the body cannot be read.
        reply.Status = (int)response.StatusCode;
        // Body stays null unless the reply is a JSON object.
        try { using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) { reply.Body = Json.Parse(reader.ReadToEnd()) as Dictionary<string, object>; } }
        catch { /* no body (token accepted, empty reply) */ }
    }

    // ------------------------------------------- pets that came from the site

    // The shas of packages installed from the library, shared by every running
    // app of this user on this computer; the last 500 are kept.
    public static void RememberLibraryPackage(string sha)
    {
        if (String.IsNullOrEmpty(sha)) { return; }
        using (var guard = new Mutex(false, @"Local\wp_pet.library_packages"))
        {
            bool mine;
            // After 5 s without the mutex it goes ahead anyway, and ReleaseMutex is skipped
            // because it is not held.
            try { mine = guard.WaitOne(5000); } catch (AbandonedMutexException) { mine = true; }
            try
            {
                var known = FromLibrary().ToList();
                if (known.Contains(sha)) { return; }
                known.Add(sha);
                // Only the newest 500 entries are written: with 501, Skip(1) drops the oldest.
                Store.Write(String.Join("\n", known.Skip(Math.Max(0, known.Count - 500))), FromLibraryFile);
            }
            finally { if (mine) { guard.ReleaseMutex(); } }
        }
    }

    public static bool IsLibraryPackage(string sha)
    {
        // Stored lines are lowercased on read, so the lookup ignores case.
        return sha != null && FromLibrary().Contains(sha.ToLowerInvariant());
    }

    private static IEnumerable<string> FromLibrary()
    {
        // Blank lines and surrounding whitespace are dropped.
        return (Store.Read(FromLibraryFile) ?? "").Split('\n').Select(l => l.Trim().ToLowerInvariant()).Where(l => l.Length > 0);
    }

    // ------------------------------------------ sharing one's own pets

    // The installed pets whose package is neither recorded as installed from
    // the library nor listed in it.
    public static List<string> OwnPets(IEnumerable<string> libraryShas)
    {
        // libraryShas must hold no null entries because each is lowercased; ShareAll filters them
        // out.
        var library = new HashSet<string>(FromLibrary().Concat(libraryShas.Select(s => s.ToLowerInvariant())));
        return Pets.InstalledIDs().Where(id => {
            var mine = Packages.Marker(id);
            // A pet without a marker or without a sha counts as the user's own.
            return mine == null || mine.Sha == null || !library.Contains(mine.Sha.ToLowerInvariant());
        }).ToList();
    }

    // Sends the pets that were not made from the site to the maker; unchanged
    // ones are skipped unless `again` is set.
    public static ShareReport ShareOwnPets(bool again)
    {
        var report = new ShareReport();
        var user = Current();
        if (user == null) { report.Stopped = "not signed in"; return report; }
        using (var mine = new Mutex(false, @"Local\DesktopPets.share"))
        {
            bool ours;
            // No waiting: a second round started while one runs returns "already sharing" at once.
            try { ours = mine.WaitOne(0); } catch (AbandonedMutexException) { ours = true; }
            if (!ours) { report.Stopped = "already sharing"; return report; }
            try { ShareAll(user, again, report); }
            finally { mine.ReleaseMutex(); }
        }
        return report;
    }

    private static void ShareAll(SiteUser user, bool again, ShareReport report)
    {
        // Caught before uploading; the site checks too.
        var libraryShas = new List<string>();
        // With no catalog, the local record and the site's own check are all that keep library
        // pets from being sent.
        try { libraryShas = PetLibrary.Catalog().Where(p => p.Sha1 != null).Select(p => p.Sha1).ToList(); } catch { /* no catalog, no early stop */ }
        // Invariant culture keeps the id string identical to the one stored in markers.
        string userId = user.Id.ToString(CultureInfo.InvariantCulture);
        foreach (string id in OwnPets(libraryShas))
        {
            string dir = PetPack.DirectoryFor(id);
            var marker = ReadMarker(dir);
            var lastUser = J.Str(marker, "user");
            bool sameUser = lastUser == userId;
            string quick = QuickSignature(dir);
            // Fast path: same user and the same file count, size and latest write time skip the
            // pet without computing its stamp.
            if (!again && sameUser && J.Str(marker, "quick") == quick) { report.Unchanged++; continue; }
            string stamp = Library.Stamp(dir);
            // The files were touched but the pet's stamp is the same: only the marker is refreshed.
            if (!again && sameUser && J.Str(marker, "stamp") == stamp) { WriteMarker(dir, userId, quick, stamp, J.Str(marker, "result")); report.Unchanged++; continue; }
            Reply send;
            try { send = Upload(user, id); }
            catch (Exception e) { report.Problems.Add(Pets.DisplayName(id) + ": " + e.Message); if (e is PetError) WriteMarker(dir, userId, quick, stamp, "not-a-pet"); continue; }
            if (send.Status == 200) { report.Shared++; WriteMarker(dir, userId, quick, stamp, "shared"); }
            else if (send.Status == 409 && send.Code == "in_library") { report.AlreadyInLibrary++; WriteMarker(dir, userId, quick, stamp, "in-library"); }
            else if (send.Status == 400 || send.Status == 413) { report.Problems.Add(Pets.DisplayName(id) + ": " + send.Message("not accepted")); WriteMarker(dir, userId, quick, stamp, "refused"); continue; }   // refused as it stands: not worth retrying alone
            else
            {
                // The stored account is dropped and sharing stops; no marker is written, so this
                // pet and the rest are sent on a later round.
                if (send.Status == 401) { Store.Clear(AccountFile); report.Stopped = "you were signed out — please sign in again"; return; }
                // Status 0, 5xx and other answers stop the round without a marker, so the
                // remaining pets are retried later.
                report.Stopped = send.Message("sharing stopped"); return;   // the site or computer is out of reach: try again later
            }
        }
    }

    // One pet, packed and posted as a form upload under the account.
    private static Reply Upload(SiteUser user, string id)
    {
        // With no healthy install, version and description are passed as null.
        var installed = Packages.List().FirstOrDefault(p => p.Id == id && p.Error == null);
        string temp = Path.Combine(Path.GetTempPath(), "desktop-pets-share-" + Guid.NewGuid().ToString("N") + ".petpkg");
        try
        {
            Packages.Create(PetPack.DirectoryFor(id), temp, id, installed != null ? installed.Version : null, user.Name, installed != null ? installed.Description : null);
            byte[] file = File.ReadAllBytes(temp);
            string boundary = "----DesktopPets" + Guid.NewGuid().ToString("N");
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + id + ".petpkg\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            // The whole form is held in memory: head, then the package bytes, then the closing
            // boundary.
            byte[] form = new byte[head.Length + file.Length + tail.Length];
            Buffer.BlockCopy(head, 0, form, 0, head.Length);
            Buffer.BlockCopy(file, 0, form, head.Length, file.Length);
            Buffer.BlockCopy(tail, 0, form, head.Length + file.Length, tail.Length);
            return Call("POST", "api/me/pets", user.Token, "multipart/form-data; boundary=" + boundary, form);
        }
        finally { try { File.Delete(temp); } catch { /* best effort */ } }
    }

    // Three numbers standing for what this pet is made of, read without opening a
    // single file: the file count, their total size and the latest write time.
    private static string QuickSignature(string dir)
    {
        long bytes = 0; long stamp = 0; int files = 0;
        foreach (string rel in Library.PetFiles(dir))
        {
            var info = new FileInfo(Path.Combine(dir, rel));
            // A file touched without a change to its content alters the latest time, and the pet
            // falls through to the stamp check.
            bytes += info.Length; stamp = Math.Max(stamp, info.LastWriteTimeUtc.Ticks); files++;
        }
        return files + "/" + bytes + "/" + stamp;
    }

    private static Dictionary<string, object> ReadMarker(string dir)
    {
        try { return Json.Parse(File.ReadAllText(Path.Combine(dir, SharedMarker))) as Dictionary<string, object>; }
        catch { return null; }
    }

    private static void WriteMarker(string dir, string userId, string quick, string stamp, string result)
    {
        // A null result is stored as "".
        var data = new Dictionary<string, object> { { "user", userId }, { "quick", quick }, { "stamp", stamp }, { "result", result ?? "" } };
        // When the marker cannot be written, the pet is considered again next round.
        try { Library.WriteHidden(Path.Combine(dir, SharedMarker), Json.Write(data)); } catch { /* best effort */ }
    }

    // Once per launch of the pet, after a short wait.
    public static void ShareInBackground()
    {
        // Checked once before the thread starts; ShareOwnPets checks the account again after the
        // wait but not AutoShare.
        if (!AutoShare || Current() == null) { return; }
        new Thread(delegate()
        {
            try
            {
                Thread.Sleep(TimeSpan.FromSeconds(20));
                var report = ShareOwnPets(false);
                // A round in which every pet was unchanged writes nothing to the log.
                if (report.Shared > 0 || report.Problems.Count > 0 || report.Stopped != null) { Log.Write("Sharing pets: " + report.Summary()); }
            }
            catch (Exception e) { Log.Write("Sharing pets failed: " + e.Message); }
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
    }
}
