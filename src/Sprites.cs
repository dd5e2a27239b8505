using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The windows' cache of pets' animation frames. Packs load off the UI thread; controls that asked
/// are told on their own thread when the frames are ready. Frames are never disposed here, because
/// a paint may still be drawing them.
/// </summary>
internal static class Sprites
{
    sealed class Entry
    {
        public PetPack Pack;
        public bool Loading = true;
        public List<KeyValuePair<Control, Action>> Waiters = new List<KeyValuePair<Control, Action>>();
        public readonly Dictionary<string, SpriteClip> Clips = new Dictionary<string, SpriteClip>();
    }

    static readonly object gate = new object();
    static readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>();

    /// <summary>Loads the pet unless it is cached, then calls ready on owner's thread.</summary>
    public static void Request(string petId, Control owner, Action ready)
    {
        if (petId == null) return;
        Entry entry;
        bool load = false, readyNow = false;
        lock (gate)
        {
            if (!cache.TryGetValue(petId, out entry))
            {
                entry = new Entry();
                cache[petId] = entry;
                load = true;
            }
            if (entry.Loading)
            {
                entry.Waiters.Add(new KeyValuePair<Control, Action>(owner, ready));
            }
            else
            {
                readyNow = entry.Pack != null;
            }
        }
        if (readyNow) Tell(owner, ready);
        if (load) ThreadPool.QueueUserWorkItem(delegate { Load(petId, entry); });
    }

    /// <summary>
    /// The looping clip of the first of these animations the pet has; null while it loads, when it
    /// failed to load, or when it has none of them. Never blocks.
    /// </summary>
    public static SpriteClip Get(string petId, params string[] names)
    {
        if (petId == null) return null;
        lock (gate)
        {
            Entry entry;
            if (!cache.TryGetValue(petId, out entry) || entry.Pack == null) return null;
            foreach (string name in names)
            {
                SpriteClip clip;
                if (entry.Clips.TryGetValue(name, out clip)) return clip;
                List<SpriteFrame> frames;
                if (!entry.Pack.Frames.TryGetValue(name, out frames) || frames.Count == 0) continue;
                AnimationSpec spec;
                double fps = entry.Pack.Animations.TryGetValue(name, out spec) ? spec.Fps : 8;
                clip = new SpriteClip(frames.Select(f => (Image)f.Image).ToList(), fps);
                entry.Clips[name] = clip;
                return clip;
            }
            return null;
        }
    }

    /// <summary>Drops the pet, so the next Request reads its files again (after an update).</summary>
    public static void Forget(string petId)
    {
        if (petId == null) return;
        lock (gate) cache.Remove(petId);
    }

    static void Load(string petId, Entry entry)
    {
        PetPack pack = null;
        try { pack = PetPack.Load(petId); }
        catch (Exception ex) { Log.Write("sprites: couldn't load " + petId + ": " + ex.Message); }
        List<KeyValuePair<Control, Action>> waiters;
        lock (gate)
        {
            entry.Pack = pack;
            entry.Loading = false;
            waiters = entry.Waiters;
            entry.Waiters = new List<KeyValuePair<Control, Action>>();
        }
        if (pack == null) return;
        foreach (var waiter in waiters) Tell(waiter.Key, waiter.Value);
    }

    static void Tell(Control owner, Action ready)
    {
        if (owner == null || ready == null || owner.IsDisposed || !owner.IsHandleCreated) return;
        try { owner.BeginInvoke(ready); }
        catch (InvalidOperationException) { }   // the handle went away meanwhile
    }
}

/// <summary>One animation's frames, looped on a clock.</summary>
internal sealed class SpriteClip
{
    readonly List<Image> frames;
    readonly double fps;

    public SpriteClip(List<Image> frames, double fps)
    {
        this.frames = frames;
        this.fps = fps;
    }

    /// <summary>The frame showing at this many seconds into the loop.</summary>
    public Image At(double seconds)
    {
        if (frames.Count == 0) return null;
        long index = (long)Math.Floor(Math.Max(0, seconds) * fps);
        return frames[(int)(index % frames.Count)];
    }
}
