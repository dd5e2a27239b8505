using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

// Pure motion helpers, kept free of process/window side effects so they can
// be tested directly.
internal static class LookMath
{
    // Sprite index for a look direction, or null inside the deadzone.
    public static int? Direction(double dx, double dy, int count, double deadzone)
    {
        // A count of zero or less would divide by zero below. The deadzone test compares squared
        // lengths, so no square root is needed.
        if (count <= 0 || dx * dx + dy * dy <= deadzone * deadzone) return null;
        // Atan2 takes (dx, dy) rather than (dy, dx), so 0 degrees points along +y and angles grow
        // toward +x. Sprite 0 is therefore the +y direction.
        double degrees = Math.Atan2(dx, dy) * 180.0 / Math.PI;
        if (degrees < 0) degrees += 360.0;
        double step = 360.0 / count;
        // The half-step offset rounds to the nearest sector, and % count folds the top sector back
        // to 0. With count 8 (step 45), 350 degrees gives (350 + 22.5) / 45 = 8.3, then 8 % 8 = 0.
        return (int)((degrees + step / 2.0) / step) % count;
    }

    // One sprite frame closer to target along the shortest way around.
    public static int StepAround(int current, int target, int count)
    {
        if (current == target || count <= 0) return current;
        // Distance going upward, wrapped into 0..count-1. An exact half-turn tie goes forward.
        // With count 8, current 1 and target 6: forward = 5 > 4, so it steps back to 0.
        int forward = (target - current + count) % count;
        return forward <= count / 2 ? (current + 1) % count : (current - 1 + count) % count;
    }
}

// Blend of the agent's CLI process CPU and recent writes under its known files.
internal sealed class AgentMonitor
{
    public static readonly AgentMonitor Shared = new AgentMonitor();
    readonly object gate = new object();
    // pollGate serialises polls, so two writers never reset the CPU delta clock
    // or mix names and finish flags from different samples.
    readonly object pollGate = new object();
    List<string> names = new List<string>();
    List<string> finishedNames = new List<string>(); // one alert per agent that just idled
    readonly Dictionary<string, AgentTracker> trackers = new Dictionary<string, AgentTracker>();
    readonly Dictionary<string, AgentSignal> signals = new Dictionary<string, AgentSignal>();
    Dictionary<uint, long> lastCpu = new Dictionary<uint, long>(); // ticks, for the CPU delta
    readonly Dictionary<uint, string> pathCache = new Dictionary<uint, string>();
    double pathCacheAge;

    AgentProfile[] profiles = AgentProfile.Builtin();
    double lastWall;
    System.Threading.Timer timer;

    /// <summary>
    /// A copy, so callers can never alter the published list.
    /// </summary>
    public List<string> Active { get { lock (gate) return new List<string>(names); } }

    // Agents that just went from working to idle, so the pet can say so once.
    public List<string> TakeFinished()
    {
        lock (gate)
        {
            // Swap rather than copy and clear. A Poll appending after this lands in the fresh
            // list, so each finish is handed out once.
            List<string> taken = finishedNames;
            finishedNames = new List<string>();
            return taken;
        }
    }

    // User overrides and additions load from agents.txt. A row with the same
    // name as a built-in wins, so the defaults can be retuned per machine.
    public static AgentProfile[] LoadProfiles()
    {
        List<AgentProfile> mine = new List<AgentProfile>();
        // A missing or unreadable file leaves only the built-ins. Rows that Parse rejects as null
        // are skipped.
        try
        {
            foreach (string line in File.ReadAllLines(Path.Combine(Store.PetDir, "agents.txt")))
            {
                AgentProfile p = AgentProfile.Parse(line);
                if (p != null) mine.Add(p);
            }
        }
        catch { }
        // Names match case-insensitively. Custom rows go after the surviving built-ins.
        HashSet<string> customNames = new HashSet<string>(mine.Select(delegate(AgentProfile p) { return p.Name.ToLowerInvariant(); }));
        return AgentProfile.Builtin().Where(delegate(AgentProfile builtin) { return !customNames.Contains(builtin.Name.ToLowerInvariant()); }).Concat(mine).ToArray();
    }

