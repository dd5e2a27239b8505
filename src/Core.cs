using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// pet.log in the data folder, shared by every process of the program. Writing never throws,
/// and the file keeps only its newest half once it passes 1 MB.
/// </summary>
internal static class Log {
    const long MaxBytes = 1 << 20;
    static readonly object gate = new object();
    static readonly int pid = Process.GetCurrentProcess().Id;
    static bool debug;
    static double debugReadAt = double.NegativeInfinity;

    /// <summary>Extra logging, on while the "debug" setting is "1". Re-read every few seconds.</summary>
    public static bool Debug {
        get {
            double now = Clock.Now();
            if (now - debugReadAt > 5) { debug = Store.Read("debug") == "1"; debugReadAt = now; }
            return debug;
        }
    }

    public static void Write(string message) {
        try {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                          + " [" + pid + "] " + message + "\n";
            byte[] bytes = Encoding.UTF8.GetBytes(line);
            string path = Path.Combine(Store.PetDir, "pet.log");
            lock (gate) {
                Directory.CreateDirectory(Store.PetDir);
                for (int attempt = 0; ; attempt++) {
                    try { Append(path, bytes); return; }
                    catch (IOException) when (attempt < 5) { Thread.Sleep(20); }
                }
            }
        } catch { }
    }

    static void Append(string path, byte[] bytes) {
        using (var s = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete)) {
            if (s.Length > MaxBytes) {
                // Keep the newest half, from the start of a whole line.
                var tail = new byte[MaxBytes / 2];
                s.Position = s.Length - tail.Length;
                int got = 0, n;
                while (got < tail.Length && (n = s.Read(tail, got, tail.Length - got)) > 0) got += n;
                int from = Array.IndexOf(tail, (byte)'\n', 0, got) + 1;
                s.SetLength(0);
                s.Write(tail, from, got - from);
            }
            s.Seek(0, SeekOrigin.End);
            s.Write(bytes, 0, bytes.Length);
        }
    }
}

/// <summary>One shared random source, safe to use from any thread.</summary>
internal static class Rnd {
    static readonly Random random = new Random();

    /// <summary>A value in [0, 1).</summary>
    public static double Next() { lock (random) return random.NextDouble(); }

    /// <summary>Between lo and hi; lo may be the larger.</summary>
    public static double In(double lo, double hi) => lo + (hi - lo) * Next();

    public static bool Bool() => Next() < 0.5;

    public static T Pick<T>(IList<T> items) {
        int i;
        lock (random) i = random.Next(items.Count);
        return items[i];
    }
}

/// <summary>Monotonic seconds since the process started using it; never negative.</summary>
internal static class Clock {
    static readonly Stopwatch watch = Stopwatch.StartNew();
    public static double Now() => watch.Elapsed.TotalSeconds;
}

/// <summary>An error whose message is meant for the user as it stands.</summary>
internal class PetError : Exception {
    public PetError(string message) : base(message) { }
}

/// <summary>
/// Command-line arguments of the tools: "--name" is a flag when its name is listed, any other
/// "--name" takes the next argument (or "--name=value"), and everything else is positional.
/// </summary>
internal sealed class ToolArgs {
    public readonly List<string> Positional = new List<string>();
    public readonly HashSet<string> Flags = new HashSet<string>();
    readonly Dictionary<string, string> options = new Dictionary<string, string>();

    public ToolArgs(IEnumerable<string> args, IEnumerable<string> flagNames) {
        var flagSet = new HashSet<string>(flagNames);
        var list = new List<string>(args);
        for (int i = 0; i < list.Count; i++) {
            string a = list[i];
            if (!a.StartsWith("--") || a.Length == 2) { Positional.Add(a); continue; }
            string name = a.Substring(2);
            int eq = name.IndexOf('=');
            if (eq > 0) options[name.Substring(0, eq)] = name.Substring(eq + 1);
            else if (flagSet.Contains(name) || i + 1 >= list.Count) Flags.Add(name);
            else options[name] = list[++i];
        }
    }

    /// <summary>The value given with --name, or null.</summary>
    public string Option(string name) {
        string value;
        return options.TryGetValue(name, out value) ? value : null;
    }
}

internal static class Consts {
    /// <summary>The pet menu's sizes, as multiples of the default.</summary>
    public static readonly double[] SizeChoices = { 0.5, 0.8, 1, 1.2, 1.5, 2 };
}
