/*
 * Two kinds of watching live here: recent keyboard and scroll-wheel activity, read through raw
 * input on a hidden window, and whether a set of agent tools is working, judged from file writes,
 * process CPU share and status files they publish. Agent profiles come either from the built-in
 * table or from one configuration line each. Agents scans the filesystem for the newest relevant
 * write or a live status record. AgentSignal turns a write age and CPU reading into a busy flag,
 * and AgentTracker turns successive busy flags into a shown state with a hold time. Both keep
 * state between calls, so each instance follows one agent's sequence of polls.
 */
using System;

using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Receives raw keyboard and mouse input and records only the times of key presses and wheel steps,
/// never the keys or positions themselves.
/// </summary>
sealed class InputWatcher : NativeWindow
{
    // Times of the user's most recent real key press / scroll wheel step;
    // negative infinity until one happens.
    public double LastKey = double.NegativeInfinity;
    public double LastScroll = double.NegativeInfinity;

    /// <summary>
    /// Reused across messages and replaced by a larger array only when a packet needs more room, so
    /// it never shrinks.
    /// </summary>
    private byte[] buffer = new byte[64];

    /// <summary>
    /// The window handle must exist before registration because both devices name it as their
    /// target; if registration fails, the watcher still works but LastKey and LastScroll stay at
    /// negative infinity.
    /// </summary>
    public InputWatcher()
    {
        var create = new CreateParams();
        // A message-only window has no visible surface and receives only messages sent to it,
        // which is all raw input needs.
        // Mono has no message-only windows: there it is a hidden top-level one, which needs a caption.
        create.Caption = "";
        if (Type.GetType("Mono.Runtime") == null) create.Parent = Native.HWND_MESSAGE;
        CreateHandle(create);

        // Keyboard and mouse with RIDEV_INPUTSINK, so input arrives even
        // while another window has the focus; the events pass through
        // untouched and we only peek at them.
        var devices = new Native.RAWINPUTDEVICE[2];
        devices[0].UsagePage = 0x01; devices[0].Usage = 0x06; // keyboard
        devices[0].Flags = 0x100; // RIDEV_INPUTSINK
        devices[0].Target = Handle;
        devices[1].UsagePage = 0x01; devices[1].Usage = 0x02; // mouse
        devices[1].Flags = 0x100; // RIDEV_INPUTSINK
        devices[1].Target = Handle;
        // The API takes the element size so it can walk the array, hence the marshalled struct
        // size rather than a managed one.
        if (!Native.RegisterRawInputDevices(
                devices, (uint)devices.Length,
                (uint)Marshal.SizeOf(typeof(Native.RAWINPUTDEVICE))))
        {
            Log.Write("Raw input unavailable (error "
                      + Marshal.GetLastWin32Error()
                      + ") — typing and scrolling reactions are off");
        }
    }

    /// <summary>
    /// Before any key press this gives positive infinity, because now minus negative infinity
    /// overflows to infinity, so callers see "idle forever" rather than a special case.
    /// </summary>
    public double KeyIdle(double now) { return now - LastKey; }
    public double ScrollIdle(double now) { return now - LastScroll; }

    protected override void WndProc(ref Message m)
    {
        // Raw input is read, then the message still goes to default handling, so nothing is
        // swallowed.
        if (m.Msg == Native.WM_INPUT) Read(m.LParam);
        base.WndProc(ref m);
    }

    /// <summary>
    /// Two-call pattern: the first call with a null buffer only reports the packet size, and the
    /// second fills the pinned buffer.
    /// </summary>
    private void Read(IntPtr handle)
    {
        // The raw input header holds two 32-bit fields and two pointer-sized ones, e.g. 8 + 2 * 8
        // = 24 bytes in a 64-bit process, and the device data follows it.
        int header = 8 + 2 * IntPtr.Size;
        uint size = 0;
        Native.GetRawInputData(handle, Native.RID_INPUT, IntPtr.Zero,
                               ref size, (uint)header);
        // A zero size means the query failed; anything above 4096 bytes is refused rather than
        // allocated.
        if (size == 0 || size > 4096) return;
        if (buffer.Length < size) buffer = new byte[size];
        // Pinning keeps the array from moving while native code writes into it, and the finally
        // frees the pin even on the early return.
        var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            // A short or failed read leaves the buffer partly stale, so the packet is dropped
            // instead of parsed.
            if (Native.GetRawInputData(handle, Native.RID_INPUT,
                                       pin.AddrOfPinnedObject(),
                                       ref size, (uint)header) != size)
            {
                return;
            }
        }
        finally
        {
            pin.Free();
        }
        // The first header field is the device type, which picks how the rest of the buffer is
        // read.
        uint type = BitConverter.ToUInt32(buffer, 0);
        if (type == Native.RIM_TYPEKEYBOARD)
        {
            // Only key presses count, not key releases.
            ushort flags = BitConverter.ToUInt16(buffer, header + 2);
            if ((flags & Native.RI_KEY_BREAK) == 0) LastKey = Clock.Now();
        }
        else if (type == Native.RIM_TYPEMOUSE)
        {
            // Reads the mouse button flags field, which sits 4 bytes into the mouse data after the
            // first flags word and alignment padding.
            ushort flags = BitConverter.ToUInt16(buffer, header + 4);
            ushort wheel = (ushort)(flags & 0x3FF0);
            if ((wheel & (Native.RI_MOUSE_WHEEL | Native.RI_MOUSE_HWHEEL)) != 0)
            {
                LastScroll = Clock.Now();
            }
        }
    }
}

