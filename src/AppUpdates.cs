/*
 * Checks the update channel for newer Windows builds, records what it found, and downloads
 * installers. Latest stamps the check time that Due reads. Check compares the reply with Current
 * and sets or clears "update_available". Latest and Changelog both build releases from JSON
 * through FromJson. Download resolves the release URL against SiteAccount.Site, checks the hash
 * and saves the installer to a temp folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

internal static class AppUpdates
{
    // the version of this build
    public static string Current { get { return AppVersion.Value; } }

    // -1 / 0 / 1: is a older than b
    public static int Compare(string a, string b)
    {
        var pa = Parts(a);
        var pb = Parts(b);
        // Missing parts count as 0, so "1.2" equals "1.2.0", and parts compare as numbers, so
        // "1.10" beats "1.9".
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            int x = i < pa.Length ? pa[i] : 0;
            int y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    private static int[] Parts(string version)
    {
        var bits = (version ?? "0").Split('.');
        // A part that isn't a plain integer, such as "3-beta", reads as 0, and a null version
        // reads as "0".
        return bits.Select(s => { int n; return int.TryParse(s, out n) ? n : 0; }).ToArray();
    }

    // has it been long enough since the last check that asking again is worth it
    public static bool Due
    {
        get
        {
            long then;
            // No stamp, or one that won't parse, counts as never checked.
            if (!long.TryParse(Store.Read("update_checked"), out then)) return true;
            // The stamp holds UTC ticks written by Latest.
            return DateTime.UtcNow - new DateTime(then, DateTimeKind.Utc) > TimeSpan.FromHours(20);
        }
    }

    private static AppRelease FromJson(Dictionary<string, object> j)
    {
        var release = new AppRelease
        {
            Version = J.Str(j, "version"),
            Url = J.Str(j, "url"),
            Sha256 = J.Str(j, "sha256"),
            Date = J.Str(j, "published_at"),
            Size = (long)(J.Double(J.Get(j, "size")) ?? 0),
            Critical = J.Bool(J.Get(j, "critical")) ?? false,
        };
        // Notes that aren't strings are dropped, and a missing list leaves Notes empty.
        foreach (var note in J.Arr(J.Get(j, "notes")) ?? new List<object>())
            if (note is string s) release.Notes.Add(s);
        return release;
    }

    // what the channel says is out now, or null if it names no version
    public static AppRelease Latest()
    {
        var reply = SiteAccount.Call("GET", "api/app/latest?platform=windows");
        if (reply.Status != 200) throw new PetError(reply.Message("Couldn't check for updates"));
        // The stamp is written only after a 200 reply, so a failed check leaves Due true.
        Store.Write(DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture), "update_checked");
        return J.Str(reply.Body, "version") == null ? null : FromJson(reply.Body);
    }

    // the release on offer, if it's newer than this build
    public static AppRelease Check()
    {
        var latest = Latest();
        // An equal or older version gives null, which clears the stored flag.
        var release = latest != null && Compare(latest.Version, Current) > 0 ? latest : null;
        if (release != null) Store.Write(release.Version, "update_available");
        else Store.Clear("update_available");
        return release;
    }

    public static bool IsSkipped(AppRelease release)
    {
        // A critical release is never treated as skipped, and a skip only matches that exact
        // version string.
        return !release.Critical && Store.Read("update_skip") == release.Version;
    }

    public static void Skip(AppRelease release) { Store.Write(release.Version, "update_skip"); }

    // everything on the channel, newest first
    public static List<AppRelease> Changelog()
    {
        var reply = SiteAccount.Call("GET", "api/app/releases?platform=windows");
        if (reply.Status != 200) throw new PetError(reply.Message("Couldn't load what's new"));
        return (J.Arr(J.Get(reply.Body, "releases")) ?? new List<object>())
            .Select(o => FromJson(J.Obj(o)))
            .ToList();
    }

    // downloads the release and, when one is given, checks its SHA-256 matches before handing back where it saved
    public static string Download(AppRelease release, Action<long, long> progress)
    {
        if (string.IsNullOrEmpty(release.Url)) throw new PetError("the website gave no download for this version");
        var data = PetLibrary.Fetch(new Uri(SiteAccount.Site, release.Url), progress);
        if (!string.IsNullOrEmpty(release.Sha256))
        {
            using (var sha = SHA256.Create())
            {
                // The digest becomes lowercase hex without dashes so it can compare with the
                // lowercased expected hash.
                var got = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                if (got != release.Sha256.ToLowerInvariant())
                    throw new PetError("the download was damaged on the way — please try again");
            }
        }
        var folder = Path.Combine(Path.GetTempPath(), "DesktopPets-update");
        Directory.CreateDirectory(folder);
        // Downloading the same version again overwrites the earlier file.
        var path = Path.Combine(folder, "Desktop Pets Setup " + release.Version + ".exe");
        File.WriteAllBytes(path, data);
        return path;
    }
}
