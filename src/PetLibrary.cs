using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

// ---------------------------------------------------------------------------
// Pet library: reads the online catalog, downloads and installs its packages,
// and keeps pets that came from the library up to date.
// ---------------------------------------------------------------------------
internal static class PetLibrary
{
    // The saved setting points at another catalog; otherwise the website's own.
    public const string DefaultUrl = "https://zennevel.software/pets/library.json";
    /// <summary>
    /// A stored "library_url" always wins; DefaultUrl applies only when Store returns null.
    /// </summary>
    public static string Url { get { return Store.Read("library_url") ?? DefaultUrl; } }

    static PetLibrary()
    {
        // Public HTTPS sites no longer accept the old defaults. Best effort.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
    }

    // ----------------------------------------------------------- downloading

    // Package downloads wait for one another: at most three at once.
    private const int Connections = 6;
    /// <summary>
    /// Shared by every Download in this process: starts at 3, so a fourth caller blocks in WaitOne
    /// until one of them releases.
    /// </summary>
    private static readonly Semaphore downloadTurn = new Semaphore(3, 3);

    // A failed request that is worth another try is retried, waiting longer each time.
    private const int Attempts = 3;

    private const string ConnectionTrouble = "the connection timed out or dropped. Check your internet and try again.";

    public static byte[] Fetch(Uri uri, Action<long, long> progress)
    {
        for (int attempt = 1; ; attempt++)
        {
            try { return FetchOnce(uri, progress); }
            catch (Exception e) { if (attempt == Attempts || !WorthRetrying(e)) { throw; } }
            // Waits 1 s after the first failure and 4 s after the second; the third failure throws
            // instead of waiting.
            Thread.Sleep(attempt * attempt * 1000);
        }
    }

    // A wobble (nothing came back, a 5xx, 429) is retried silently; a page that
    // refused is the site's considered answer and must not be asked twice.
    public static bool WorthRetrying(Exception e)
    {
        var web = e as WebException;
        // Anything other than a WebException is retried only when it is an IOException.
        if (web == null) { return e is IOException; }                 // the connection dropping mid-stream
        var http = web.Response as HttpWebResponse;
        if (http == null) { return true; }                            // timed out, reset or refused: nothing answered
        // The status is read before Close; closing the error response frees its connection.
        int status = (int)http.StatusCode; http.Close(); return status >= 500 || status == 429;
    }

