// Stand-in for the Unity engine (UnityEngine.Events): UnityEvent with runtime listeners and
// persistent calls (the calls a prefab wires in the editor; here added with AddPersistentCall).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>The persistent calls of an event; the mod clears them by reflection.</summary>
    public class PersistentCallGroup
    {
        internal readonly List<UnityAction> m_Calls = new List<UnityAction>();

        public void Clear() { m_Calls.Clear(); }
    }

    public abstract class UnityEventBase
    {
        private PersistentCallGroup m_PersistentCalls = new PersistentCallGroup();
        internal readonly List<UnityAction> m_RuntimeCalls = new List<UnityAction>();

        /// <summary>Removes the runtime listeners only; persistent calls stay.</summary>
        public void RemoveAllListeners() { m_RuntimeCalls.Clear(); }

        /// <summary>Persistent calls first, then runtime listeners, as Unity does. Copies the lists,
        /// so a call may add or remove listeners.</summary>
        internal void InvokeAll()
        {
            foreach (var call in m_PersistentCalls.m_Calls.ToArray()) call();
            foreach (var call in m_RuntimeCalls.ToArray()) call();
        }

        /// <summary>Stand-in helper: wires a call as a prefab's editor setup would (a persistent call).</summary>
        public void AddPersistentCall(UnityAction call) { m_PersistentCalls.m_Calls.Add(call); }

        /// <summary>Copy for Object.Instantiate: persistent calls are copied, runtime listeners are not.</summary>
        internal void CopyPersistentFrom(UnityEventBase source)
        {
            m_PersistentCalls.m_Calls.AddRange(source.m_PersistentCalls.m_Calls);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { m_RuntimeCalls.Add(call); }

        public void Invoke() { InvokeAll(); }
    }
}
