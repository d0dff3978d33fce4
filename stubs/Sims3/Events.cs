// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// The event tracker: listeners get the events sent by the game and by the mod.
using System;
using System.Collections.Generic;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Interfaces;
using Sims3.StandIn;

namespace Sims3.Gameplay.EventSystem
{
    public enum EventTypeId
    {
        kSimInstantiated, kSimAgeTransition, kRestoredGhost, kSimDied, kSimCreated, kResurrected, kResurrectedSim, kNewBabyBorn,
        kMovedHouses, kEventSimSelected, kCreatedSim, kAdoptedChild, kSimDescriptionDisposed, kRakedLeaves = 1161
    }

    public enum ListenerAction { Keep, Remove }

    public delegate ListenerAction ProcessEventDelegate(Event e);

    public class Event
    {
        public Event(EventTypeId id, IActor actor, IGameObject target) { Id = id; Actor = actor; TargetObject = target; }
        public EventTypeId Id { get; private set; }
        public IActor Actor { get; private set; }
        public IGameObject TargetObject { get; private set; }
    }

    public class SimDescriptionEvent : Event
    {
        public SimDescriptionEvent(EventTypeId id, SimDescription description)
            : base(id, description == null ? null : description.CreatedSim, null) { SimDescription = description; }
        public SimDescription SimDescription { get; private set; }
    }

    public class EventListener
    {
        internal EventTypeId mId;
        internal ProcessEventDelegate mCallback;
    }

    public static class EventTracker
    {
        private static readonly List<EventListener> sListeners = new List<EventListener>();

        public static EventListener AddListener(EventTypeId id, ProcessEventDelegate callback)
        {
            EventListener listener = new EventListener { mId = id, mCallback = callback };
            sListeners.Add(listener);
            return listener;
        }

        public static void RemoveListener(EventListener listener) { sListeners.Remove(listener); }

        public static int ListenerCount(EventTypeId id) { return sListeners.FindAll(l => l.mId == id).Count; }

        public static void SendEvent(EventTypeId id, IActor actor) { SendEvent(new Event(id, actor, null)); }
        public static void SendEvent(EventTypeId id, IActor actor, IGameObject target) { SendEvent(new Event(id, actor, target)); }

        public static void SendEvent(Event e)
        {
            foreach (EventListener listener in sListeners.ToArray())
            {
                if (listener.mId != e.Id || !sListeners.Contains(listener)) continue;
                ListenerAction result = ListenerAction.Keep;
                GameHost.Guard("event " + e.Id, () => { result = listener.mCallback(e); });
                if (result == ListenerAction.Remove) sListeners.Remove(listener);
            }
        }

        /// <summary>The world ends (world quit): its listeners go with it.</summary>
        public static void Clear() { sListeners.Clear(); }
    }
}
