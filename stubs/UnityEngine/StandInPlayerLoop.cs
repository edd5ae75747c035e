// The stand-in's engine loop: there is no such class in Unity. It keeps the live objects, sends the
// MonoBehaviour messages in Unity's order and destroys objects, so a host can drive the parts
// outside the game. RunFrame and Shutdown are public for such a host; the rest serves the other
// stand-in classes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class StandInPlayerLoop
    {
        private static readonly object s_Gate = new object();
        private static readonly List<Object> s_Live = new List<Object>();
        private static readonly List<Object> s_PendingDestroy = new List<Object>();
        private static readonly HashSet<Object> s_Destroying = new HashSet<Object>(ReferenceComparer.Instance);
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_Messages = new ConcurrentDictionary<(Type, string), MethodInfo>();
        private static long s_LastHandle;

        /// <summary>
        /// One frame: Time.frameCount advances; every live, active and enabled MonoBehaviour gets Start
        /// once (before its first Update), then Update, then LateUpdate; then the objects passed to
        /// Object.Destroy are destroyed. An exception from a message is logged and the frame goes on.
        /// </summary>
        public static void RunFrame()
        {
            Time.BeginFrame();
            List<MonoBehaviour> behaviours = Behaviours();
            foreach (MonoBehaviour m in behaviours)
                if (Running(m) && !m.m_Started) { m.m_Started = true; Send(m, "Start"); }
            foreach (MonoBehaviour m in behaviours)
                if (Running(m) && m.m_Started) Send(m, "Update");
            foreach (MonoBehaviour m in behaviours)
                if (Running(m) && m.m_Started) Send(m, "LateUpdate");
            FlushDestroyed();
        }

        /// <summary>
        /// The end of the program: the pending destroys, then every live GameObject with its components
        /// (OnDisable, OnDestroy), then any other live object.
        /// </summary>
        public static void Shutdown()
        {
            FlushDestroyed();
            foreach (Object o in Snapshot()) if (o is GameObject) DestroyNow(o);
            foreach (Object o in Snapshot()) DestroyNow(o);
        }

        internal static IntPtr Register(Object o)
        {
            lock (s_Gate) s_Live.Add(o);
            return (IntPtr)Interlocked.Increment(ref s_LastHandle);
        }

        internal static Object[] Find(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            var found = new List<Object>();
            foreach (Object o in Snapshot())
            {
                if (!o.IsAlive || !type.IsInstanceOfType(o)) continue;
                if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                found.Add(o);
            }
            return found.ToArray();
        }

        internal static void Added(MonoBehaviour m) { Sync(m); }

        internal static void ActiveChanged(MonoBehaviour m) { Sync(m); }

        internal static void EnabledChanged(MonoBehaviour m) { Sync(m); }

        internal static void DestroyLater(Object o)
        {
            if (ReferenceEquals(o, null) || !o.IsAlive) return;
            lock (s_Gate) if (!s_PendingDestroy.Exists(x => ReferenceEquals(x, o))) s_PendingDestroy.Add(o);
        }

        /// <summary>Awake the first time the GameObject is active; OnEnable / OnDisable as active-and-enabled changes.</summary>
        static void Sync(MonoBehaviour m)
        {
            if (!m.IsAlive || m.gameObject == null) return;
            bool active = m.gameObject.activeInHierarchy;
            if (active && !m.m_Awoken) { m.m_Awoken = true; Send(m, "Awake"); }
            bool want = m.IsAlive && m.enabled && m.gameObject.activeInHierarchy;
            if (want && !m.m_OnEnableSent) { m.m_OnEnableSent = true; Send(m, "OnEnable"); }
            else if (!want && m.m_OnEnableSent) { m.m_OnEnableSent = false; Send(m, "OnDisable"); }
        }

        static bool Running(MonoBehaviour m) { return m.IsAlive && m.m_OnEnableSent; }

        static void FlushDestroyed()
        {
            while (true)
            {
                Object[] pending;
                lock (s_Gate) { pending = s_PendingDestroy.ToArray(); s_PendingDestroy.Clear(); }
                if (pending.Length == 0) return;
                foreach (Object o in pending) DestroyNow(o);
            }
        }

        static void DestroyNow(Object o)
        {
            if (ReferenceEquals(o, null) || !o.IsAlive) return;
            lock (s_Gate) if (!s_Destroying.Add(o)) return;
            try
            {
                if (o is GameObject g)
                    foreach (Component c in g.Components()) DestroyNow(c);
                else if (o is MonoBehaviour m)
                {
                    if (m.m_OnEnableSent) { m.m_OnEnableSent = false; Send(m, "OnDisable"); }
                    if (m.m_Awoken) Send(m, "OnDestroy");
                }
                o.MarkDestroyed();
                if (o is Component component && component.gameObject != null) component.gameObject.Detach(component);
                lock (s_Gate) s_Live.RemoveAll(x => ReferenceEquals(x, o));
            }
            finally { lock (s_Gate) s_Destroying.Remove(o); }
        }

        static List<Object> Snapshot() { lock (s_Gate) return new List<Object>(s_Live); }

        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (Object o in Snapshot()) if (o is MonoBehaviour m) list.Add(m);
            return list;
        }

        /// <summary>Finds the message as Unity does: an instance method without parameters, public or private, on the type or a base type.</summary>
        static void Send(MonoBehaviour target, string message)
        {
            MethodInfo method = s_Messages.GetOrAdd((target.GetType(), message), key =>
            {
                for (Type t = key.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo found = t.GetMethod(key.Item2, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (found != null) return found;
                }
                return null;
            });
            if (method == null) return;
            try { method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Object x, Object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(Object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }
}