/// <summary>
/// Describes how one agent tool is recognised: paths whose writes signal activity, process path
/// fragments and a CPU threshold, status files, and path fragments whose writes are ignored.
/// </summary>
sealed class AgentProfile
{
    public string Name;
    public List<string> Files = new List<string>();     // activity paths
    public List<string> Processes = new List<string>(); // executable substrings
    public double Cpu;                                   // summed %, 0 = off
    public double Recent = 20;                           // seconds
    public List<string> StatusFiles = new List<string>(); // authoritative status
    public List<string> Ignore = new List<string>();     // bookkeeping writes

    /// <summary>
    /// Null arrays leave the matching list empty, so callers can pass only what a tool actually
    /// has.
    /// </summary>
    public AgentProfile(string name, string[] files = null,
                        string[] processes = null, double cpu = 0,
                        double recent = 20, string[] statusFiles = null,
                        string[] ignore = null)
    {
        Name = name;
        if (files != null)
        {
            Files.AddRange(files);
        }
        if (processes != null)
        {
            Processes.AddRange(processes);
        }
        Cpu = cpu;
        Recent = recent;
        if (statusFiles != null)
        {
            StatusFiles.AddRange(statusFiles);
        }
        if (ignore != null)
        {
            Ignore.AddRange(ignore);
        }
    }

    /// <summary>
    /// Reads one line of the form "name | files | processes | cpu | recent | status files", with
    /// comma-separated lists; e.g. "Tool | ~/.tool/log | /Tool.EXE | 10" gives one path, process
    /// "/tool.exe", Cpu 10 and the default Recent of 20.
    /// </summary>
    public static AgentProfile Parse(string line)
    {
        string trimmed = line.Trim();
        if (trimmed.Length == 0 || trimmed.StartsWith("#")) return null;
        // Missing trailing fields are allowed; the list helper below returns an empty array for an
        // index past the end.
        var parts = trimmed.Split('|').Select(p => p.Trim()).ToList();
        if (parts.Count == 0 || parts[0].Length == 0) return null;
        Func<int, string[]> list = (i) =>
        {
            if (i >= parts.Count) return new string[0];
            return parts[i].Split(',').Select(p => p.Trim())
                .Where(p => p.Length > 0).ToArray();
        };
        // Process fragments are lower-cased with forward slashes so they can be compared against
        // normalised executable paths.
        var agent = new AgentProfile(parts[0], list(1),
            list(2).Select(p => p.ToLowerInvariant()
                .Replace('\\', '/')).ToArray());
        double cpu;
        if (parts.Count > 3 && double.TryParse(parts[3],
                NumberStyles.Float, CultureInfo.InvariantCulture, out cpu))
        {
            agent.Cpu = cpu;
        }
        double recent;
        // A zero or negative recent window is ignored, keeping the default of 20 seconds.
        if (parts.Count > 4 && double.TryParse(parts[4],
                NumberStyles.Float, CultureInfo.InvariantCulture, out recent)
            && recent > 0)
        {
            agent.Recent = recent;
        }
        agent.StatusFiles.AddRange(list(5));
        // A profile with nothing to watch could never become active, so it is rejected like a
        // blank line.
        if (agent.Files.Count == 0 && agent.Processes.Count == 0
            && agent.StatusFiles.Count == 0) return null;
        return agent;
    }

