using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace GarvaRel.EndlessSpace2
{
    /// <summary>
    /// The per-route state machine over the hooked methods. Game creation and loading (CreateGame
    /// and its iterators, the launch states) open a wave in the current session and keep it busy
    /// while any of their calls is open; the wave completes once Game.Launch reached its end
    /// (0x237) and every subtree closed. Each SessionManager.LateUpdate is a frame: it is normal
    /// when the session, server and client updates inside it ended normally, and a normal frame
    /// after completion makes the wave live (then Plugin.Pump runs). An ArchiveJob is a save of the
    /// wave: AI save requests are its producers, Run its writer (archive closed, moved 0x12E,
    /// normal end 0x17D). Messages from another Steam id retire the wave (Plugin.CheckIngress).
    /// Anything out of order, off the game thread or failing retires the wave.
    /// </summary>
    internal static class SourceGraph
    {
        internal sealed class Scope
        {
            internal int Id; internal object Instance; internal object[] Args; internal Scope Parent;
            internal Authority.Wave Wave; internal Authority.Frame Frame; internal Authority.Save Save;
            internal object Returned; internal bool ReturnTrue, Failed, Subtree;
            internal readonly List<int> Marks = new List<int>();
        }
        const int CreateGame = 0x2048, SessionOpen = 0x2A59, LateUpdate = 0x2A85, SessionUpdate = 0xEE01, ServerUpdate = 0xEBCD, ClientUpdate = 0xE9D1,
            Register = 0x20F7, SetActive = 0x20F8, Launch = 0x11FB8, SaveGame = 0x7CA8, Job = 0x34D4, JobProviders = 0x34E0, JobRun = 0x34E2,
            Request = 0x50E, RequestProcess = 0x510, ArchiveOpen = 0x62, ArchiveTryGet = 0x66, ArchiveDispose = 0x67, ArchiveDisposing = 0x69;
        static readonly int[] Subtrees = { CreateGame, 0x3DD2, 0x3DD8, 0x12001, 0x12006, 0x11FC4, 0x11FCC, Launch, 0xEC76, 0xEA8C, 0xEC78, 0xEA8E };
        static readonly int[] Creations = { 0x3DD2, 0x3DD8, 0x12001 };
        static readonly int[] Ingresses = { 0x281C, 0xEBD2, 0x2823, 0xEBD9 };
        static readonly int[] Producers = { 0x555, 0x4C8, 0x50C };
        internal static readonly Authority Authority = new Authority();
        internal static object Repository, Controller, Session, OpeningSession, Manager;
        [ThreadStatic] internal static Scope Head;
        static Authority.Wave launched;
        static readonly Dictionary<object, Authority.Save> Requests = new Dictionary<object, Authority.Save>(ReferenceComparer.Instance);

        static bool Is(int[] ids, int id) { return Array.IndexOf(ids, id) >= 0; }
        static void Fail(Authority.Wave w) { Authority.Retire(w); if (w != null && w == Authority.Active) Plugin.SourceChanged(); }
        static Authority.Save SaveOf(object job) { Authority.Wave w = Authority.Active; Authority.Save s; return job != null && w != null && w.Saves.TryGetValue(job, out s) ? s : null; }
        /// <summary>Saves run their archive work on other threads; everything else belongs to the game thread.</summary>
        static bool Anywhere(int id) { return id == JobRun || id == JobProviders || id == ArchiveOpen || id == ArchiveTryGet || id == ArchiveDispose || id == ArchiveDisposing || id == 0x7CA3; }

        internal static Scope Enter(int id, object instance, object[] args)
        {
            Scope s = new Scope { Id = id, Instance = instance, Args = args, Parent = Head, Wave = Authority.Active };
            if (!Plugin.OnThread && !Anywhere(id)) { Fail(Authority.Active); s.Failed = true; return s; }
            if (s.Parent != null) { s.Frame = s.Parent.Frame; s.Save = s.Parent.Save; }
            if (id == CreateGame) { s.Wave = Authority.Birth(Session, instance, Thread.CurrentThread.ManagedThreadId); launched = null; Plugin.SourceChanged(); }
            // GameManager's creation iterators belong to the wave only when their $this is its GameManager.
            if (Is(Creations, id) && s.Wave != null && Raw.Parent(instance) != s.Wave.Game) Fail(s.Wave);
            if (Is(Subtrees, id) && Authority.Identity(s.Wave)) { lock (Authority.Fence) s.Wave.OpenSubtrees++; s.Subtree = true; }
            // Only a single-player session (the first SessionMode) may open.
            if (id == SessionOpen) { OpeningSession = instance; if (Raw.Ordinal(args[0]) != 0) Fail(Authority.Active); }
            if (id == LateUpdate) { Manager = instance; s.Frame = Authority.FrameBirth(instance, Raw.Auto(instance, "Session")); }
            if (Is(Ingresses, id)) Plugin.CheckIngress(s, instance);
            if (id == Register || id == SetActive) Repository = instance;
            if (id == SaveGame) Plugin.Busy();
            if (id == Job) { Plugin.Busy(); s.Save = Authority.SaveBirth(Authority.Active, instance, args[0] as string); if (s.Save == null) Fail(Authority.Active); }
            if (id == JobRun || id == JobProviders) s.Save = SaveOf(instance);
            if (Is(Producers, id)) { s.Save = SaveOf(args[0]); Authority.SaveProducerEnter(s.Save); }
            if (id == Request) { Authority.Save save = SaveOf(args[0]); Requests[instance] = save; Authority.SaveProducerEnter(save); }
            Head = s; return s;
        }

        /// <summary>An IL witness: it belongs to the innermost open call of that method on that instance.</summary>
        internal static void Mark(int id, int offset, object instance)
        {
            Scope s = Head;
            if (s == null || s.Id != id || s.Instance != instance) { Fail(s == null ? Authority.Active : s.Wave); return; }
            s.Marks.Add(offset);
        }

        /// <summary>True when a normal frame made the wave live: the caller pumps then.</summary>
        internal static bool Leave(Scope s, Exception error, object[] args)
        {
            if (Head != s) { Head = null; Fail(s.Wave); return false; }
            Head = s.Parent;
            bool normal = error == null && !s.Failed; Authority.Wave w = s.Wave;
            if (s.Subtree) lock (Authority.Fence) w.OpenSubtrees--;
            if (!normal && (s.Subtree || s.Frame != null && s.Id == LateUpdate)) { if (s.Frame != null) s.Frame.Failed = true; Fail(w); return false; }
            if (s.Id == SessionOpen) { if (normal && s.Marks.Contains(0x2FD)) Session = s.Instance; else Fail(Authority.Active); OpeningSession = null; }
            if (s.Id == SetActive && normal) Controller = args[0];
            if (s.Id == Launch && s.Marks.Contains(0x237) && Authority.Identity(w)) launched = w;
            if (s.Subtree && launched == w && w.OpenSubtrees == 0 && w.Completion == 0 && Authority.CompleteBirth(w)) lock (Authority.Fence) w.PumpOwner = Manager;
            if (s.Frame != null && normal)
            {
                if (s.Id == SessionUpdate) s.Frame.SessionNormal = true;
                if (s.Id == ServerUpdate) s.Frame.ServerNormal = true;
                if (s.Id == ClientUpdate) s.Frame.ClientNormal = true;
                if (s.Id == LateUpdate) return Authority.FrameNormal(s.Frame, s.Instance, Raw.Auto(s.Instance, "Session"));
            }
            if (s.Id == ArchiveOpen && s.Save != null && s.Save.Archive == null) s.Save.Archive = s.Returned;
            if (s.Id == ArchiveDisposing && s.Save != null && s.Instance == s.Save.Archive && normal && s.Marks.Contains(0x13)) s.Save.ZipClosed = true;
            if (Is(Producers, s.Id)) Authority.SaveProducerLeave(s.Save, error);
            if (s.Id == RequestProcess) { Authority.Save save; if (Requests.TryGetValue(s.Instance, out save)) { Requests.Remove(s.Instance); Authority.SaveProducerLeave(save, error); } }
            if (s.Id == JobRun && s.Save != null)
            {
                Authority.SaveWriterEnd(s.Save, s.Save.ZipClosed, s.Marks.Contains(0x12E), s.Marks.Contains(0x17D), error);
                Authority.NewSuccessfulSaveMaySupersedeFailure(s.Save.Wave, s.Save);
            }
            return false;
        }

        /// <summary>A message from any Steam id but the local one (or a zero id) retires the wave.</summary>
        internal static void Ingress(object session, ulong local, ulong remote)
        {
            Authority.Wave w = Authority.Active;
            Authority.Ingress(w, local == 0 || remote == 0 || remote != local);
            if (w != null && !Authority.Identity(w)) Plugin.SourceChanged();
        }
    }

    /// <summary>
    /// The player's own empire in the active wave: the active player controller's Empire, its
    /// SimulationObject (the one property of the type TryTransferResources takes) and its treasury
    /// agency (GetAgency of the type that declares TryTransferResources).
    /// </summary>
    internal sealed class World
    {
        internal Authority.Wave Wave; internal object Controller, Simulation, Treasury;
        internal static World Take(Authority authority, object repository)
        {
            Authority.Wave w = authority.Active; object controller = SourceGraph.Controller;
            if (w == null || repository == null || controller == null || repository != SourceGraph.Repository) return null;
            MethodBase transfer = NativeHooks.Method(0x4645);
            object empire = Value(controller, "Empire"); if (empire == null) return null;
            object simulation = null;
            foreach (PropertyInfo p in empire.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)) if (p.PropertyType == transfer.GetParameters()[0].ParameterType && p.GetIndexParameters().Length == 0) { if (simulation != null) return null; simulation = p.GetValue(empire, null); }
            MethodInfo agency = empire.GetType().GetMethod("GetAgency", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            object treasury = agency == null || !agency.IsGenericMethodDefinition ? null : agency.MakeGenericMethod(transfer.DeclaringType).Invoke(empire, null);
            if (simulation == null || treasury == null) return null;
            return new World { Wave = w, Controller = controller, Simulation = simulation, Treasury = treasury };
        }
        static object Value(object owner, string name) { PropertyInfo p = owner.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public); return p == null ? null : p.GetValue(owner, null); }
        internal bool Same(World other) { return other != null && other.Wave == Wave && other.Controller == Controller && other.Simulation == Simulation && other.Treasury == Treasury; }
        internal bool PrimitiveCurrent() { return SourceGraph.Authority.Identity(Wave) && Same(Take(SourceGraph.Authority, SourceGraph.Repository)); }
    }
}
