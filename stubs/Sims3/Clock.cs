// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Game time: the clock, alarms and the simulator's tasks; time passes only when the game program waits or when
// running script sleeps.
using System;
using System.Collections.Generic;
using Sims3.SimIFace;
using Sims3.StandIn;

namespace Sims3.Gameplay.Utilities
{
    public enum TimeUnit { Seconds, Minutes, Hours, Days, Weeks }

    public delegate void AlarmTimerCallback();

    public enum AlarmType { DeleteOnReset, NeverPersisted }

    public struct AlarmHandle
    {
        internal readonly long mId;
        internal AlarmHandle(long id) { mId = id; }
        public static readonly AlarmHandle kInvalidHandle = new AlarmHandle(0);
        public static bool operator ==(AlarmHandle a, AlarmHandle b) { return a.mId == b.mId; }
        public static bool operator !=(AlarmHandle a, AlarmHandle b) { return a.mId != b.mId; }
        public override bool Equals(object o) { return o is AlarmHandle && ((AlarmHandle)o).mId == mId; }
        public override int GetHashCode() { return mId.GetHashCode(); }
    }

    public struct DateAndTime : IComparable<DateAndTime>
    {
        public long Ticks;
        public DateAndTime(long ticks) { Ticks = ticks; }
        public int Hour { get { return (int)(Ticks / GameClock.TicksPerMinute / 60 % 24); } }
        public int Minute { get { return (int)(Ticks / GameClock.TicksPerMinute % 60); } }
        public int Day { get { return (int)(Ticks / GameClock.TicksPerDay); } }
        public int CompareTo(DateAndTime other) { return Ticks.CompareTo(other.Ticks); }
        public static bool operator >(DateAndTime a, DateAndTime b) { return a.Ticks > b.Ticks; }
        public static bool operator <(DateAndTime a, DateAndTime b) { return a.Ticks < b.Ticks; }
        public override string ToString() { return "day " + (Day + 1) + " " + Hour.ToString("00") + ":" + Minute.ToString("00"); }
    }

    public static class SimClock
    {
        public static long CurrentTicks { get { return GameClock.Now; } }
        public static DateAndTime CurrentTime() { return new DateAndTime(GameClock.Now); }
        public static float HoursPassedOfDay { get { return (float)(GameClock.Now % GameClock.TicksPerDay) / (GameClock.TicksPerMinute * 60f); } }
        public static int ElapsedCalendarDays() { return (int)(GameClock.Now / GameClock.TicksPerDay); }

        public static long ConvertToTicks(float amount, TimeUnit unit)
        {
            return (long)Math.Round(amount * MinutesPer(unit) * GameClock.TicksPerMinute);
        }

        public static float ConvertFromTicks(long ticks, TimeUnit unit)
        {
            return ticks / (float)GameClock.TicksPerMinute / MinutesPer(unit);
        }

        public static bool IsNightTime()
        {
            float hour = HoursPassedOfDay;
            return hour >= 20f || hour < 6f;
        }

        private static float MinutesPer(TimeUnit unit)
        {
            switch (unit)
            {
                case TimeUnit.Seconds: return 1f / 60f;
                case TimeUnit.Hours: return 60f;
                case TimeUnit.Days: return 1440f;
                case TimeUnit.Weeks: return 10080f;
                default: return 1f;
            }
        }
    }

    public class AlarmManager
    {
        public static readonly AlarmManager Global = new AlarmManager();

        internal sealed class Alarm
        {
            public long Id, Due, Repeat;
            public AlarmTimerCallback Callback;
            public string Name;
        }

        internal readonly List<Alarm> mAlarms = new List<Alarm>();
        private long mNextId = 1;

        /// <summary>
        /// Type and owner are ignored here, so a DeleteOnReset alarm is kept just like a
        /// NeverPersisted one and no alarm goes with its owner; in the game these decide when an
        /// alarm is dropped.
        /// </summary>
        public AlarmHandle AddAlarm(float time, TimeUnit unit, AlarmTimerCallback callback, string name, AlarmType type, object owner)
        {
            return Add(SimClock.ConvertToTicks(time, unit), 0, callback, name);
        }

        public AlarmHandle AddAlarmRepeating(float time, TimeUnit unit, AlarmTimerCallback callback, float repeat, TimeUnit repeatUnit, string name, AlarmType type, object owner)
        {
            return Add(SimClock.ConvertToTicks(time, unit), Math.Max(1L, SimClock.ConvertToTicks(repeat, repeatUnit)), callback, name);
        }

        private AlarmHandle Add(long delay, long repeat, AlarmTimerCallback callback, string name)
        {
            Alarm alarm = new Alarm { Id = mNextId++, Due = GameClock.Now + Math.Max(0L, delay), Repeat = repeat, Callback = callback, Name = name };
            mAlarms.Add(alarm);
            return new AlarmHandle(alarm.Id);
        }

        public void RemoveAlarm(AlarmHandle handle) { mAlarms.RemoveAll(a => a.Id == handle.mId); }

        /// <summary>The names of the alarms that are waiting (the game program and tests read them).</summary>
        public List<string> AlarmNames() { return mAlarms.ConvertAll(a => a.Name); }

        /// <summary>Fires the earliest alarm due by the given time, with the clock at its own due time; alarms due at the
        /// same time fire in the order they were set for it (a repeating one is set again each time it fires).</summary>
        internal bool FireDue(long until)
        {
            Alarm due = null;
            foreach (Alarm a in mAlarms) if (a.Due <= until && (due == null || a.Due < due.Due)) due = a;
            if (due == null) return false;
            if (due.Due > GameClock.Now) GameClock.Now = due.Due;
            mAlarms.Remove(due);
            if (due.Repeat > 0) { due.Due += due.Repeat; mAlarms.Add(due); }
            GameHost.Guard("alarm " + due.Name, () => due.Callback());
            return true;
        }
    }