    /// <summary>
    /// Paths use "~" and environment-variable forms, expanded later by ExpandPaths; ignore
    /// fragments are lower-case with forward slashes to match how NewestWrite normalises paths.
    /// </summary>
    public static AgentProfile[] Builtin()
    {
        return new AgentProfile[]
        {
            new AgentProfile(
                "Claude", new[] { "~/.claude/projects" },
                new[] { "native-binary/claude", "/.local/bin/claude.exe",
                        "claude-code" }, cpu: 6,
                statusFiles: new[] { "~/.claude/sessions/*.json" }),
            new AgentProfile(
                "Codex", new[] { "~/.codex/sessions" },
                new[] { "windows-msvc/codex", "/codex.exe", "codex-cli" },
                cpu: 8, recent: 30),
            new AgentProfile(
                "Antigravity",
                new[] { "~/.gemini/antigravity/brain",
                        "~/.gemini/antigravity-ide/brain",
                        "~/.gemini/antigravity-cli/brain" },
                recent: 10,
                // Its bookkeeping writes: databases, lock files and
                // signalling files.
                ignore: new[] { ".db", "-wal", "-shm", ".lock", "/messages/",
                                "read.json" }),
            new AgentProfile(
                "Gemini", new[] { "~/.gemini/tmp" },
                ignore: new[] { ".db", "-wal", "-shm", ".lock", "/tmp/bin/" }),
            new AgentProfile(
                "ChatGPT", null, new[] { "/chatgpt.exe" }, cpu: 15),
            new AgentProfile(
                "Copilot",
                new[] { "%APPDATA%/Code/User/workspaceStorage/*/chatSessions",
                        "%APPDATA%/Code - Insiders/User/workspaceStorage/*/chatSessions",
                        "%APPDATA%/Code/User/globalStorage/emptyWindowChatSessions",
                        "~/.copilot/session-state" },
                ignore: new[] { "/.session-operation-locks/" }),
            new AgentProfile(
                "Cursor",
                new[] { "~/.cursor/projects/*/agent-transcripts",
                        "%APPDATA%/Cursor/User/workspaceStorage/*/chatSessions" }),
            new AgentProfile(
                "OpenCode",
                new[] { "~/.local/share/opencode/log",
                        "~/.local/share/opencode/opencode.db-wal",
                        "~/.local/share/opencode/tool-output" },
                new[] { "/opencode" }, cpu: 8),
            new AgentProfile(
                "Cline", new[] { "%APPDATA%/Code/User/globalStorage/saoudrizwan.claude-dev/tasks" }),
            new AgentProfile(
                "Continue", new[] { "~/.continue/sessions" })
        };
    }
}

/// <summary>
/// Smooths a busy flag into a shown state and reports when a stretch of real work ends.
/// </summary>
sealed class AgentTracker
{
    public double Hold;        // keep showing this long after activity ends
    public double MinimumWork; // ignore activity that lasted less
    /// <summary>
    /// Time of the latest busy poll; it keeps its value after showing stops and only moves forward
    /// with new busy polls.
    /// </summary>
    private double? lastBusy;
    private double? shownSince;

    public AgentTracker(double hold = 4, double minimumWork = 6)
    {
        Hold = hold;
        MinimumWork = minimumWork;
    }

    // Returns whether the agent is currently shown;
    // sets finished=true exactly on the falling edge of real work.
    public bool Update(bool busy, double now, out bool finished)
    {
        // With Hold 4, busy polls at 0 to 10 and idle polls afterwards: at 13 it is still shown (3
        // < 4), at 14 it stops.
        if (busy) lastBusy = now;
        bool show = busy || (lastBusy != null && now - lastBusy < Hold);
        finished = false;
        if (show && shownSince == null) shownSince = now;
        if (!show && shownSince != null)
        {
            // Work length is measured to the last busy poll, not to when showing stopped; in the
            // example 10 − 0 = 10 ≥ 6, so finished is true, while a 3-second blip gives false.
            finished = (lastBusy ?? now) - shownSince.Value >= MinimumWork;
            shownSince = null;
        }
        return show;
    }
}

/// <summary>
/// Decides from one poll's write age and CPU share whether an agent is in a turn, keeping write
/// history and the previous CPU result between calls.
/// </summary>
sealed class AgentSignal
{
    // A recent write only starts a turn when it is part of a burst: two or
    // more distinct write timestamps, at least three seconds apart, within
    // the window. Once busy, any recent write keeps it going. This filters
    // single background file writes.
    private readonly List<double> writes = new List<double>();
    private bool cpuWasHigh;
    private bool busy;