    private static byte[] FetchOnce(Uri uri, Action<long, long> progress)
    {
        var request = (HttpWebRequest)WebRequest.Create(uri);
        request.UserAgent = "DesktopPets/1.4.0 (Windows)";
        // 30 s covers a slow reply; a download must not be cut off while bytes are still flowing.
        request.Timeout = 30000;
        request.ReadWriteTimeout = 60000;
        // The limit is set on the host's shared ServicePoint, so it applies to every request to
        // that host in this process.
        request.ServicePoint.ConnectionLimit = Connections;
        request.Pipelined = false;
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var source = response.GetResponseStream())
        using (var into = new MemoryStream())
        {
            // total is -1 when the reply carries no Content-Length.
            long total = response.ContentLength; long got = 0;
            var buffer = new byte[81920]; int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                into.Write(buffer, 0, read); got += read;
                if (progress != null) { progress(got, total); }
            }
            return into.ToArray();
        }
    }

    // The catalog:
    // { "pets": [ { "id": "...", "name": "...", "version": "1.0",
    //               "author": "...", "description": "...", "sha1": "...", "size": 0,
    //               "package": "example.petpkg", "file": "example-file.petpkg" (optional),
    //               "preview": "example-preview.png" (optional), "official": true,
    //               "category": "..." } ] }
    // Preview and package paths resolve against the catalog's own URL.
    public static List<LibraryPet> Catalog()
    {
        Uri catalog = new Uri(Url);
        byte[] data;
        var manifest = default(Dictionary<string, object>);
        try
        {
            data = Fetch(catalog, null);
            manifest = Json.Parse(System.Text.Encoding.UTF8.GetString(data)) as Dictionary<string, object>;
        }
        catch (WebException e) { throw new PetError("can't reach the pets library at " + catalog.Host + " (" + e.Message + ")"); }
        catch (IOException e) { throw new PetError("can't reach the pets library at " + catalog.Host + " (" + e.Message + ")"); }
        var entries = J.Arr(J.Get(manifest, "pets"));
        if (entries == null) { throw new PetError("the pets library at " + catalog + " is not a pet list"); }
        var list = new List<LibraryPet>();
        foreach (object raw in entries)
        {
            var obj = J.Obj(raw);
            string id = J.Str(obj, "id");
            string package = J.Str(obj, "package");
            if (id == null || package == null) { continue; }      // one bad entry does not hide the rest
            string preview = J.Str(obj, "preview");
            string file = J.Str(obj, "file");
            list.Add(new LibraryPet {
                Id = Pets.Slug(id),
                Name = J.Str(obj, "name") ?? id,
                Version = J.Str(obj, "version") ?? "1.0",
                Author = J.Str(obj, "author"),
                Description = J.Str(obj, "description"),
                Sha1 = J.Str(obj, "sha1"),
                Size = (long)(J.Double(J.Get(obj, "size")) ?? 0),
                Official = J.Bool(J.Get(obj, "official")) ?? true,     // a catalog that says nothing is the site's own
                Category = (J.Str(obj, "category") ?? "").ToLowerInvariant(),
                Package = new Uri(catalog, package),
                PackageFile = file == null ? null : new Uri(catalog, file),
                Preview = preview == null ? null : new Uri(catalog, preview)
            });
        }
        return list;
    }

    private static bool Intact(byte[] bytes, LibraryPet pet)
    {
        // An entry without a checksum accepts any bytes; hex case is ignored.
        return pet.Sha1 == null || String.Equals(Packages.Sha(bytes), pet.Sha1, StringComparison.OrdinalIgnoreCase);
    }

    // Downloads and installs one library entry. An automatic update takes the
    // entry's own file when the catalog names one.
    public static PetPackage Download(LibraryPet pet, Action<long, long> progress, bool automatic = false)
    {
        // Waits with no time limit; the Release in the finally runs even when fetching or
        // installing throws.
        downloadTurn.WaitOne();
        try
        {
            // Only automatic updates use PackageFile; a manual download always takes Package.
            byte[] bytes = FetchPackage(automatic && pet.PackageFile != null ? pet.PackageFile : pet.Package, progress);
            if (!Intact(bytes, pet))
            {
                // A catalog read just before the maker revised and published the
                // package pairs the old checksum with the new file, and the
                // mismatch surfaces only here. Give it one chance with the
                // current catalog before calling the transfer damaged.
                var again = Catalog().FirstOrDefault(p => p.Id == pet.Id) ?? pet;
                // If the fresh entry already accepts these bytes, only the checksum was stale and
                // nothing is fetched again. Otherwise the fresh entry's Package is fetched, even
                // on an automatic update.
                if (!Intact(bytes, again)) { bytes = FetchPackage(again.Package, progress); }
                if (!Intact(bytes, again)) { throw new PetError(pet.Name + ": the download was damaged on the way — please try again"); }
            }
            // The random suffix keeps two downloads of the same id from writing the same temp
            // file.
            string temp = Path.Combine(Path.GetTempPath(), pet.Id + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".petpkg");
            File.WriteAllBytes(temp, bytes);
            try
            {
                // The sha is recorded only after Packages.Add returns, so a failed install never
                // marks a package as from the library.
                var installed = Packages.Add(temp);
                SiteAccount.RememberLibraryPackage(installed.Sha);
                return installed;
            }
            finally { try { File.Delete(temp); } catch { /* best effort */ } }
        }
        finally { downloadTurn.Release(); }
    }

    private static byte[] FetchPackage(Uri uri, Action<long, long> progress)
    {
        // Only WebException and IOException become PetError; any other exception passes through
        // unchanged.
        try { return Fetch(uri, progress); }
        catch (WebException e)
        {
            // A reply from the site's server is not a connection problem: say it answered.
            throw new PetError(e.Status == WebExceptionStatus.ProtocolError
                ? "the website couldn't send it just now. Please try again in a little while."
                : ConnectionTrouble);
        }
        catch (IOException) { throw new PetError(ConnectionTrouble); }
    }

    // ------------------------------------------------------- updating pets

    // One pass: every pet installed from the library that the library now has a
    // newer build of is fetched and switched in. Only packages recorded as
    // installed from the library (see SiteAccount) are ever replaced. Returns
    // the number refreshed. A mutex keeps two running apps from doing this at once.
    public static int UpdateInstalled()
    {
        int updated = 0;
        using (var mine = new Mutex(false, @"Local\wp_pet.updating"))
        {
            bool ours;
            // An abandoned mutex means the previous holder exited without releasing it; WaitOne
            // still grants ownership, so the pass goes ahead.
            try { ours = mine.WaitOne(TimeSpan.FromMinutes(10)); } catch (AbandonedMutexException) { ours = true; }
            // Another pass still holds it after 10 minutes: this pass is skipped and reports 0.
            if (!ours) { return 0; }
            try
            {
                var catalog = Catalog();
                var local = Packages.List();
                // Newer builds from the library first, then the shown pets that need rebuilding.
                foreach (var pet in catalog)
                {
                    if (State(pet, local) != "update") { continue; }
                    // State returned "update", so a healthy package with this id is in local and
                    // First cannot fail.
                    var installed = local.First(p => p.Id == pet.Id && p.Error == null);
                    // A pet with a matching id that was not installed from the library is never
                    // replaced.
                    if (!SiteAccount.IsLibraryPackage(installed.Sha)) { continue; }
                    try
                    {
                        Download(pet, null, true);
                        if (!Packages.IsEnabled(installed)) { updated++; }   // a shown pet rebuilds itself below
                    }
                    catch (Exception e) { Log.Write("Couldn't update " + pet.Name + ": " + e.Message); }
                }
                // Listed again so that packages installed by the first loop are seen.
                foreach (var installed in Packages.List())
                {
                    if (installed.Error != null || !Packages.IsEnabled(installed) || !Packages.HasUpdate(installed) || !SiteAccount.IsLibraryPackage(installed.Sha)) { continue; }
                    try { Packages.Enable(installed, false, false); updated++; } catch (Exception e) { Log.Write("Couldn't update " + installed.Name + ": " + e.Message); }
                }
                // Running pets are told to reload only when something changed.
                if (updated > 0) { Pets.Notify("reload"); }
            }
            finally { mine.ReleaseMutex(); }
        }
        return updated;
    }

    // First pass after a little while, so launching a pet never waits on the
    // network; then every few hours while the pet runs.
    public static void UpdateInBackground()
    {
        // Every call starts another endless loop; a background thread does not keep the process
        // alive.
        new Thread(delegate()
        {
            Thread.Sleep(TimeSpan.FromSeconds(45));
            while (true)
            {
                // Reset every round: 6 hours after a pass that did not throw, including one
                // skipped for the mutex, and 30 minutes after one that did.
                TimeSpan wait = TimeSpan.FromHours(6);
                try { UpdateInstalled(); }
                catch (Exception e) { Log.Write("Pet updates failed: " + e.Message); wait = TimeSpan.FromMinutes(30); }
                Thread.Sleep(wait);
            }
        }) { IsBackground = true }.Start();
    }

    // "update" when the library holds a newer build of the installed pet.
    public static string State(LibraryPet pet, List<PetPackage> local)
    {
        // Only a healthy install counts, so a broken one with the same id reads as "new".
        var installed = local.FirstOrDefault(p => p.Id == pet.Id && p.Error == null);
        if (installed == null) { return "new"; }
        // A catalog entry without sha1 never reports an update.
        if (pet.Sha1 == null || String.Equals(installed.Sha, pet.Sha1, StringComparison.OrdinalIgnoreCase)) { return "installed"; }
        return "update";
    }
}