    public void Start()
    {
        // Profiles load off the calling thread. Holding pollGate means a timer poll runs either
        // wholly before or wholly after the swap.
        ThreadPool.QueueUserWorkItem(delegate(object _)
        {
            lock (pollGate) { profiles = LoadProfiles(); SafePoll(); }
        });
        // A second Start reloads profiles but never adds a second timer.
        if (timer != null) return;
        timer = new System.Threading.Timer(delegate(object _) { lock (pollGate) { SafePoll(); } }, null, 2000, 2000);
    }

    public void Stop()
    {
        if (timer != null) timer.Dispose();
        timer = null;
        lock (gate) { names = new List<string>(); finishedNames = new List<string>(); }
    }

    /// <summary>
    /// An exception escaping a timer callback on the thread pool would end the process, so it is
    /// logged instead.
    /// </summary>
    void SafePoll() { try { Poll(); } catch (Exception ex) { Log.Write("agent poll failed: " + ex.Message); } }

    // CPU per configured pid, matched by executable path only.
    Dictionary<uint, KeyValuePair<string, long>> CpuTimes(HashSet<string> pieces)
    {
        Dictionary<uint, KeyValuePair<string, long>> times = new Dictionary<uint, KeyValuePair<string, long>>();
        if (pieces.Count == 0) return times;
        double now = Clock.Now();
        // The whole cache drops every 60 s, so a reused pid cannot keep a stale path for long.
        if (now - pathCacheAge > 60) { pathCache.Clear(); pathCacheAge = now; } // bound the path cache; pids get reused
        HashSet<uint> alive = new HashSet<uint>();
        foreach (Process p in Process.GetProcesses())
        {
            // Read the Id before disposing the Process.
            uint id = (uint)p.Id;
            // GetProcesses allocates a Process per enumerated pid; release each at once.
            p.Dispose();
            // Pid 0 is the idle process and never an agent.
            if (id == 0) continue;
            alive.Add(id);
            string path;
            // An unreadable path is cached as "", so it is not queried again every poll.
            if (!pathCache.TryGetValue(id, out path)) { path = Native.ProcessPath(id) ?? ""; pathCache[id] = path; }
            // Case-sensitive substring match against the full executable path.
            if (path.Length == 0 || !pieces.Any(delegate(string piece) { return path.Contains(piece); })) continue;
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, id);
            if (h == IntPtr.Zero) continue;
            try
            {
                long created, exited, kernel, user;
                // Kernel plus user time, in 100 ns ticks.
                if (Native.GetProcessTimes(h, out created, out exited, out kernel, out user))
                    times[id] = new KeyValuePair<string, long>(path, kernel + user);
            }
            finally { Native.CloseHandle(h); }
        }
        // Forget cached paths of pids that no longer exist.
        foreach (uint id in pathCache.Keys.Where(delegate(uint p) { return !alive.Contains(p); }).ToList()) pathCache.Remove(id);
        return times;
    }

    public List<AgentReading> Poll()
    {
        double now = Clock.Now();
        // The first poll has no interval (wall = 0), so it reports 0% CPU and only sets the
        // baseline.
        double wall = lastWall == 0 ? 0 : now - lastWall;
        lastWall = now;
        Dictionary<uint, KeyValuePair<string, long>> cpu = CpuTimes(new HashSet<string>(profiles.SelectMany(delegate(AgentProfile p) { return p.Processes; })));
        List<AgentReading> readings = new List<AgentReading>();
        List<string> working = new List<string>();
        List<string> justFinished = new List<string>();
        for (int i = 0; i < profiles.Length; i++)
        {
            AgentProfile profile = profiles[i];
            // The agent's CPU as a percentage of one core, from cumulative tick
            // deltas. Processes that appear between samples contribute nothing.
            double percent = 0;
            // Example: 5,000,000 ticks over wall = 2 s gives 0.5 s / 2 s × 100 = 25%. The sum can
            // pass 100 across several processes or cores.
            if (wall > 0)
            {
                foreach (KeyValuePair<uint, KeyValuePair<string, long>> entry in cpu)
                {
                    if (!profile.Processes.Any(delegate(string piece) { return entry.Value.Key.Contains(piece); })) continue;
                    long earlier;
                    // A tick count lower than before means the pid was reused by a new process.
                    // That sample is ignored.
                    if (lastCpu.TryGetValue(entry.Key, out earlier) && entry.Value.Value >= earlier)
                        percent += (entry.Value.Value - earlier) / 1e7 / wall * 100.0;
                }
            }

            // Status files take precedence. When a profile has any, write ages and CPU are not
            // consulted.
            bool? status = profile.StatusFiles.Count == 0 ? (bool?)null : Agents.StatusBusy(profile.StatusFiles);
            double age = 0;
            string freshest = null;
            bool files = !status.HasValue && profile.Files.Count > 0 && Agents.NewestWrite(profile.Files, profile.Ignore, out age, out freshest);
            AgentSignal signal;
            // One signal per profile name, kept across polls.
            if (!signals.TryGetValue(profile.Name, out signal)) { signal = new AgentSignal(); signals[profile.Name] = signal; }
            bool busy = status ?? signal.Update(profile, files ? (double?)age : null, percent, now);
            AgentTracker tracker;
            if (!trackers.TryGetValue(profile.Name, out tracker))
            {
                // Created on the first poll for a name. Its arguments are fixed from then on.
                tracker = status.HasValue ? new AgentTracker(1.0, 1.0) : new AgentTracker(4.0, 6.0);
                trackers[profile.Name] = tracker;
            }
            bool finished;
            if (tracker.Update(busy, now, out finished)) working.Add(profile.Name);
            if (finished) justFinished.Add(profile.Name);
            readings.Add(new AgentReading
            {
                Name = profile.Name,
                WriteAge = files ? (double?)age : null,
                File = freshest,
                CpuPercent = percent,
                Active = busy,
                Via = status.HasValue ? "session status" : (busy ? "recent writes or cpu" : "")
            });
        }
        // Only this sample's pids are kept, so exited processes drop out of the next delta.
        lastCpu = cpu.ToDictionary(delegate(KeyValuePair<uint, KeyValuePair<string, long>> kv) { return kv.Key; }, delegate(KeyValuePair<uint, KeyValuePair<string, long>> kv) { return kv.Value.Value; });
        // Names are replaced each poll. Finish alerts accumulate until TakeFinished collects them.
        lock (gate) { names = working; finishedNames.AddRange(justFinished); }
        return readings;
    }

    // One synchronous sample for --debug-agents: three reads, 2.2 s apart, so
    // the CPU delta and the write clock are meaningful.
    public static List<AgentReading> Snapshot()
    {
        // A private instance, so the shared monitor's CPU baseline and trackers are left
        // untouched.
        AgentMonitor m = new AgentMonitor();
        m.profiles = LoadProfiles();
        m.Poll();
        System.Threading.Thread.Sleep(2200);
        m.Poll();
        System.Threading.Thread.Sleep(2200);
        return m.Poll();
    }
}

