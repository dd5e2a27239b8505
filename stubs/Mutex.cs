#if !WINDOWS
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// A stand-in for System.Threading.Mutex on Linux, where Mono's named mutexes stay inside one
/// process. A named mutex exists while some live process has it open (a file "name.pid" per
/// process) and is owned by whoever holds "name.lock", which names the owner's pid; a lock whose
/// owner is gone is taken over, as Windows hands on an abandoned mutex.
/// </summary>
internal sealed class Mutex : IDisposable
{
    // One folder per user and home, as Local\ is one logon session's: a pet of another HOME
    // (another data folder) is not this session's.
    static readonly string Folder = Path.Combine(Path.GetTempPath(), "DesktopPets-mutex-" + Environment.UserName
        + (Environment.GetEnvironmentVariable("HOME") ?? "").Replace(Path.DirectorySeparatorChar, '_'));
    static readonly int Pid = Process.GetCurrentProcess().Id;
    // This process's open Mutex objects per name.
    static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

    static bool unused;

    readonly string key, opened, lockFile;
    int owned;
    bool disposed;

    public Mutex(bool initiallyOwned, string name) : this(initiallyOwned, name, out unused) { }

    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        Directory.CreateDirectory(Folder);
        key = name.Replace('\\', '_').Replace('/', '_');
        lockFile = Path.Combine(Folder, key + ".lock");
        opened = Path.Combine(Folder, key + "." + Pid);
        createdNew = !Exists(key);
        lock (Counts)
        {
            int count;
            Counts.TryGetValue(key, out count);
            Counts[key] = count + 1;
        }
        File.AppendAllText(opened, "");
        // Only the creator gets initial ownership; losing a race to another creator makes this one
        // an opener.
        if (initiallyOwned && createdNew && !WaitOne(0)) createdNew = false;
    }

    public static bool TryOpenExisting(string name, out Mutex result)
    {
        result = Exists(name.Replace('\\', '_').Replace('/', '_')) ? new Mutex(false, name) : null;
        return result != null;
    }

    public bool WaitOne(int millisecondsTimeout)
    {
        if (owned > 0) { owned++; return true; }
        var until = DateTime.UtcNow.AddMilliseconds(millisecondsTimeout < 0 ? int.MaxValue : millisecondsTimeout);
        while (true)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                using (var f = new FileStream(lockFile, FileMode.CreateNew, FileAccess.Write))
                {
                    var text = Encoding.ASCII.GetBytes(Pid.ToString());
                    f.Write(text, 0, text.Length);
                }
                owned = 1;
                return true;
            }
            catch (IOException)
            {
                // A lock whose holder has died (or whose pid cannot be read after a second) is stale.
                int holder;
                bool named = int.TryParse(ReadOrEmpty(lockFile), out holder);
                if (named ? !Alive(holder) : Age(lockFile) > 1) { try { File.Delete(lockFile); } catch (IOException) { } continue; }
            }
            if (DateTime.UtcNow >= until) return false;
            Thread.Sleep(50);
        }
    }

    public bool WaitOne(TimeSpan timeout) { return WaitOne((int)Math.Min(int.MaxValue, timeout.TotalMilliseconds)); }

    public void ReleaseMutex()
    {
        if (owned == 0) throw new ApplicationException("Object synchronization method was called from an unsynchronized block of code.");
        if (--owned == 0) File.Delete(lockFile);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (owned > 0) { owned = 0; File.Delete(lockFile); }
        // The name stays open while another Mutex of this process has it.
        lock (Counts)
        {
            if (--Counts[key] > 0) return;
            Counts.Remove(key);
        }
        File.Delete(opened);
    }

    // Whether a live process has the name open.
    static bool Exists(string key)
    {
        if (!Directory.Exists(Folder)) return false;
        foreach (var file in Directory.GetFiles(Folder, key + ".*"))
        {
            int pid;
            if (Path.GetFileNameWithoutExtension(file) != key || !int.TryParse(Path.GetExtension(file).TrimStart('.'), out pid)) continue;
            if (Alive(pid)) return true;
            try { File.Delete(file); } catch (IOException) { }
        }
        return false;
    }

    // A running process, not a zombie.
    static bool Alive(int pid)
    {
        try { string stat = File.ReadAllText("/proc/" + pid + "/stat"); return stat[stat.LastIndexOf(')') + 2] != 'Z'; }
        catch (IOException) { return false; }
    }

    static string ReadOrEmpty(string path) { try { return File.ReadAllText(path).Trim(); } catch (IOException) { return ""; } }

    static double Age(string path) { try { return (DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalSeconds; } catch (IOException) { return 0; } }
}
#endif
