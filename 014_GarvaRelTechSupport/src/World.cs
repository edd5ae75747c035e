using System;
using System.Reflection;
using GarvaRel.Modules;

namespace GarvaRel.TechSupport {
    /// <summary>
    /// The game's current world: GameController.Instance with its save manager and player data. Two
    /// worlds are the same only while all three are the same objects and the root is alive.
    /// </summary>
    sealed class World {
        internal readonly object Root, Save, Player;
        World(object root) { Root = root; Save = Raw.Get(root, "saveManager"); Player = Raw.Get(root, "sPlayer"); }
        internal static World Take() { object root = Raw.Static("GameController", "Instance"); return Raw.Alive(root) ? new World(root) : null; }
        internal bool Same(World w) => w != null && w.Root == Root && w.Save == Save && w.Player == Player && Raw.Alive(Root);
    }
    /// <summary>
    /// Member reads by name (field, else property, walking up the declaring types). A missing member
    /// throws, so a changed game fails instead of reading null.
    /// </summary>
    static class Raw {
        const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static object Read(Type t, object owner, string name, BindingFlags flags) {
            for (; t != null; t = t.BaseType) { var f = t.GetField(name, flags); if (f != null) return f.GetValue(owner); var p = t.GetProperty(name, flags); if (p != null) return p.GetValue(owner, null); }
            throw new MissingMemberException(name);
        }
        internal static object Static(string type, string name) => Read(NativeContract.Game.GetType(type, true), null, name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        internal static object Get(object owner, string name) => owner == null ? null : Read(owner.GetType(), owner, name, Instance);
        internal static bool Flag(object owner, string name) => Get(owner, name) is bool b && b;
        /// <summary>A Unity object is alive until destroyed (Unity's own equality); any other object while not null.</summary>
        internal static bool Alive(object o) => o is UnityEngine.Object u ? u != null : o != null;
        /// <summary>The object's type is the game's own type of that full name.</summary>
        internal static bool Typed(object o, string type) => o != null && o.GetType().FullName == type && o.GetType().Assembly == NativeContract.Game;
        internal static void Set(object owner, string name, object value) {
            for (Type t = owner.GetType(); t != null; t = t.BaseType) { var f = t.GetField(name, Instance); if (f != null) { f.SetValue(owner, value); return; } }
            throw new MissingMemberException(name);
        }
    }
    /// <summary>
    /// The money action on the player's data (fMoney). Money is compared bit for bit, so a write is
    /// confirmed only when the stored float is exactly the one written.
    /// </summary>
    static class ActionOwner {
        internal const double MaxMoney = 1000000000;
        internal static bool Bits(float a, float b) => BitConverter.ToInt32(BitConverter.GetBytes(a), 0) == BitConverter.ToInt32(BitConverter.GetBytes(b), 0);
        internal static double Money(object player, Request q) {
            float after = (float)EngineBridge.Change((float)Raw.Get(player, "fMoney"), q, 0, MaxMoney);
            Raw.Set(player, "fMoney", after);
            if (!Bits((float)Raw.Get(player, "fMoney"), after)) throw new InvalidOperationException("Money write not confirmed.");
            return after;
        }
    }
}
