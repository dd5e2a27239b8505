using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// The shared pets library: a folder (normally "pets_library" at the root of the pets
/// repository) of pets that is kept in sync both ways with the installed pets. It talks to
/// the repository only through the local checkout, so there is no sign-in or network code
/// in it.
///
/// A library pet can be stored either as a pet folder (with its stamp written into the
/// installed copy) or as a bare .png/.webp sheet at the top level.
/// </summary>
internal static class Library
{
    /// The repository root, as far as the pet tools are concerned.
    public static string RepoDir()
    {
        // A saved path that no longer exists is ignored and the search falls through.
        string saved = Store.Read("repo");
        if (saved != null && Directory.Exists(saved))
            return saved;
        // Looks in the working folder and its parent only, remembering the first that holds
        // "pets_library".
        foreach (string c in new[] { Environment.CurrentDirectory, Path.GetDirectoryName(Environment.CurrentDirectory) })
        {
            if (c != null && Directory.Exists(Path.Combine(c, "pets_library")))
            {
                Store.Write(c, "repo");
                return c;
            }
        }
        return null;
    }

    /// The folder of shared pets, made if it is missing. An older clone that keeps its pet
    /// folders in "pets" is used as is, so nothing that already works changes.
    public static string LibraryDir()
    {
        string repo = RepoDir();
        if (repo == null) return null;
        string dir = Path.Combine(repo, "pets_library");
        if (Directory.Exists(dir))
            return dir;
        string pets = Path.Combine(repo, "pets");
        // "pets" counts only if at least one subfolder holds a pet.json; otherwise a new
        // "pets_library" is made.
        if (Directory.Exists(pets) && Directory.GetDirectories(pets).Any(d => File.Exists(Path.Combine(d, "pet.json"))))
            return pets;
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// Everything that makes a pet directory a pet, one relative path per file, leaving out
    /// hidden names, in ordinal order.
    public static IEnumerable<string> PetFiles(string dir)
    {
        // Hidden files and anything under a hidden folder are left out, so the ".shared-stamp"
        // file never changes a folder's stamp or gets copied.
        return (
            from f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            where !Path.GetFileName(f).StartsWith(".")
            let rel = f.Substring(dir.Length).TrimStart('\\', '/').Replace('\\', '/')
            where !rel.Split('/').Any(part => part.StartsWith("."))
            select rel).OrderBy(rel => rel, StringComparer.Ordinal);
    }

    /// A short fingerprint of a file or of the files in a pet folder.
    public static string Stamp(string path)
    {
        using (SHA1 sha = SHA1.Create())
        {
            StringBuilder text = new StringBuilder();
            if (Directory.Exists(path))
            {
                // The ordinal order and forward slashes make the same files give the same stamp on
                // any machine.
                foreach (string rel in PetFiles(path))
                {
                    byte[] hash = sha.ComputeHash(File.ReadAllBytes(Path.Combine(path, rel)));
                    text.Append(BitConverter.ToString(hash).Replace("-", "")).Append("  ").Append(rel).Append('\n');
                }
            }
            else
            {
                text.Append(BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))));
            }
            // The first 16 hex characters of a SHA-1 over the per-file lines, e.g.
            // "3f9a0c1b22d47e85".
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "").ToLowerInvariant().Substring(0, 16);
        }
    }

    /// Copies every pet file that is new, or different by date, between two folders.
    public static void CopyNewer(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string rel in PetFiles(from))
        {
            string source = Path.Combine(from, rel);
            string destination = Path.Combine(to, rel);
            // Only strictly newer sources overwrite; the copy takes the source's time so the next
            // sync sees the two as equal.
            if (!File.Exists(destination) || File.GetLastWriteTimeUtc(destination) < File.GetLastWriteTimeUtc(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(source, destination, true);
                File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
            }
        }
    }

    // The stamp a pet folder was synchronized to, stored hidden beside it so it never shows
    // up as a pet file.
    private static string ReadStamp(string petDir)
    {
        // A missing or unreadable stamp reads as "", which callers take as not from the library.
        try { return File.ReadAllText(Path.Combine(petDir, ".shared-stamp")).Trim(); }
        catch { return ""; }
    }

    public static void WriteStamp(string petDir, string stamp)
    {
        WriteHidden(Path.Combine(petDir, ".shared-stamp"), stamp + "\n");
    }

    /// Writes a small file in place and marks it hidden.
    public static void WriteHidden(string path, string text)
    {
        byte[] bytes = new UTF8Encoding(false).GetBytes(text);
        // OpenOrCreate with SetLength(0) rewrites in place, since creating over an existing hidden
        // file can fail on Windows.
        using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
        {
            stream.SetLength(0);
            stream.Write(bytes, 0, bytes.Length);
        }
        // Failing to set the hidden flag is ignored; the content is already written.
        try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); }
        catch { }
    }

    private static string TitleCase(string name)
    {
        string[] words = name.Replace('_', ' ').Replace('-', ' ').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Turns "space_cat-2" into "Space Cat 2"; only first letters change.
        return string.Join(" ", words.Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
    }

    /// Two-way sync. Exits false if the repository has no library. Announces what it did
    /// when it made a change; asks the running companion to reload if it added or changed
    /// a pet.
    public static bool Sync(bool quiet)
    {
        Action<string> say = line => { if (!quiet) Console.WriteLine(line); };
        string library = LibraryDir();
        if (library == null)
        {
            say("Pet library not found. Run from the pets folder, or put its path in " + Path.Combine(Store.PetDir, "repo"));
            return false;
        }
        Directory.CreateDirectory(Store.PetsDir);
        bool added = false;
        var sheets = new HashSet<string>();

        // Library to local. A plain png or webp in the library is a pet that was shared as
        // a sheet; it is imported under its file name whenever it has changed.
        foreach (string item in Directory.GetFileSystemEntries(library).OrderBy(e => e, StringComparer.Ordinal))
        {
            string id, sheetName = null;
            bool isDir = Directory.Exists(item);
            if (isDir && File.Exists(Path.Combine(item, "pet.json")))
                id = Path.GetFileName(item);
            else if (!isDir && (item.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || item.EndsWith(".webp", StringComparison.OrdinalIgnoreCase)))
            {
                sheetName = Path.GetFileNameWithoutExtension(item);
                // Sheets are installed under the slug of their file name, so two sheets with the
                // same slug land in one pet.
                id = Pets.Slug(sheetName);
                sheets.Add(id);
            }
            else
                continue;
            string localDir = Path.Combine(Store.PetsDir, id);
            string localStamp = ReadStamp(localDir);
            string remoteStamp;
            // An entry that cannot be read is skipped for this run.
            try { remoteStamp = Stamp(item); } catch { continue; }
            // A local pet with no stamp was made locally and is never overwritten by a library pet
            // of the same id.
            if (File.Exists(Path.Combine(localDir, "pet.json")) && localStamp.Length == 0)
            {
                say(string.Format("  Skipped '{0}': you already have a pet with that name that is not from the library.", id));
                continue;
            }
            if (isDir)
            {
                // The stamp is written only after the copy succeeds, so a failed copy is retried
                // next time.
                try { CopyNewer(item, localDir); WriteStamp(localDir, remoteStamp); }
                catch (Exception ex) { say(string.Format("  Could not install '{0}' from the library: {1}", id, ex.Message)); continue; }
                // Unchanged stamps copy silently and do not trigger a reload.
                if (localStamp.Length == 0)
                {
                    say("  Added pet from library: " + id);
                    added = true;
                }
                else if (localStamp != remoteStamp)
                {
                    say("  Updated pet from library: " + id);
                    added = true;
                }
            }
            else if (!Directory.Exists(localDir) || localStamp != remoteStamp)
            {
                try
                {
                    // The last argument asks to replace the existing pet only when it came from
                    // the library before.
                    Tools.ImportPetSheet(item, TitleCase(sheetName), id, null, localStamp.Length > 0);
                    WriteStamp(localDir, remoteStamp);
                    say("  Imported sheet from library: " + id);
                    added = true;
                }
                catch (Exception ex) { say(string.Format("  Could not import sheet '{0}' from the library: {1}", id, ex.Message)); }
            }
        }

        // Local to library: newer files of installed pets go back to the library; a pet shared
        // as a sheet stays a sheet there.
        foreach (string id in Pets.InstalledIDs().Where(i => !sheets.Contains(i)))
        {
            string dir = PetPack.DirectoryFor(id);
            string target = Path.Combine(library, id);
            // A pet is shared if it is not in the library yet, or if it came from the
            // library.
            if (!Directory.Exists(target) || File.Exists(Path.Combine(dir, ".shared-stamp")))
            {
                // The stamp is taken from the library copy after the push, so the next pull sees
                // no change.
                try { CopyNewer(dir, target); WriteStamp(dir, Stamp(target)); }
                catch (Exception ex) { say(string.Format("  Could not save '{0}' to the library: {1}", id, ex.Message)); }
            }
        }

        // Only pulls trigger a reload; pushes change nothing the companion shows.
        if (added) Pets.Notify("reload");
        // This counts every top-level entry, including any non-pet files.
        say(string.Format("✓ Pets library synchronized ({0} pets in library).", Directory.GetFileSystemEntries(library).Length));
        return true;
    }

    /// Runs Sync quietly on a background thread, so the caller does not wait.
    public static void SyncInBackground()
    {
        // A background thread does not keep the process alive; a sync cut short by exit is redone
        // next time.
        new Thread(delegate ()
        {
            try { Sync(true); }
            catch (Exception ex) { Log.Write("Library sync failed: " + ex.Message); }
        }) { IsBackground = true }.Start();
    }
}