    [Flags]
    public enum DaysOfTheWeek { None = 0, Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, All = 127 }
}

namespace Sims3.StandIn
{
    using Sims3.Gameplay.Utilities;
    using Sims3.Gameplay.Actors;

    /// <summary>The stand-in's time engine: alarms, tasks and the sims' queued interactions run as time passes.</summary>
    public static class GameClock
    {
        public const long TicksPerMinute = 10;
        public const long TicksPerDay = TicksPerMinute * 60 * 24;
        public static long Now;

        private static readonly List<KeyValuePair<ObjectGuid, Task>> sTasks = new List<KeyValuePair<ObjectGuid, Task>>();
        private static ulong sNextTask = 1;
        private static int sDepth;
        private static long sSleepBudget;
        /// <summary>Real milliseconds a game minute takes (the game's speed); 0: game time passes as fast as it can.</summary>
        public static int RealMillisecondsPerMinute;

        internal static ObjectGuid AddTask(Task task)
        {
            ObjectGuid id = new ObjectGuid(0xF000000000000000UL + sNextTask++);
            task.ObjectId = id;
            sTasks.Add(new KeyValuePair<ObjectGuid, Task>(id, task));
            return id;
        }

        internal static void RemoveTask(ObjectGuid id) { sTasks.RemoveAll(t => t.Key == id); }

        /// <summary>How much game time running script may sleep away before it is reset (no run hangs).</summary>
        public static void AllowSleep(long ticks) { sSleepBudget = ticks; }

        public static void Reset() { Fiber.KillAll(); Now = 0; sTasks.Clear(); AlarmManager.Global.mAlarms.Clear(); sDepth = 0; }

        /// <summary>Game time passes: each alarm runs at its own due time, tasks and the sims' interactions minute by
        /// minute; it stops early once <paramref name="done"/> holds after a step.</summary>
        public static void Advance(long ticks, Func<bool> done = null)
        {
            long end = Now + ticks;
            sSleepBudget = ticks + 3 * TicksPerDay;
            RunDue(Now);
            while (Now < end && (done == null || !done()))
            {
                long to = Math.Min(end, Now + TicksPerMinute);
                Pace(to - Now);
                RunDue(to);
            }
        }

        private static void Pace(long ticks) { if (RealMillisecondsPerMinute > 0 && ticks > 0) System.Threading.Thread.Sleep((int)(ticks * RealMillisecondsPerMinute / TicksPerMinute)); }

        /// <summary>Script sleeping inside a running interaction or task: time passes and other work runs meanwhile.</summary>
        internal static void Sleep(uint ticks)
        {
            long step = Math.Max(1L, ticks);
            if (Fiber.Current != null) { Fiber.Current.Sleep(step); return; }
            sSleepBudget -= step;
            if (sSleepBudget < 0) throw new ResetException();
            Pace(step);
            if (sDepth < 6) RunDue(Now + step); else Now += step;
        }

        /// <summary>Time passes up to <paramref name="until"/>: the alarms due by then, then the tasks and the queues.</summary>
        private static void RunDue(long until)
        {
            sDepth++;
            try
            {
                int guard = 0;
                while (AlarmManager.Global.FireDue(until) && guard++ < 10000) { }
                if (Now < until) Now = until;
                if (sTasks.Count > 0)
                {
                    KeyValuePair<ObjectGuid, Task>[] tasks = sTasks.ToArray();
                    sTasks.Clear();
                    foreach (KeyValuePair<ObjectGuid, Task> t in tasks) GameHost.Guard("task", () => t.Value.Simulate());
                }
                foreach (Sim sim in GameWorld.Sims())
                    sim.InteractionQueue.RunNext();
            }
            finally { sDepth--; }
        }
    }

    /// <summary>The line of script a started interaction runs on (the game's simulator gives each its own): it runs while
    /// the clock lets it, sleeps until its game time comes, and the clock runs the other sims' ones meanwhile.</summary>
    internal sealed class Fiber
    {
        [ThreadStatic] internal static Fiber Current;
        private static readonly List<Fiber> sAll = new List<Fiber>();
        private readonly System.Threading.SemaphoreSlim mGo = new System.Threading.SemaphoreSlim(0), mBack = new System.Threading.SemaphoreSlim(0);
        private bool mKilled;
        internal long WakeAt;
        internal bool Done;

        internal Fiber(Action body)
        {
            sAll.Add(this);
            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                Current = this;
                mGo.Wait();
                try { if (!mKilled) body(); }
                catch (ResetException) { }
                catch (Exception e) { GameHost.ScriptError("fiber", e); }
                finally { Done = true; mBack.Release(); }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>Lets the fiber run until it sleeps or ends.</summary>
        internal void Resume()
        {
            if (Done) return;
            mGo.Release();
            if (!mBack.Wait(mKilled ? 5000 : System.Threading.Timeout.Infinite)) Done = true;
            if (Done) sAll.Remove(this);
        }

        /// <summary>Inside the fiber: waits until the game time has passed (a stopped fiber unwinds instead).</summary>
        internal void Sleep(long ticks)
        {
            if (mKilled) throw new ResetException();
            WakeAt = GameClock.Now + ticks;
            mBack.Release();
            mGo.Wait();
            if (mKilled) throw new ResetException();
        }

        /// <summary>Stops the fiber: its script unwinds as on a reset (cleanups run).</summary>
        internal void Kill() { mKilled = true; Resume(); }

        internal static void KillAll() { foreach (Fiber f in sAll.ToArray()) f.Kill(); sAll.Clear(); }
    }
}
