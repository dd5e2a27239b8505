using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// The per-user data folder and its settings: one small UTF-8 text file per setting, named after
/// it. Three processes read and write these, so every write goes through a temp file and a
/// replace, and a briefly locked file is tried again.
/// </summary>
internal static class Store {
    public static readonly string PetDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "wp_pet");
    /// <summary>Installed pets, one folder per id.</summary>
    public static readonly string PetsDir = Path.Combine(PetDir, "pets");
    /// <summary>Requests for the running pet, one line each. The pet watches for this name.</summary>
    public static readonly string RequestFile = Path.Combine(PetDir, "request");

    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>The trimmed value of a setting, or null when it is not set (or cannot be read).</summary>
    public static string Read(string name) {
        string path = Path.Combine(PetDir, name);
        string text = null;
        try {
            if (!File.Exists(path)) return null;
            Retry(() => {
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(s, Encoding.UTF8, true)) text = r.ReadToEnd();
            });
        } catch { return null; }
        return text.Trim();
    }

    /// <summary>Stores a setting: value first, then name. A null value clears it.</summary>
    public static void Write(string value, string name) {
        if (value == null) { Clear(name); return; }
        Directory.CreateDirectory(PetDir);
        WriteAtomically(Path.Combine(PetDir, name), value);
    }

    public static void Clear(string name) {
        string path = Path.Combine(PetDir, name);
        Retry(() => { if (File.Exists(path)) File.Delete(path); });
    }

    /// <summary>Writes a whole file (a full path) as UTF-8 without BOM: a temp file in the same
    /// folder, then a replace, so readers never see half a file.</summary>
    public static void WriteAtomically(string path, string text) {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, text, Utf8);
        try {
            Retry(() => {
                if (File.Exists(path)) File.Replace(temp, path, null, true);
                else File.Move(temp, path);
            });
        } finally {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>Runs a file operation, trying again for about a second while another process
    /// holds the file.</summary>
    static void Retry(Action action) {
        for (int attempt = 0; ; attempt++) {
            try { action(); return; }
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException)
                                      && !(e is FileNotFoundException) && !(e is DirectoryNotFoundException)
                                      && attempt < 20) {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>Expands a leading ~ and %VAR%, and turns both slashes into this system's
    /// separator.</summary>
    public static string ExpandPath(string raw) {
        if (string.IsNullOrEmpty(raw)) return raw;
        string path = raw;
        if (path == "~" || path.StartsWith("~/") || path.StartsWith("~\\"))
            path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path.Substring(1);
        path = Environment.ExpandEnvironmentVariables(path);
        return path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
    }

    /// <summary>An absolute path for what the user typed; the input itself when it is no path.</summary>
    public static string FullPath(string path) {
        try { return Path.GetFullPath(ExpandPath(path)); }
        catch { return path; }
    }

    public static int? ParseInt(string s) {
        int n;
        return s != null && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : (int?)null;
    }

    /// <summary>A finite number written with a dot, the same in any locale.</summary>
    public static double? ParseDouble(string s) {
        double d;
        if (s == null || !double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return null;
        return double.IsNaN(d) || double.IsInfinity(d) ? (double?)null : d;
    }
}