    /// <summary>
    /// Returns the new busy state; newestWriteAge is null when no write was found.
    /// </summary>
    public bool Update(AgentProfile profile, double? newestWriteAge,
                       double cpuPercent, double now)
    {
        bool recent = newestWriteAge != null
                      && newestWriteAge.Value <= profile.Recent;
        if (newestWriteAge != null)
        {
            // Converts the age back to an absolute time so the same write seen on several polls
            // maps to one timestamp.
            double stamp = now - newestWriteAge.Value;
            // Stamps within a second of an existing one count as the same write, so repeated polls
            // of an unchanged file do not fake a burst.
            if (!writes.Any(w => Math.Abs(w - stamp) < 1.0)) writes.Add(stamp);
        }
        // The window is at least 30 seconds; with Recent 20, writes at 100 and 104 both stay until
        // 130 and span 4 ≥ 3, so a recent write at 104 starts a turn.
        double window = Math.Max(profile.Recent, 30.0);
        writes.RemoveAll(w => now - w > window);
        // The busy term uses the previous call's result, so an ongoing turn needs only a recent
        // write.
        bool signal = recent && (busy
            || (writes.Count >= 2
                && writes.Max() - writes.Min() >= 3.0));
        bool high = profile.Cpu > 0 && cpuPercent >= profile.Cpu;
        // High CPU counts once it has lasted two polls in a row, or while a
        // turn is already under way.
        bool cpuStart = high && (cpuWasHigh || busy);
        cpuWasHigh = high;
        // Busy ends on the first poll where neither a qualifying write nor sustained high CPU is
        // present.
        busy = signal || cpuStart;
        return busy;
    }
}

/// <summary>
/// One poll's result for an agent, carrying the newest write, its file, the CPU share and how
/// activity was detected.
/// </summary>
sealed class AgentReading
{
    public string Name;
    public double? WriteAge;   // newest interesting write, null = none
    public string File;
    public double CpuPercent;
    public bool Active;        // recent activity OR high process CPU
    public string Via;
}

/// <summary>
/// Stateless helpers for expanding watched paths and reading activity evidence from the filesystem.
/// </summary>
static class Agents
{
    /// <summary>
    /// A single-poll test with the same thresholds as AgentSignal but none of its burst or two-poll
    /// filtering; a Cpu of 0 disables the CPU test.
    /// </summary>
    public static bool IsActive(AgentProfile profile, double? newestWriteAge,
                                double cpuPercent = 0)
    {
        if (newestWriteAge != null && newestWriteAge.Value <= profile.Recent)
        {
            return true;
        }
        return profile.Cpu > 0 && cpuPercent >= profile.Cpu;
    }

