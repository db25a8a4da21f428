// Stand-in for the Unity engine's events and event system: UnityEvent with listeners that really run, and the current EventSystem with its selected object.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction a in m_listeners.ToArray()) a();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> a in m_listeners.ToArray()) a(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();

        // The most recently enabled event system.
        public static EventSystem current
        {
            get
            {
                for (int i = s_systems.Count - 1; i >= 0; i--)
                    if (IsAlive(s_systems[i])) return s_systems[i];
                return null;
            }
            set
            {
                s_systems.Remove(value);
                if (value is not null) s_systems.Add(value);
            }
        }

        /// <summary>
        /// Nothing in this stub ever assigns this property, so it always stays null. Unity's
        /// EventSystem changes it through SetSelectedGameObject.
        /// </summary>
        public GameObject currentSelectedGameObject { get; private set; }

        protected virtual void OnEnable() => current = this;
        protected virtual void OnDisable() => s_systems.Remove(this);
    }
}
