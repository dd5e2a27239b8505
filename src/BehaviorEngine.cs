using System;
using System.Collections.Generic;

sealed class BehaviorEngine
{
    public sealed class Settings
    {
        public bool TricksElsewhere = false;
        public double SleepAfter = 900;
        public double TypingWindow = 0.7;
        public double ScrollWindow = 0.5;
        public double LookHold = 3.0;
        public bool LookEnabled = true;
        public bool SearchEnabled = true;
        public double HoverDelay = 0.8;
        public double HoverCooldown = 20;
        public double FidgetLo = 45;
        public double FidgetHi = 110;
        public bool FidgetEnabled = true;
    }

    public Settings Config = new Settings();
    public HashSet<Trigger> Bound = new HashSet<Trigger>();
    public Func<Trigger, double?> OneShotDuration = _ => null;   // loop count × cycle seconds
    public Func<double> Random = Rnd.Next;                    // sporadic events only; injectable

    double lastHover = double.NegativeInfinity;

    // ── Input processing ────────────────────────────────────────────
    // The typing rate counts key timestamps over the last two seconds.
    double lastKeyTime = double.NegativeInfinity;
    readonly List<double> keyTimes = new List<double>();
    double lastPoke = double.NegativeInfinity;
    double lastAgent = double.NegativeInfinity;
    /// <summary>
    /// Keys from the last two seconds divided by two gives keys per second, so 6 stamps read as
    /// 3.0.
    /// </summary>
    public double TypingRate { get { return keyTimes.Count / 2.0; } }