    /// <summary>
    /// Expands a configured path that may contain * or ? segments into the existing paths it
    /// matches.
    /// </summary>
    public static List<string> ExpandPaths(string raw)
    {
        string expanded = Store.ExpandPath(raw);
        // A path without wildcards is returned unchecked, even if it does not exist.
        if (expanded.IndexOf('*') < 0 && expanded.IndexOf('?') < 0)
        {
            return new List<string> { expanded };
        }
        string root = Path.GetPathRoot(expanded);
        // Without a root there is nothing to enumerate from, so a relative wildcard path yields no
        // matches.
        if (string.IsNullOrEmpty(root)) return new List<string>();
        // The split takes either separator, as ExpandPath gives the system's own.
        string[] segments = expanded.Substring(root.Length).Split(
            new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        // Walks segment by segment, e.g. root "C:\", segments "a", "*", "b": keep C:\a if it
        // exists, list its subdirectories, then keep each one's existing "b".
        var current = new List<string> { root };
        for (int i = 0; i < segments.Length; i++)
        {
            bool last = i == segments.Length - 1;
            string segment = segments[i];
            bool wild = segment.IndexOf('*') >= 0 || segment.IndexOf('?') >= 0;
            var next = new List<string>();
            foreach (string parent in current)
            {
                if (!wild)
                {
                    string direct = Path.Combine(parent, segment);
                    // A plain segment must exist to survive; only the last one may be a file.
                    if (Directory.Exists(direct)
                        || (last && File.Exists(direct)))
                    {
                        next.Add(direct);
                    }
                    continue;
                }
                try
                {
                    // Only the final wildcard segment may match files; earlier ones match
                    // directories so the walk can continue.
                    string[] found = last
                        ? Directory.GetFileSystemEntries(parent, segment)
                        : Directory.GetDirectories(parent, segment);
                    // Sorting makes the result order repeatable, since enumeration order is not
                    // guaranteed.
                    Array.Sort(found, StringComparer.OrdinalIgnoreCase);
                    next.AddRange(found);
                }
                catch
                {
                }
            }
            current = next;
        }
        return current;
    }

    // Agents that publish their own state are authoritative: a live record
    // reporting a working status means the agent is busy.
    public static bool? StatusBusy(IEnumerable<string> globs)
    {
        // Set once any record with a status passes the process check, separating "all idle" from
        // "nothing known".
        bool sampled = false;
        foreach (string file in globs.SelectMany(ExpandPaths))
        {
            // Only .json files are read; unreadable or unparsable ones are skipped.
            if (!file.EndsWith(".json",
                StringComparison.OrdinalIgnoreCase)) continue;
            Dictionary<string, object> doc;
            try
            {
                doc = Json.Parse(File.ReadAllText(file))
                    as Dictionary<string, object>;
            }
            catch
            {
                continue;
            }
            string status = J.Str(doc, "status");
            if (status == null) continue;
            // A record whose process is gone proves nothing: only a live
            // agent is reported busy, so crashed ones drift away.
            int? pid = J.Int(J.Get(doc, "pid"));
            // A record without a pid is treated as live.
            if (pid != null && !Native.ProcessAlive(pid.Value)) continue;
            sampled = true;
            // The first live record with one of these statuses, in any letter case, decides the
            // answer at once.
            if (new[] { "busy", "working", "running", "thinking" }.Contains(
                status.ToLowerInvariant()))
            {
                return true;
            }
        }
        // Live records that all report idle are a certain answer; with no
        // record at all the decision is left to the other signals.
        return sampled ? (bool?)false : null;
    }

    // The newest modification under a set of paths: a file directly, or the
    // newest file anywhere below a directory (at most 6000 entries walked per
    // path), skipping files whose path contains an ignored fragment.
    public static bool NewestWrite(IEnumerable<string> paths,
                                   IEnumerable<string> ignore,
                                   out double age, out string file)
    {
        // A null ignore list means nothing is ignored.
        var ignored = (ignore ?? new string[0]).ToList();
        DateTime newest = DateTime.MinValue;
        string newestFile = null;
        Action<DateTime, string> consider = (date, f) =>
        {
            // Matching uses a lower-case, forward-slash path, so ignore fragments must be written
            // that way.
            string lower = f.ToLowerInvariant().Replace('\\', '/');
            if (ignored.Any(p => lower.Contains(p))) return;
            // Ties keep the first file found, since only a strictly newer date replaces it.
            if (newestFile == null || date > newest)
            {
                newest = date;
                newestFile = f;
            }
        };
        foreach (string raw in paths.SelectMany(ExpandPaths))
        {
            if (File.Exists(raw))
            {
                try
                {
                    consider(File.GetLastWriteTimeUtc(raw), raw);
                }
                catch
                {
                }
                continue;
            }
            if (!Directory.Exists(raw)) continue;
            var stack = new Stack<string>();
            stack.Push(raw);
            int visited = 0;
            // The entry count restarts for each expanded path and counts files and directories
            // alike; when it exceeds 6000 the walk stops and the newest so far stands.
            while (stack.Count > 0 && visited <= 6000)
            {
                string dir = stack.Pop();
                IEnumerable<FileSystemInfo> entries;
                try
                {
                    entries = new DirectoryInfo(dir).EnumerateFileSystemInfos();
                }
                catch
                {
                    continue;
                }
                try
                {
                    foreach (var entry in entries)
                    {
                        if (++visited > 6000) break;
                        if ((entry.Attributes & FileAttributes.Directory) != 0)
                        {
                            // Reparse points such as junctions and symbolic links are not
                            // descended, so link loops cannot trap the walk.
                            if ((entry.Attributes
                                & FileAttributes.ReparsePoint) == 0)
                            {
                                stack.Push(entry.FullName);
                            }
                        }
                        else
                        {
                            consider(entry.LastWriteTimeUtc, entry.FullName);
                        }
                    }
                }
                catch
                {
                }
            }
        }
        // Both times are UTC, so the age does not shift with time zone or daylight saving; with no
        // file found the age is 0 and the return value is false.
        age = newestFile == null
            ? 0 : (DateTime.UtcNow - newest).TotalSeconds;
        file = newestFile;
        return newestFile != null;
    }

    /// <summary>
    /// Null means no file was found under any path, not that the newest write is old.
    /// </summary>
    public static double? NewestWriteAge(IEnumerable<string> paths,
                                         IEnumerable<string> ignore = null)
    {
        double age;
        string file;
        return NewestWrite(paths, ignore, out age, out file)
            ? (double?)age : null;
    }
}
