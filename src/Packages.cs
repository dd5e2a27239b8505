/*
 * Keeps a library of pet packages, which are zip archives holding a pet's files with pet.json at
 * the root or inside one wrapping folder. Read inspects an archive in place: PetEntries maps its
 * usable entries, and Read builds a PetPackage from package.json, pet.json and a preview,
 * recording any failure in Error instead of throwing. Create zips an installed pet folder, and Add
 * copies an outside package into the library. Enable unpacks a package into a staging folder,
 * checks it, writes a hidden .package marker and swaps it into the pet's folder; Marker, IsEnabled
 * and HasUpdate read that marker back. SHA-1 hashes are cached per path in one dictionary shared
 * under a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class Packages
{
    public const string Extension = ".petpkg";
    public static readonly string Dir = Path.Combine(Store.PetDir, "packages");
    /// <summary>
    /// Keys compare without regard to case; each value holds the size-and-time stamp at index 0 and
    /// the hash at index 1.
    /// </summary>
    private static readonly Dictionary<string, string[]> shaCache = // path -> [size|mtime, sha-1]
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

    // ── Checksum ─────────────────────────────────────────────────
    public static string Sha(byte[] bytes)
    {
        // Gives 40 lowercase hex digits with the dashes of BitConverter removed.
        using (SHA1 sha = SHA1.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    // The hash is remembered against the file's size and modification time,
    // so the file is read again only when it changes.
    public static string Sha(string file)
    {
        var fileInfo = new FileInfo(file);
        // A 1024-byte file gives a stamp of "1024|" followed by the write time in ticks, so any
        // change of length or write time misses the cache.
        string stamp = fileInfo.Length + "|" + fileInfo.LastWriteTimeUtc.Ticks;
        lock (shaCache)
        {
            string[] cached;
            // The lock covers only the lookup and the store, so the file is hashed outside it and
            // two callers may hash the same file at once; the later store simply replaces the
            // earlier one.
            if (shaCache.TryGetValue(file, out cached) && cached[0] == stamp) return cached[1];
        }
        string sha;
        using (SHA1 sha1 = SHA1.Create())
        using (FileStream stream = File.OpenRead(file))
            sha = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        lock (shaCache) shaCache[file] = new[] { stamp, sha };
        return sha;
    }

    // ── Listing a package without unpacking it ───────────────────
    private static string Name(ZipArchiveEntry e) { return e.FullName.Replace('\\', '/'); }

    private static byte[] ReadEntry(ZipArchiveEntry e)
    {
        using (Stream s = e.Open()) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    // Where the pet's files start inside the archive: either at the root, or
    // inside a single folder the packager wrapped them in. Everything else in
    // the archive is ignored.
    private static Dictionary<string, ZipArchiveEntry> PetEntries(ZipArchive zip)
    {
        List<ZipArchiveEntry> files = new List<ZipArchiveEntry>();
        foreach (ZipArchiveEntry e in zip.Entries)
        {
            string n = Name(e);
            // Drops folder entries, rooted paths and anything with a drive-style colon.
            if (n.Length == 0 || n.EndsWith("/") || n.StartsWith("/") || n.Contains(":")) continue;
            string[] parts = n.Split('/');
            // Skips the resource-fork folder that macOS archivers add.
            if (parts[0] == "__MACOSX") continue;
            // Any empty, parent ("..") or dot-leading segment drops the entry, so "a//b", "../x"
            // and "a/.DS_Store" are all ignored, and so is a hidden ".package" marker inside an
            // archive.
            if (parts.Any(delegate(string p) { return p.Length == 0 || p == ".." || p.StartsWith("."); })) continue;
            files.Add(e);
        }
        string prefix;
        // This test is case-sensitive, although the returned map is not.
        if (files.Any(delegate(ZipArchiveEntry e) { return Name(e) == "pet.json"; })) prefix = "";
        else
        {
            List<string> roots = files.Select(delegate(ZipArchiveEntry e) { return Name(e).Split('/')[0]; }).Distinct().ToList();
            // With "mypet/pet.json" and "mypet/sheet.png" the only root is "mypet" and the prefix
            // becomes "mypet/"; one more file at the top level makes two roots and the archive is
            // rejected.
            if (roots.Count == 1 && files.Any(delegate(ZipArchiveEntry e) { return Name(e) == roots[0] + "/pet.json"; }))
                prefix = roots[0] + "/";
            else throw new PetError("not a pet package (no pet.json inside)");
        }

        // If two entries differ only in case, the later one replaces the earlier.
        Dictionary<string, ZipArchiveEntry> map = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (ZipArchiveEntry e in files)
        {
            string n = Name(e);
            if (!n.StartsWith(prefix)) continue;
            // Keys are relative to the pet's root, so "mypet/sheet.png" is stored as "sheet.png".
            map[n.Substring(prefix.Length)] = e;
        }
        return map;
    }

    public static PetPackage Read(string file)
    {
        PetPackage p = new PetPackage { FilePath = file };
        // The slug of the file name stands in for the id when package.json gives none, and also
        // after a failure.
        string fromName = Pets.Slug(Path.GetFileNameWithoutExtension(file));
        try
        {
            using (FileStream stream = File.OpenRead(file))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                Dictionary<string, ZipArchiveEntry> entries = PetEntries(zip);

                // PetEntries has already thrown unless a pet.json is present under the prefix, so
                // this lookup finds it.
                Dictionary<string, object> m = Json.Parse(Encoding.UTF8.GetString(ReadEntry(entries["pet.json"]))) as Dictionary<string, object>;
                if (m == null) throw new PetError("pet.json is not a JSON object");

                // Stays null when there is no package.json or when it does not parse to an object.
                Dictionary<string, object> meta = null;
                ZipArchiveEntry mentry;
                if (entries.TryGetValue("package.json", out mentry))
                    meta = Json.Parse(Encoding.UTF8.GetString(ReadEntry(mentry))) as Dictionary<string, object>;

                p.Id = Pets.Slug(J.Str(meta, "id") ?? fromName);
                // package.json's name comes first, then pet.json's name, then its displayName, and
                // last the id.
                p.Name = J.Str(meta, "name") ?? J.Str(m, "name") ?? J.Str(m, "displayName") ?? p.Id;
                p.Version = J.Str(meta, "version") ?? "1.0";
                p.Author = J.Str(meta, "author");
                p.Description = J.Str(meta, "description");

                ZipArchiveEntry pe;
                // A stored preview.png is used as it is; otherwise one is rendered from the sheet,
                // and if rendering throws, PreviewPng stays null without failing the read.
                if (entries.TryGetValue("preview.png", out pe)) p.PreviewPng = ReadEntry(pe);
                else
                {
                    try
                    {
                        p.PreviewPng = RenderPreview(m, delegate(string name)
                        {
                            ZipArchiveEntry e;
                            return entries.TryGetValue(name, out e) ? ReadEntry(e) : null;
                        });
                    }
                    catch { }
                }
            }
            // Hashed only after everything parsed, so a broken package keeps a null Sha and
            // HasUpdate is false for it.
            p.Sha = Sha(file);
        }
        catch (Exception ex)
        {
            // Opening something that is not a zip is reported in its own wording; any other
            // failure keeps its message.
            p.Error = (ex is InvalidDataException) ? "not a pet package (the file is not a zip archive)" : ex.Message;
            // Whatever Id and Name were set before the failure are kept; only the missing ones get
            // the fallbacks.
            p.Id = p.Id ?? fromName;
            p.Name = p.Name ?? Path.GetFileNameWithoutExtension(file);
        }
        return p;
    }

    public static List<PetPackage> List()
    {
        // A library folder that does not exist yet is reported as empty.
        if (!Directory.Exists(Dir)) return new List<PetPackage>();
        // If two files claim the same id (say a copy left over from an older
        // build), the one named after its id is the package, else the newest.
        return Directory.GetFiles(Dir, "*" + Extension)
            .Where(delegate(string f) { return f.EndsWith(Extension, StringComparison.OrdinalIgnoreCase); })
            .Select(Read)
            .GroupBy(delegate(PetPackage p) { return p.Id; })
            .Select(delegate(IGrouping<string, PetPackage> g)
            {
                // In a descending sort true comes first, so "cat.petpkg" beats "cat-old.petpkg"
                // when both read as id "cat"; a tie is settled by the later write time. The loser
                // never appears in the list.
                return g.OrderByDescending(delegate(PetPackage p) { return Path.GetFileNameWithoutExtension(p.FilePath) == p.Id; })
                        .ThenByDescending(delegate(PetPackage p) { return File.GetLastWriteTimeUtc(p.FilePath); })
                        .First();
            })
            .OrderBy(delegate(PetPackage p) { return p.Name; }, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ── Previews ─────────────────────────────────────────────────
    // The first frame of the idle animation (or else of the first animation
    // by name), cropped out of the sheet.
    public static byte[] RenderPreview(Dictionary<string, object> manifest, Func<string, byte[]> readFile)
    {
        var anims = J.Obj(J.Get(manifest, "animations")) ?? new Dictionary<string, object>();
        // When there is no "idle" animation, the name that sorts first by ordinal order is used,
        // and null when there are no animations at all.
        string key = anims.ContainsKey("idle") ? "idle" :
            anims.Keys.OrderBy(delegate(string k) { return k; }, StringComparer.Ordinal).FirstOrDefault();
        var anim = key == null ? null : J.Obj(anims[key]);
        if (anim == null) return null;

        // The animation's own cell wins over the manifest's, and 192 by 208 is used when neither
        // gives one.
        SizeD cell = J.Size(J.Get(anim, "cell")) ?? J.Size(J.Get(manifest, "cell")) ?? new SizeD(192, 208);
        string sheetName = J.Str(anim, "sheet") ?? J.Str(manifest, "sheet") ?? "spritesheet.png";
        int row = J.Int(J.Get(anim, "row")) ?? 0;
        int col = 0;
        List<object> frames = J.Arr(J.Get(anim, "frames"));
        // The column is the first listed frame, or 0 when there are no frames.
        if (frames != null && frames.Count > 0) col = J.Int(frames[0]) ?? 0;

        byte[] raw = readFile(sheetName);
        if (raw == null) return null;
        RawImage sheet = RawImage.FromBytes(raw);
        if (sheet == null) return null;
        // With a 192x208 cell, row 2 and frame 3, the crop starts at x 576, y 416 and is 192 by
        // 208.
        var crop = new Rectangle(col * (int)cell.W, row * (int)cell.H, (int)cell.W, (int)cell.H);
        // A cell that runs past the sheet's right or bottom edge gives no preview rather than a
        // partial one.
        if (crop.Right > sheet.Width || crop.Bottom > sheet.Height) return null;
        using (Bitmap img = sheet.Crop(crop))
        using (MemoryStream png = new MemoryStream())
        { img.Save(png, ImageFormat.Png); return png.ToArray(); }
    }

    // The same thumbnail, for a pet still in its folder.
    public static byte[] PreviewOfFolder(string dir)
    {
        try
        {
            // Any failure, such as an unreadable manifest or sheet, just means no preview.
            Dictionary<string, object> m = PetPack.ReadManifest(dir);
            return RenderPreview(m, delegate(string name)
            {
                string f = Path.Combine(dir, name);
                return File.Exists(f) ? File.ReadAllBytes(f) : null;
            });
        }
        catch { return null; }
    }

    // ── Making one ───────────────────────────────────────────────
    private static void AddBytes(ZipArchive zip, string name, byte[] bytes)
    {
        ZipArchiveEntry e = zip.CreateEntry(name, CompressionLevel.Optimal);
        using (Stream s = e.Open()) s.Write(bytes, 0, bytes.Length);
    }

    // Pack an installed pet into a .petpkg.
    public static string Create(string petDir, string outFile, string id, string version, string author, string description)
    {
        // Reading the manifest and building the PetPack can throw, and nothing here catches it;
        // the pack supplies the display name and the neutral frame used as the icon.
        PetPack pack = new PetPack(petDir, id, PetPack.ReadManifest(petDir));
        byte[] icon = null;
        if (pack.NeutralFrame != null)
            using (MemoryStream png = new MemoryStream())
            { pack.NeutralFrame.Image.Save(png, ImageFormat.Png); icon = png.ToArray(); }

        // "created" is the local date when the package is made.
        var meta = new Dictionary<string, object>
        {
            { "format", "desktop-pet-package" }, { "formatVersion", 1.0 },
            { "id", id }, { "name", pack.Name },
            { "version", string.IsNullOrEmpty(version) ? "1.0" : version },
            { "created", DateTime.Now.ToString("yyyy-MM-dd") }
        };
        if (!string.IsNullOrEmpty(author)) meta["author"] = author;
        if (!string.IsNullOrEmpty(description)) meta["description"] = description;

        string outPath = Path.GetFullPath(outFile);
        Directory.CreateDirectory(Path.GetDirectoryName(outPath));
        // The archive is built under a ".tmp" name and moved into place only after it is complete
        // and closed.
        string tmp = outPath + ".tmp";
        using (FileStream stream = new FileStream(tmp, FileMode.Create))
        using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            // package.json and preview.png are written fresh below.
            foreach (string rel in Library.PetFiles(petDir))
            {
                if (rel == "package.json" || rel == "preview.png") continue;
                string full = Path.Combine(petDir, rel);
                // PNG and WebP data is already compressed, so those files are stored as they are.
                bool picture = rel.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || rel.EndsWith(".webp", StringComparison.OrdinalIgnoreCase);
                ZipArchiveEntry e = zip.CreateEntry(rel, picture ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                // Keeps each file's modification time inside the archive.
                e.LastWriteTime = File.GetLastWriteTime(full);
                using (Stream es = e.Open()) using (FileStream fs = File.OpenRead(full)) fs.CopyTo(es);
            }
            AddBytes(zip, "package.json", Encoding.UTF8.GetBytes(Json.Write(meta)));
            if (icon != null) AddBytes(zip, "preview.png", icon);
        }
        // The old file is deleted first because File.Move does not overwrite an existing target.
        if (File.Exists(outPath)) File.Delete(outPath);
        File.Move(tmp, outPath);
        return outPath;
    }

    public static PetPackage CreateFromInstalled(string id, string version, string author, string description)
    {
        // The output goes to the library named by id, which is the name List prefers among
        // duplicates.
        string file = Create(PetPack.DirectoryFor(id), Path.Combine(Dir, id + Extension), id, version, author, description);
        PetPackage p = Read(file);
        // The marker ties the installed pet to this package, with an equal sha, so IsEnabled holds
        // and HasUpdate is false straight away.
        if (p.Error == null) WriteMarker(PetPack.DirectoryFor(id), p);
        return p;
    }

    public static PetPackage Add(string file)
    {
        // A bad file is rejected before anything is copied, and the error names the file.
        PetPackage p = Read(file);
        if (p.Error != null) throw new PetError(Path.GetFileName(file) + ": " + p.Error);
        Directory.CreateDirectory(Dir);
        // The copy is named after the package id, overwriting any earlier package of that id, and
        // the copy is skipped when the file already is that path.
        string dest = Path.Combine(Dir, p.Id + Extension);
        if (!string.Equals(Path.GetFullPath(dest), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
            File.Copy(file, dest, true);
        // Read again so that FilePath and Sha describe the library copy.
        return Read(dest);
    }

    // ── Installed-from-package state ─────────────────────────────
    // A marker written into the pet's folder when it is installed from a
    // package, so an installed pet can be matched with the package it came from.
    public static PackageMarker Marker(string id)
    {
        try
        {
            // If the marker is missing, unreadable or not an object, null comes back and the pet
            // counts as not installed from a package.
            var d = Json.Parse(File.ReadAllText(Path.Combine(PetPack.DirectoryFor(id), ".package"))) as Dictionary<string, object>;
            if (d == null) return null;
            return new PackageMarker { Id = J.Str(d, "id") ?? id, FileName = J.Str(d, "file"), Sha = J.Str(d, "sha"), Version = J.Str(d, "version") };
        }
        catch { return null; }
    }
    private static void WriteMarker(string petDir, PetPackage p)
    {
        var d = new Dictionary<string, object> { { "id", p.Id }, { "file", Path.GetFileName(p.FilePath) }, { "sha", p.Sha }, { "version", p.Version } };
        Library.WriteHidden(Path.Combine(petDir, ".package"), Json.Write(d));
    }
    /// <summary>
    /// Needs both the marker and the pet's pet.json.
    /// </summary>
    public static bool IsEnabled(PetPackage p) { return Marker(p.Id) != null && File.Exists(Path.Combine(PetPack.DirectoryFor(p.Id), "pet.json")); }
    /// <summary>
    /// For example, a marker holding the sha of an older build, checked against the current
    /// package's different sha, reports an update.
    /// </summary>
    public static bool HasUpdate(PetPackage p) { PackageMarker m = Marker(p.Id); return m != null && p.Sha != null && m.Sha != p.Sha; }

    private static void TryDelete(string dir)
    {
        // Errors are swallowed, so an undeletable folder can remain under its renamed name.
        try { Directory.Delete(dir, true); } catch { }
    }

    // Move the folder aside first, so it leaves the pets folder at once even
    // if deleting its files fails.
    private static void RemoveFolder(string dir)
    {
        if (!Directory.Exists(dir)) return;
        // The new name is in the same parent folder, so the move is a rename on the same volume.
        string graveyard = Path.Combine(Path.GetDirectoryName(dir), ".removing-" + Guid.NewGuid().ToString("N"));
        Directory.Move(dir, graveyard);
        TryDelete(graveyard);
    }

    public static string Enable(PetPackage p, bool replaceOwn, bool tellPet = true)
    {
        if (p.Error != null) throw new PetError(p.Name + ": " + p.Error);
        string dest = PetPack.DirectoryFor(p.Id);
        // A pet folder with pet.json but no marker is a pet that did not come from a package, and
        // it is replaced only when replaceOwn is set.
        if (File.Exists(Path.Combine(dest, "pet.json")) && Marker(p.Id) == null && !replaceOwn)
            throw new PackageConflict(p.Id);

        Directory.CreateDirectory(Store.PetsDir);
        // Staging sits inside the pets folder so the final Directory.Move stays on one volume.
        string staging = Path.Combine(Store.PetsDir, ".installing-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(staging);
            using (FileStream stream = File.OpenRead(p.FilePath))
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (KeyValuePair<string, ZipArchiveEntry> f in PetEntries(zip))
                {
                    // These two files describe the package, not the pet, so they are not unpacked.
                    if (f.Key.Equals("package.json", StringComparison.OrdinalIgnoreCase) || f.Key.Equals("preview.png", StringComparison.OrdinalIgnoreCase)) continue;
                    // Nothing that would climb out of the staging folder.
                    string full = Path.GetFullPath(Path.Combine(staging, f.Key));
                    // The separator is appended so that a sibling such as ".installing-abcX"
                    // cannot pass as being inside the staging folder.
                    if (!full.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    using (Stream src = f.Value.Open())
                    using (FileStream dst = File.Create(full)) src.CopyTo(dst);
                }
            }

            // Check it the same way an opened pet is checked, before it is
            // allowed to become live.
            PetPack check = new PetPack(staging, p.Id, PetPack.ReadManifest(staging));
            // A failure here or earlier throws before the old folder is touched, and the finally
            // block removes the staging folder.
            if (check.Animations.Count == 0) throw new PetError(p.Name + " has no animations");

            // The marker is written into staging so it arrives together with the new files.
            WriteMarker(staging, p);
            // Take the old version (if there was one) out of the way first,
            // then move the new one into its place.
            RemoveFolder(dest);
            Directory.Move(staging, dest);
        }
        finally
        {
            // After a successful move the staging folder no longer exists, so this only cleans up
            // after a failure.
            if (Directory.Exists(staging)) TryDelete(staging);
        }
        // A fresh install of a package becomes the active pet when there is
        // nothing else to fall back on.
        string active = Store.Read("active");
        // Becomes active only when no active pet is stored or the stored one is no longer
        // installed.
        if (active == null || !Pets.InstalledIDs().Contains(active)) Store.Write(p.Id, "active");
        // Passing false leaves the reload notice to the caller.
        if (tellPet) Pets.Notify("reload");
        return p.Id;
    }

    public static void Disable(string id)
    {
        // Only pets carrying a package marker can be disabled here; RemovePet itself does no such
        // check.
        if (Marker(id) == null) throw new PetError("'" + id + "' was not installed from a package");
        RemovePet(id);
    }

    public static void RemovePet(string id)
    {
        RemoveFolder(PetPack.DirectoryFor(id));
        // Clears the active setting if it named the removed pet.
        if (Store.Read("active") == id) Store.Clear("active");
        Pets.Notify("reload");
    }

    public static PetPackage Find(string idOrFile)
    {
        // An existing file path takes precedence over an id, and that file need not be in the
        // library.
        if (File.Exists(idOrFile)) return Read(Path.GetFullPath(idOrFile));
        // List has already removed duplicate ids, so a shadowed duplicate cannot be found by its
        // file name, only by its path.
        PetPackage p = List().FirstOrDefault(delegate(PetPackage x) { return x.Id == idOrFile || Path.GetFileNameWithoutExtension(x.FilePath) == idOrFile; });
        if (p == null) throw new PetError("no package '" + idOrFile + "' in " + Dir);
        return p;
    }
}

/// <summary>
/// Plain fields for one listed pet, with Category starting empty and Official starting true.
/// </summary>
internal sealed class LibraryPet
{
    public string Id;
    public string Name;
    public string Version;
    public string Author;
    public string Description;
    public string Category = "";
    public bool Official = true;
    public string Sha1;
    public long Size;
    public Uri Package;
    public Uri PackageFile;
    public Uri Preview;
}