    public PetMode Update(InputSample s)
    {
        double now = s.Now;
        double keyTime = now - s.KeyIdle;
        // The 5 ms margin keeps jitter in KeyIdle from counting one key press twice, since keyTime
        // is recomputed from a fresh idle reading every sample.
        if (keyTime > lastKeyTime + 0.005) { lastKeyTime = keyTime; keyTimes.Add(keyTime); }
        keyTimes.RemoveAll(k => now - k > 2.0);

        if (s.AgentWorking) lastAgent = now;
        // Cleared on every sample away from the pet, even one that an earlier reaction answers.
        if (!s.MouseOverPet) hoverSince = null;

        // Sleep persists until input; agent activity breaks it too when the agent state is bound.
        if (Sleeping)
        {
            // Manual sleep wakes only on a key press after it began; automatic sleep wakes on any
            // input newer than sleepStart, since now minus AnyIdle is the time of the last input.
            bool wake = ManualSleep ? keyTime > sleepStart : (now - s.AnyIdle) > sleepStart;
            if (s.AgentWorking && !ManualSleep && Bound.Contains(Trigger.Agent)) wake = true;
            if (wake) Wake(now);
        }
        else if (Config.SleepAfter > 0 &&
                 Math.Min(s.AnyIdle, Math.Min(now - lastPoke, now - lastAgent)) >= Config.SleepAfter &&
                 !Dragging)
        {
            // Automatic sleep also drops any running one-shot and hover timing.
            FallAsleep(now, false);
        }

        // Dragging and airborne beat the random behaviors.
        if (Dragging)
        {
            if (DragDirection < 0 && Bound.Contains(Trigger.DragLeft))   return PetMode.Loop(Trigger.DragLeft);
            if (DragDirection > 0 && Bound.Contains(Trigger.DragRight))  return PetMode.Loop(Trigger.DragRight);
            return PetMode.Loop(Bound.Contains(Trigger.Drag) ? Trigger.Drag : Trigger.Idle);
        }
        if (Airborne != null && Bound.Contains(Airborne.Value)) return PetMode.Loop(Airborne.Value);

        bool typing = s.KeyIdle < Config.TypingWindow;
        bool scrolling = s.ScrollIdle < Config.ScrollWindow;

        // A running fidget is cut short by input while the cursor is near the pet.
        // Other one-shots run to their own end.
        if (hasOneShot)
        {
            // Only a fidget near the cursor yields to typing, scrolling or a mouse moved within
            // 0.3 s; a fidget played while the cursor is elsewhere keeps running.
            bool ambient = oneShotMode == PetMode.Once(Trigger.Fidget) &&
                           !s.CursorElsewhere && (typing || scrolling || s.MouseIdle < 0.3);
            if (now < oneShotUntil && !ambient) return oneShotMode;
            hasOneShot = false;
        }

        // Sleep is checked after the one-shot, so a wake one-shot started this frame plays before
        // sleep or idle.
        if (Sleeping) return PetMode.Loop(Trigger.Sleep);
        if (Fleeing != 0)
        {
            Trigger flee = Fleeing < 0 ? Trigger.FleeLeft : Trigger.FleeRight;
            if (Bound.Contains(flee)) return PetMode.Loop(flee);
        }

        // WalkFirst puts walking ahead of the cursor-elsewhere, typing, agent and hover reactions;
        // otherwise walking waits until after hover.
        if (Walking != 0 && WalkFirst) return PetMode.Loop(Walking < 0 ? Trigger.WalkLeft : Trigger.WalkRight);

        // Sporadic tricks while the cursor is elsewhere.
        if (s.CursorElsewhere && Config.TricksElsewhere && Config.FidgetEnabled &&
            Bound.Contains(Trigger.Fidget) && FidgetDue(now) && StartOneShot(Trigger.Fidget, now))
            return PetMode.Once(Trigger.Fidget);
        if (s.CursorElsewhere && Config.SearchEnabled && Bound.Contains(Trigger.Search))
            return PetMode.Loop(Trigger.Search);

        if (typing && Bound.Contains(Trigger.Typing)) return PetMode.Loop(Trigger.Typing);
        if (s.AgentWorking && Bound.Contains(Trigger.Agent)) return PetMode.Loop(Trigger.Agent);
        if (scrolling && Bound.Contains(Trigger.Scroll)) return PetMode.Loop(Trigger.Scroll);

        // Held for a beat, once per cooldown.
        if (s.MouseOverPet)
        {
            // hoverSince keeps the moment the cursor arrived, so HoverDelay counts from arrival
            // and not from each sample.
            double since = hoverSince ?? now;
            hoverSince = since;
            // lastHover is set even when the hover one-shot fails to start, so the cooldown still
            // applies.
            if (now - since >= Config.HoverDelay && now - lastHover >= Config.HoverCooldown)
            { lastHover = now; if (StartOneShot(Trigger.Hover, now)) return PetMode.Once(Trigger.Hover); }
        }

        if (Walking != 0) return PetMode.Loop(Walking < 0 ? Trigger.WalkLeft : Trigger.WalkRight);
        // Nothing else is asking, so the pet looks toward a recently moved cursor.
        if (Config.LookEnabled && s.MouseIdle < Config.LookHold) return PetMode.Look;
        if (Config.FidgetEnabled && Bound.Contains(Trigger.Fidget))
        {
            if (nextFidget == null) ScheduleFidget(now);
            if (now >= nextFidget)
            {
                // A missed slot is rescheduled from now, and the fidget only plays if input has
                // been idle over 5 s; otherwise it waits for the next slot.
                ScheduleFidget(now);    // discarded by the next event rather than played late
                if (s.AnyIdle > 5 && StartOneShot(Trigger.Fidget, now))
                    return PetMode.Once(Trigger.Fidget);
            }
        }
        return PetMode.Loop(Trigger.Idle);
    }

    public bool Dragging;
    public int DragDirection;   // -1, 0, 1: the direction the pet was carried in last
    public int Walking;
    public bool WalkFirst;
    public int Fleeing;     // -1 left, 1 right
    public Trigger? Airborne;

