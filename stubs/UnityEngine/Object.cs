// Stand-in for Unity's UnityEngine.Object: plain, for running the parts outside the game.
// Every object counts as live from its construction until the stand-in destroys it; while live,
// m_CachedPtr holds a non-zero handle (callers read it by reflection), and Unity's equality holds:
// a destroyed object equals null.
using System;

namespace UnityEngine
{
    public class Object
    {
        private IntPtr m_CachedPtr;
        private string m_Name;

        public Object() { m_CachedPtr = StandInPlayerLoop.Register(this); }

        public string name { get { return m_Name; } set { m_Name = value; } }

        internal bool IsAlive { get { return m_CachedPtr != IntPtr.Zero; } }

        internal void MarkDestroyed() { m_CachedPtr = IntPtr.Zero; }

        /// <summary>Destroys the object at the end of the current frame (StandInPlayerLoop.RunFrame or Shutdown).</summary>
        public static void Destroy(Object obj) { StandInPlayerLoop.DestroyLater(obj); }

        /// <summary>The live objects of the type; components only while their GameObject is active.</summary>
        public static Object[] FindObjectsOfType(Type type) { return StandInPlayerLoop.Find(type); }

        public static T[] FindObjectsOfType<T>() where T : Object { return Array.ConvertAll(StandInPlayerLoop.Find(typeof(T)), o => (T)o); }

        /// <summary>There are no scene loads here, so every object already outlives them.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || !o.IsAlive; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists) { return !IsNull(exists); }

        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }

        public override int GetHashCode() { return base.GetHashCode(); }
    }
}