// Meetings, presentations and video players: apps to get out of the way of,
// matched by executable name.
internal static class Quiet
{
    public static readonly HashSet<string> Apps = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "zoom.exe", "ms-teams.exe", "teams.exe", "msteams.exe", "webex.exe", "ciscocollabhost.exe", "atmgr.exe", "skype.exe",
        "powerpnt.exe", "vlc.exe", "mpv.exe", "wmplayer.exe", "microsoft.media.player.exe", "video.ui.exe",
        "potplayermini64.exe", "potplayermini.exe", "mpc-hc64.exe", "mpc-hc.exe", "mpc-be64.exe", "windowscamera.exe"
    };

    // One per line; a leading '#' comments a line out, so an app can be muted
    // again without retyping its name.
    public static HashSet<string> ReadExtras()
    {
        HashSet<string> extras = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing entry reads as no extras. Trim below also strips the '\r' of CRLF lines.
        string raw = Store.Read("quiet_apps") ?? "";
        foreach (string line in raw.Split('\n'))
        {
            string name = line.Trim();
            if (name.Length == 0 || name.StartsWith("#")) continue;
            extras.Add(Normalize(name));
        }
        return extras;
    }

    static string Normalize(string exe)
    {
        string n = exe.Trim().ToLowerInvariant();
        // "Zoom" and "ZOOM.EXE" both become "zoom.exe".
        return n.EndsWith(".exe") ? n : n + ".exe";
    }

    public static bool IsQuietApp(string exe, ICollection<string> extra = null)
    {
        // Lowercasing here matters for a caller's case-sensitive collection. Apps itself ignores
        // case anyway.
        return !String.IsNullOrEmpty(exe) && (Apps.Contains(Normalize(exe)) || (extra != null && extra.Contains(Normalize(exe))));
    }
}