    public void Click(bool isDouble, double now)
    {
        // A click on a sleeping pet only wakes it and does not count toward rapid clicks.
        if (Sleeping) { Wake(now); return; }
        // An irritated, waking or manual play isn't interrupted.
        if (hasOneShot && now < oneShotUntil &&
            (oneShotMode == PetMode.Once(Trigger.Irritated) || oneShotMode == PetMode.Once(Trigger.Wake) || oneShotMode.Kind == ModeKind.Manual)) return;

        if (now - lastClickTime < 1.5) rapidClickCount++; else rapidClickCount = 1;
        lastClickTime = now;
        // Clicks within 1.5 s of each other chain: the third has a 35% chance of irritation, the
        // fourth 70%, the fifth and later always.
        double chance = rapidClickCount >= 5 ? 1.0 : rapidClickCount == 4 ? 0.7 : rapidClickCount == 3 ? 0.35 : 0.0;
        if (chance > 0 && Rnd.Next() < chance)
        {
            // The count resets even if irritation isn't bound, so the odds build up again from
            // one.
            rapidClickCount = 0;
            if (StartOneShot(Trigger.Irritated, now)) return;
        }
        if (isDouble && StartOneShot(Trigger.DoubleClick, now)) return;
        if (hasOneShot && now < oneShotUntil) return;   // a running one-shot isn't overlapped
        StartOneShot(Trigger.Click, now);
    }

    public void AgentDone(double now)
    {
        // Unlike Wake, this leaves the wake one-shot unplayed and lets Done replace it.
        if (Sleeping) { Sleeping = false; ManualSleep = false; }
        lastPoke = now;
        StartOneShot(Trigger.Done, now);
    }

    // A chat trick runs for `duration` seconds and breaks sleep.
    public void Play(string name, double duration, double now)
    {
        Sleeping = false; ManualSleep = false; lastPoke = now;
        // A manual play skips the Bound and duration checks of StartOneShot.
        hasOneShot = true; oneShotMode = PetMode.Manual(name); oneShotUntil = now + duration;
    }

    public void SleepNow(double now) { FallAsleep(now, true); }

    public void Wake(double now)
    {
        if (!Sleeping) return;
        Sleeping = false; ManualSleep = false; lastPoke = now;
        // Clearing nextFidget makes the next fidget slot count from waking.
        nextFidget = null;
        StartOneShot(Trigger.Wake, now);
    }

    public bool Sleeping { get; private set; }
    public bool ManualSleep { get; private set; }   // set by SleepNow; only a key press wakes it
    double sleepStart;

    void FallAsleep(double now, bool manual)
    {
        Sleeping = true; ManualSleep = manual; sleepStart = now;
        hasOneShot = false;
        hoverSince = null;
    }

    // One-shots play for the duration reported for their trigger. A behavior that
    // isn't bound or has no duration never starts.
    bool hasOneShot;
    PetMode oneShotMode;
    double oneShotUntil;

    double? hoverSince;
    double? nextFidget;
    int rapidClickCount;
    double lastClickTime;

    bool StartOneShot(Trigger trigger, double now)
    {
        if (!Bound.Contains(trigger)) return false;
        double? duration = OneShotDuration(trigger);
        // A null, zero or negative duration means no timing, so the one-shot is refused and the
        // caller falls through.
        if (duration == null || duration.Value <= 0) return false;
        hasOneShot = true;
        oneShotMode = PetMode.Once(trigger);
        oneShotUntil = now + duration.Value;
        return true;
    }

    // Pins the next fidget from outside.
    public void FidgetAt(double at) { nextFidget = at; }

    bool FidgetDue(double now)
    {
        if (nextFidget == null) ScheduleFidget(now);
        if (now < nextFidget) return false;
        ScheduleFidget(now);
        return true;
    }

    void ScheduleFidget(double now)
    {
        // Gap is drawn between FidgetLo and FidgetHi: with 45 and 110 and a roll of 0.5, the next
        // fidget comes 77.5 s later.
        nextFidget = now + Config.FidgetLo + (Config.FidgetHi - Config.FidgetLo) * Random();
    }
}
