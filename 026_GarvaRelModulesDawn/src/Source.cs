using System;
using System.Threading;

namespace GarvaRel.Modules.Dawn {
    /// <summary>
    /// One call of a hooked method, from its prefix to its finalizer.
    /// </summary>
    internal sealed class Frame {
        internal int Token;
        internal object Owner, Result;
        internal Frame Parent;
        /// <summary>
        /// The last Mark of this call: -1 once a ret was reached, -2 until any mark.
        /// </summary>
        internal int Offset = -2;
    }
    internal static class World {
        /// <summary>
        /// The first instance seen on token 100668476 on the game thread.
        /// </summary>
        internal static object Host;
    }
    /// <summary>
    /// Keeps the hooked calls of each thread as a stack of frames.
    /// </summary>
    internal static class Source {
        internal const int HostToken = 100668476;
        [ThreadStatic] internal static Frame Head;
        internal static bool ThreadOK { get { return Thread.CurrentThread.ManagedThreadId == Plugin.MainThread; } }
        internal static Frame Enter(int token, object instance, object[] args) {
            var frame = new Frame { Token = token, Owner = instance, Parent = Head };
            Head = frame; return frame;
        }
        /// <summary>
        /// Pops the frame. True (pump) only when the host's own call on the game thread reached a
        /// ret without an exception and no other host call encloses it.
        /// </summary>
        internal static bool Leave(Frame frame, object result, Exception exception) {
            if (frame == null) return false;
            if (Head == frame) Head = frame.Parent;
            if (exception != null || frame.Token != HostToken || frame.Offset != -1 || !ThreadOK || World.Host == null || !ReferenceEquals(frame.Owner, World.Host)) return false;
            for (var p = frame.Parent; p != null; p = p.Parent) if (p.Token == HostToken) return false;
            return true;
        }
        internal static void Mark(int token, int offset) { if (Head != null && Head.Token == token) Head.Offset = offset; }
        /// <summary>
        /// The hooks report the delegates created in their targets; no effect of this part uses them.
        /// </summary>
        internal static void DelegateBorn(object value) { }
        /// <summary>
        /// The game's version result is left as it is.
        /// </summary>
        internal static bool Version(bool value) { return value; }
    }
}
