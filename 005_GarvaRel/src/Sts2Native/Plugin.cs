/*
 * Lets an external bridge switch on protections against HP loss and energy or star spending, and
 * run one-shot health or energy refills, but only in a standard singleplayer run where this mod is
 * the only loaded mod. Harmony patches and game events update the shared run, node and combat
 * fields under the Fence lock. Each of these updates either raises the birth counter or retires
 * the bridge's pending actions. Frame pumps the bridge on the main thread, and the bridge is given
 * Execute, StopWishes and ProbeMode as callbacks. Execute stores Wish entries for accepted
 * toggles, which the patched loss methods consult through ProjectHp and ProjectCost to zero the
 * amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarvaRel.Access;
using GarvaRel.Modules;
using Godot;
using Environment = System.Environment;
using HarmonyLib;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Multiplayer;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Saves;
using MegaCrit.Sts2.Core.Runs;

namespace GarvaRel.Sts2Native;

/// <summary>
/// The game finds the entry point by the method name given to ModInitializer, so renaming
/// Initialize needs this argument to follow.
/// </summary>
[ModInitializer(nameof(Initialize))]
public static class Plugin
{
    /// <summary>
    /// TryContext and Unavailable compare this against the manifest id of the single loaded mod, so
    /// it must equal the mod's own manifest id or no context is ever produced.
    /// </summary>
    internal const string ModId = "PelvoLor";
    /// <summary>
    /// The one lock for all shared state here, also handed to the bridge as its effect gate.
    /// Methods that already hold it call StopWishes, which locks again; that works because Monitor
    /// locks are reentrant.
    /// </summary>
    internal static readonly object Fence = new();
    /// <summary>
    /// Capability ids sent in every reply; Snapshot clones the array so a reply cannot alter this
    /// copy.
    /// </summary>
    private static readonly string[] Features =
    [
        "health-damage-protect",
        "energy-cost-protect",
        "star-cost-protect",
        "health-fill",
        "energy-fill"
    ];
    /// <summary>
    /// Keyed by feature id with ordinal comparison. An entry means the protection was requested,
    /// but Lease and Snapshot honour it only while its Birth, Run and Ticket still match the
    /// current state.
    /// </summary>
    private static readonly Dictionary<string, Wish> Wishes = new(StringComparer.Ordinal);
    private sealed class Wish
    {
        internal AdmissionTicket Ticket = null!;
        internal RunState Run = null!;
        internal long Birth;
    }
    /// <summary>
    /// Built by TryContext for one check; Saving or Preparing make Lease refuse and make Execute
    /// answer with a busy reply instead of acting.
    /// </summary>
    private sealed class Context
    {
        internal RunState Run = null!;
        internal Player Player = null!;
        internal Creature Creature = null!;
        internal PlayerCombatState Combat = null!;
        internal bool Saving;
        internal bool Preparing;
        internal bool InCombat;
    }
    private static EngineBridge? bridge;
    private static SceneTree? tree;
    private static RunState? run;
    private static NRun? node;
    private static MegaCrit.Sts2.Core.Combat.CombatState? currentCombat;
    /// <summary>
    /// Zero until the first Frame records the thread; until then IsMainThread is false and
    /// TryContext fails.
    /// </summary>
    private static int mainThread;
    /// <summary>
    /// Nesting count of RunManager.ToSave calls, raised in BeginSnapshot and lowered in
    /// EndSnapshot.
    /// </summary>
    private static int saveDepth;
    /// <summary>
    /// Raised on run start, node replacement and run retirement, so any Wish made under an older
    /// value is dropped on its next check.
    /// </summary>
    private static long birth;
    private static bool installed;
    private static bool ended;
    /// <summary>
    /// Ownership result of the previous frame, used to detect the change from not owned to owned.
    /// </summary>
    private static bool previousOwned;
    /// <summary>
    /// Does nothing if already installed, if SourceBindings.Verify fails, or if the main loop is
    /// not a SceneTree. The installed flag and the frame hook are set only after patching, event
    /// subscription and bridge creation succeed. Any exception clears installed and disposes the
    /// bridge.
    /// </summary>
    public static void Initialize()
    {
        if (installed || !SourceBindings.Verify()) return;
        if (Engine.GetMainLoop() is not SceneTree installedTree) return;
        try
        {
            new Harmony("lanrenix.sts2.own-singleplayer")
                .PatchAll(typeof(Plugin).Assembly);
            RunManager.Instance.RunStarted += RunStarted;
            RunManager.Instance.RoomExited += RoomExited;
            MegaCrit.Sts2.Core.Combat.CombatManager.Instance.CombatSetUp += CombatSetUp;
            MegaCrit.Sts2.Core.Combat.CombatManager.Instance.CombatEnded += CombatEnded;
            bridge = new EngineBridge("slaythespire2", Execute, StopWishes, ProbeMode,
                guardedAdmission: true, effectGate: Fence);
            bridge.ManagedDisarm = ManagedDisarm;
            // Marks the bridge ready for the admission epoch it currently reports.
            bridge.TryMarkReady(bridge.AdmissionEpoch);
            tree = installedTree;
            installed = true;
            installedTree.ProcessFrame += Frame;
            // Shutdown takes the lock, clears wishes and disposes the bridge when the process
            // exits.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
        }
        catch
        {
            installed = false;
            bridge?.Dispose();
            bridge = null;
        }
    }
    private static void Shutdown()
    {
        lock (Fence)
        {
            installed = false;
            StopWishes();
            bridge?.Dispose();
            bridge = null;
        }
    }
    private static bool IsMainThread =>
        mainThread != 0 && Environment.CurrentManagedThreadId == mainThread;
    /// <summary>
    /// Runs every frame. The first call records its thread as the main thread, and later calls on
    /// other threads return at once.
    /// </summary>
    private static void Frame()
    {
        if (!installed) return;
        if (mainThread == 0) mainThread = Environment.CurrentManagedThreadId;
        if (!IsMainThread) return;
        lock (Fence)
        {
            // When the session becomes usable, for example on the first frame inside a valid run,
            // the bridge session is invalidated so nothing admitted before that point carries
            // over.
            var ownedNow = TryContext(out _);
            if (ownedNow && !previousOwned) bridge?.InvalidateSession();
            previousOwned = ownedNow;
            bridge?.Pump();
        }
    }
    /// <summary>
    /// Handler for a new run: adopts its state and forgets the node until NRun.Create reports one.
    /// It raises birth, keeps the combat only if it belongs to this run, and clears wishes, the
    /// session and pending actions.
    /// </summary>
    private static void RunStarted(RunState state)
    {
        lock (Fence)
        {
            run = state;
            node = null;
            ended = false;
            birth++;
            if (currentCombat?.RunState != state) currentCombat = null;
            StopWishes();
            bridge?.InvalidateSession();
            bridge?.RetireActions();
        }
    }
    /// <summary>
    /// Called from the NRun.Create postfix. It ignores nodes made for any run other than the
    /// current one. Replacing an existing node with a different one counts as a new birth and
    /// clears wishes and the session.
    /// </summary>
    internal static void NodeCreated(RunState state, NRun created)
    {
        lock (Fence)
        {
            if (!ReferenceEquals(run, state)) return;
            if (node != null && !ReferenceEquals(node, created))
            {
                birth++;
                StopWishes();
                bridge?.InvalidateSession();
            }
            node = created;
            bridge?.RetireActions();
        }
    }
    /// <summary>
    /// Room exits, combat set-up and end, and load start and end only retire pending bridge
    /// actions, so an admitted action cannot land in a changed scene.
    /// </summary>
    private static void RoomExited()
    {
        lock (Fence) bridge?.RetireActions();
    }
    private static void CombatSetUp(MegaCrit.Sts2.Core.Combat.CombatState state)
    {
        lock (Fence) { currentCombat = state; bridge?.RetireActions(); }
    }
    /// <summary>
    /// Clears the combat only when the ending room holds the combat recorded by CombatSetUp; an
    /// unrelated end leaves it alone.
    /// </summary>
    private static void CombatEnded(MegaCrit.Sts2.Core.Rooms.CombatRoom room)
    {
        lock (Fence)
        {
            if (!ReferenceEquals(currentCombat, room.CombatState)) return;
            currentCombat = null;
            bridge?.RetireActions();
        }
    }
    /// <summary>
    /// Called from the CleanUp and OnEnded prefixes. The ended flag makes TryContext fail until the
    /// next RunStarted clears it.
    /// </summary>
    internal static void RetireRun()
    {
        lock (Fence)
        {
            ended = true;
            run = null;
            node = null;
            birth++;
            currentCombat = null;
            StopWishes();
            bridge?.InvalidateSession();
            bridge?.RetireActions();
        }
    }
    internal static void BeginLoad(NetLoadingHandle handle)
    {
        lock (Fence) bridge?.RetireActions();
    }
    internal static void EndLoad(NetLoadingHandle handle)
    {
        lock (Fence) bridge?.RetireActions();
    }
    internal static void BeginSnapshot()
    {
        lock (Fence) { saveDepth++; bridge?.RetireActions(); }
    }
    /// <summary>
    /// Never lets the depth go below zero, so an unmatched end cannot disable the saving check.
    /// </summary>
    internal static void EndSnapshot()
    {
        lock (Fence) if (saveDepth > 0) saveDepth--;
    }
    /// <summary>
    /// The gate for every effect: returns a context only when all the checks below pass, and
    /// returns false on any exception. Each check must keep holding later, because Execute calls
    /// this again before and after it acts.
    /// </summary>
    private static bool TryContext(out Context context)
    {
        context = null!;
        if (!installed || !IsMainThread || ended || run == null || node == null)
            return false;
        try
        {
            var manager = RunManager.Instance;
            // Daily runs are rejected by the DailyTime check, as are runs that are not saved, are
            // cleaning up, are over or were abandoned.
            if (!manager.IsInProgress || !manager.ShouldSave ||
                manager.IsCleaningUp || manager.IsGameOver ||
                manager.IsAbandoned || manager.DailyTime.HasValue)
            {
                return false;
            }
            // Requires the exact singleplayer service type, so a subclass fails as well.
            if (manager.NetService?.GetType() != typeof(NetSingleplayerGameService) ||
                manager.NetService.Type != NetGameType.Singleplayer)
            {
                return false;
            }
            if (run.GameMode != GameMode.Standard || run.Players.Count != 1 ||
                run.CurrentRoom == null)
            {
                return false;
            }
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree() ||
                !node.IsNodeReady() || NRun.Instance != node)
            {
                return false;
            }
            // Taking at most two is enough to tell whether exactly one mod is loaded.
            var loadedMods = ModManager.GetLoadedMods().Take(2).ToArray();
            if (loadedMods.Length != 1 ||
                loadedMods[0].manifest?.id != ModId)
            {
                return false;
            }
            var player = run.Players[0];
            // The local net id, the service id and the run's only player must all agree, and
            // LocalContext must resolve to this same player object.
            if (!LocalContext.NetId.HasValue ||
                player.NetId != manager.NetService.NetId ||
                LocalContext.NetId.Value != player.NetId ||
                !ReferenceEquals(LocalContext.GetMe(run), player) || player.RunState != run)
            {
                return false;
            }
            var creature = player.Creature;
            // Needs HP between 1 and MaxHp; for example, 0 of 80 or 90 of 80 both fail.
            if (!ReferenceEquals(creature.Player, player) ||
                creature.CurrentHp <= 0 || creature.MaxHp <= 0 ||
                creature.CurrentHp > creature.MaxHp)
            {
                return false;
            }
            // Counts as in combat only between start and ending; those transition phases are
            // reported through Preparing instead.
            var inCombat = MegaCrit.Sts2.Core.Combat.CombatManager.Instance.IsInProgress &&
                !MegaCrit.Sts2.Core.Combat.CombatManager.Instance.IsStarting &&
                !MegaCrit.Sts2.Core.Combat.CombatManager.Instance.IsOverOrEnding;
            if (inCombat)
            {
                var combat = creature.CombatState;
                var room = node.CombatRoom;
                // The creature's combat must be the one captured by CombatSetUp, be live, belong
                // to this run and contain only this player.
                if (combat == null || !ReferenceEquals(combat, currentCombat) ||
                    !combat.IsLiveCombat() ||
                    !ReferenceEquals(combat.RunState, run) ||
                    combat.Players.Count != 1 ||
                    !ReferenceEquals(combat.Players[0], player))
                {
                    return false;
                }
                // The combat room node must still exist and show this creature, and the player
                // must have a combat state.
                if (room == null || !GodotObject.IsInstanceValid(room) ||
                    room.GetCreatureNode(creature) == null ||
                    player.PlayerCombatState == null)
                {
                    return false;
                }
            }
            // Outside combat, Combat may be null despite the null-forgiving operator; Snapshot and
            // Execute check InCombat or null before reading it.
            context = new Context
            {
                Run = run,
                Player = player,
                Creature = creature,
                Combat = player.PlayerCombatState!,
                InCombat = inCombat,
                Saving = saveDepth > 0 || SaveManager.Instance.CurrentRunSaveTask is { IsCompleted: false },
                Preparing = ((NetSingleplayerGameService)manager.NetService).IsGameLoading ||
                    MegaCrit.Sts2.Core.Combat.CombatManager.Instance.IsStarting ||
                    MegaCrit.Sts2.Core.Combat.CombatManager.Instance.IsEnding ||
                    MegaCrit.Sts2.Core.Combat.CombatManager.Instance.IsPaused
            };
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Reports SinglePlayer when a context exists; otherwise Unavailable picks the mode that
    /// explains why not.
    /// </summary>
    private static PlayMode ProbeMode()
    {
        if (!TryContext(out _))
            return Unavailable(out _);
        return PlayMode.SinglePlayer;
    }
    /// <summary>
    /// Classifies the failure: a non-singleplayer service gives Online; an unknown service, a daily
    /// or non-standard run, or extra mods give Unknown. Anything else, including an exception-free
    /// but unready state, falls back to Loading with the preparing message.
    /// </summary>
    private static PlayMode Unavailable(out string detail)
    {
        detail = "Einzelspieler-Spielstand wird vorbereitet. / Preparing singleplayer run.";
        if (!installed || !IsMainThread || run == null)
            return PlayMode.Loading;
        try
        {
            var manager = RunManager.Instance;
            var service = manager.NetService;
            if (service != null && service.Type != NetGameType.Singleplayer)
            {
                detail = "Mehrspieler und Wiederholungen werden nicht unterstützt. / Multiplayer and replays are unsupported.";
                return PlayMode.Online;
            }
            if (service != null && service.GetType() != typeof(NetSingleplayerGameService))
            {
                detail = "Unbekannte Spielanbindung. / Unsupported game service.";
                return PlayMode.Unknown;
            }
            if (manager.DailyTime.HasValue || run.GameMode != GameMode.Standard)
            {
                detail = "Nur reguläre Einzelspielerrunden werden unterstützt. / Only standard singleplayer runs are supported.";
                return PlayMode.Unknown;
            }
            var mods = ModManager.GetLoadedMods().Take(2).ToArray();
            if (mods.Length != 1 || mods[0].manifest?.id != ModId)
            {
                detail = "Weitere Spielmods zuerst deaktivieren. / Disable other gameplay mods first.";
                return PlayMode.Unknown;
            }
        }
        catch
        {
            detail = "Spielzustand konnte nicht geprüft werden. / Unable to verify game state.";
            return PlayMode.Unknown;
        }
        return PlayMode.Loading;
    }
    private static void StopWishes()
    {
        lock (Fence) Wishes.Clear();
    }
    /// <summary>
    /// Bridge-side disarm that works without a valid context, so a stop, or a toggle that turns a
    /// protection off, takes effect even when TryContext fails.
    /// </summary>
    internal static void ManagedDisarm(Request request)
    {
        lock (Fence)
        {
            if (request.Type == "stop")
            {
                Wishes.Clear();
                return;
            }
            if (request.Type == "toggle" && !request.Enabled &&
                (request.Id == "health-damage-protect" ||
                 request.Id == "energy-cost-protect" ||
                 request.Id == "star-cost-protect"))
            {
                Wishes.Remove(request.Id);
            }
        }
    }
    /// <summary>
    /// Refuses without removing anything while saving or preparing, so the wish survives. A wish
    /// whose birth, run or ticket is stale is removed; for example, after birth goes from 3 to 4, a
    /// wish stored with 3 is dropped here.
    /// </summary>
    private static bool Lease(string id, Context context)
    {
        if (bridge == null || context.Saving || context.Preparing ||
            !Wishes.TryGetValue(id, out var wish))
        {
            return false;
        }
        if (wish.Birth != birth || !ReferenceEquals(wish.Run, context.Run) ||
            !bridge.IsAdmissionCurrent(wish.Ticket))
        {
            Wishes.Remove(id);
            return false;
        }
        return true;
    }
    /// <summary>
    /// Zeroes a positive HP loss only for the run's own creature and only while the health wish
    /// leases; enemies and zero losses pass through unchanged.
    /// </summary>
    internal static void ProjectHp(Creature owner, ref decimal amount)
    {
        lock (Fence)
        {
            if (amount <= 0m || !TryContext(out var context) ||
                !ReferenceEquals(owner, context.Creature)) return;
            if (Lease("health-damage-protect", context)) amount = 0m;
        }
    }
    /// <summary>
    /// Applies only in combat to the player's own combat state. Energy outside 0 to 999,999,999 or
    /// negative stars leave the cost unchanged.
    /// </summary>
    internal static void ProjectCost(PlayerCombatState owner, string id, ref decimal amount)
    {
        lock (Fence)
        {
            if (amount <= 0m || !TryContext(out var context) || !context.InCombat ||
                !ReferenceEquals(owner, context.Combat)) return;
            if (id == "energy-cost-protect" &&
                (owner.Energy < 0 || owner.Energy > 999_999_999) ||
                id == "star-cost-protect" && owner.Stars < 0)
            {
                return;
            }
            if (Lease(id, context)) amount = 0m;
        }
    }
    /// <summary>
    /// Drops stale wishes first, then lists as active those that lease now. Energy and star
    /// protection count only in combat. While saving, Selected still lists the wishes but Active is
    /// empty.
    /// </summary>
    private static Reply Snapshot(Context context)
    {
        foreach (var id in Wishes.Keys.ToArray())
        {
            if (!ReferenceEquals(Wishes[id].Run, context.Run) ||
                Wishes[id].Birth != birth ||
                bridge == null || !bridge.IsAdmissionCurrent(Wishes[id].Ticket))
            {
                Wishes.Remove(id);
            }
        }
        var active = new List<string>();
        if (Lease("health-damage-protect", context)) active.Add("health-damage-protect");
        if (context.InCombat && Lease("energy-cost-protect", context))
            active.Add("energy-cost-protect");
        if (context.InCombat && Lease("star-cost-protect", context))
            active.Add("star-cost-protect");
        var reply = new Reply
        {
            Game = "slaythespire2",
            Mode = "singleplayer",
            Version = "0.1.0",
            Capabilities = (string[])Features.Clone(),
            Active = active.ToArray(),
            Selected = Wishes.Keys.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
            SaveWaiting = context.Saving,
            PreparationWaiting = context.Preparing
        };
        // HP values are always reported; energy and stars only in combat, with stars stored under
        // the star protection id.
        reply.Values["health-fill"] = (double)context.Creature.CurrentHp;
        reply.Values["max-health"] = (double)context.Creature.MaxHp;
        if (context.InCombat && context.Combat != null)
        {
            reply.Values["energy-fill"] = (double)context.Combat.Energy;
            reply.Values["star-cost-protect"] = (double)context.Combat.Stars;
        }
        return reply;
    }
    /// <summary>
    /// Order matters: context check, then reads and stop, then disabling a protection, which is
    /// allowed even while busy. After that come the busy reply, enabling through the guarded
    /// commit, and finally the refill actions with re-checks.
    /// </summary>
    private static Reply Execute(Request request)
    {
        lock (Fence)
        {
            // Without a context, the failure carries the mode and message from Unavailable.
            if (!TryContext(out var context))
                throw new OfflineOnlyException(Unavailable(out var detail), detail);
            if (request.Type is "hello" or "read") return Snapshot(context);
            if (request.Type == "stop") { StopWishes(); return Snapshot(context); }
            var guarded = request.Id == "health-damage-protect" ||
                request.Id == "energy-cost-protect" || request.Id == "star-cost-protect";
            if (request.Type == "toggle" && guarded && !request.Enabled)
            {
                Wishes.Remove(request.Id);
                return Snapshot(context);
            }
            // Saving takes precedence over preparing when both hold, and the caller still gets a
            // full snapshot, just marked as failed.
            if (context.Saving || context.Preparing)
            {
                var busy = Snapshot(context);
                busy.Ok = false;
                busy.ErrorCode = context.Saving ? "save_busy" : "loading";
                busy.Error = context.Saving ?
                    "Spielstand wird gespeichert. / Saving game." :
                    "Spiel wird vorbereitet. / Preparing game.";
                return busy;
            }
            if (request.Type == "toggle" && guarded)
            {
                // The wish is stored inside the callback given to TryCommitGuarded, stamped with
                // the ticket, run and birth of this moment; a false result is reported as an
                // expired request.
                if (!bridge!.TryCommitGuarded(request.AcceptedTicket, () =>
                    Wishes[request.Id] = new Wish { Ticket = request.AcceptedTicket, Run = context.Run, Birth = birth }))
                    throw new InvalidOperationException("Anfrage ist abgelaufen. / Request expired.");
                return Snapshot(context);
            }
            if (request.Type != "action" ||
                request.Id is not ("health-fill" or "energy-fill"))
            {
                throw new InvalidOperationException("Unbekannte Aktion. / Unknown action.");
            }
            // Health refills are allowed only outside combat and energy refills only inside it.
            if (request.Id == "health-fill" &&
                (context.InCombat || context.Creature.CombatState != null))
            {
                throw new InvalidOperationException("Gesundheit nur außerhalb eines Kampfes auffüllen. / Refill health outside combat.");
            }
            if (request.Id == "energy-fill" && (!context.InCombat || context.Combat == null))
            {
                throw new InvalidOperationException("Energie nur im laufenden Kampf auffüllen. / Refill energy in active combat.");
            }
            // The empty callback commits the ticket alone; the refill itself runs after the
            // re-checks below.
            if (!bridge!.TryCommitGuarded(request.AcceptedTicket, () =>
            {
            }))
                throw new InvalidOperationException("Anfrage ist abgelaufen. / Request expired.");
            // After the commit, the action must still be current and a fresh context must show the
            // same run and player, with no save or preparation under way.
            if (!bridge.IsActionCurrent(request.AcceptedTicket) ||
                !TryContext(out var latest) ||
                !ReferenceEquals(context.Run, latest.Run) ||
                !ReferenceEquals(context.Player, latest.Player) ||
                latest.Saving || latest.Preparing)
            {
                throw new InvalidOperationException("Aktion verworfen. / Action discarded.");
            }
            // The creature and combat state must be the same objects, and the combat condition of
            // the refill must still hold.
            if (!ReferenceEquals(context.Creature, latest.Creature) ||
                !ReferenceEquals(context.Combat, latest.Combat) ||
                (request.Id == "energy-fill" && !latest.InCombat) ||
                (request.Id == "health-fill" &&
                    (latest.InCombat || latest.Creature.CombatState != null)))
            {
                throw new InvalidOperationException("Aktueller Spielerzustand hat gewechselt. / Current player state changed.");
            }
            // Stays null when energy is already at maximum, so the energy confirmation below is
            // skipped in that case.
            int? expectedEnergy = null;
            if (request.Id == "health-fill")
            {
                if (latest.Creature.CurrentHp < latest.Creature.MaxHp)
                {
                    // Heals by the missing amount; for example, 30 of 80 HP heals 50.
                    var healTask = MegaCrit.Sts2.Core.Commands.CreatureCmd.Heal(
                        latest.Creature,
                        latest.Creature.MaxHp - latest.Creature.CurrentHp,
                        true);
                    // If the heal does not finish synchronously, its fault is observed so it is
                    // not left unobserved, and the outcome is reported as unconfirmed even though
                    // the heal may still complete.
                    if (!healTask.IsCompleted)
                    {
                        healTask.ContinueWith(t => _ = t.Exception, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted | System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
                        throw new InvalidOperationException("Wirkung nicht abschließend bestätigt. / Outcome unconfirmed.");
                    }
                    healTask.GetAwaiter().GetResult();
                }
            }
            else
            {
                if (MegaCrit.Sts2.Core.Combat.CombatManager.Instance.IsExecutingCardOrPotionEffect(latest.Player))
                    throw new InvalidOperationException("Aktuelle Kartenwirkung zuerst abschließen. / Wait for the current card effect.");
                // Records MaxEnergy as the expected result before ResetEnergy; for example, energy
                // 1 with max 3 expects 3 afterwards.
                var maxEnergy = latest.Combat.MaxEnergy;
                if (maxEnergy < 0 || maxEnergy > 999_999_999)
                    throw new InvalidOperationException("Ungültige Energiekapazität. / Invalid energy capacity.");
                if (latest.Combat.Energy < maxEnergy)
                {
                    expectedEnergy = maxEnergy;
                    latest.Combat.ResetEnergy();
                }
            }
            // A third check after the effect confirms that nothing changed identity while the
            // refill ran.
            if (!bridge.IsActionCurrent(request.AcceptedTicket) ||
                !TryContext(out var final) ||
                !ReferenceEquals(latest.Run, final.Run) ||
                !ReferenceEquals(latest.Player, final.Player) ||
                !ReferenceEquals(latest.Creature, final.Creature) ||
                !ReferenceEquals(latest.Combat, final.Combat))
            {
                throw new InvalidOperationException("Wirkung nicht abschließend bestätigt. / Outcome unconfirmed.");
            }
            // The refill counts only if HP now equals MaxHp, or energy equals the recorded
            // maximum.
            if ((request.Id == "health-fill" &&
                    (final.Creature.CurrentHp != final.Creature.MaxHp)) ||
                (expectedEnergy.HasValue && final.Combat.Energy != expectedEnergy.Value))
            {
                throw new InvalidOperationException("Native Auffüllung nicht bestätigt. / Native refill unconfirmed.");
            }
            var reply = Snapshot(final);
            // Result holds the resulting HP or energy value.
            reply.Result = request.Id == "health-fill" ?
                final.Creature.CurrentHp : final.Combat.Energy;
            return reply;
        }
    }
}
/// <summary>
/// The prefix passes HP loss by reference, so a zeroed amount reaches LoseHpInternal as no loss.
/// </summary>
[HarmonyPatch(typeof(Creature), nameof(Creature.LoseHpInternal))]
internal static class HpProjection
{
    static void Prefix(Creature __instance, ref decimal amount) => Plugin.ProjectHp(__instance, ref amount);
}
/// <summary>
/// Both cost prefixes share ProjectCost and pass the feature id that decides which wish is leased.
/// </summary>
[HarmonyPatch(typeof(PlayerCombatState), nameof(PlayerCombatState.LoseEnergy))]
internal static class EnergyProjection
{
    static void Prefix(PlayerCombatState __instance, ref decimal amount) =>
        Plugin.ProjectCost(__instance, "energy-cost-protect", ref amount);
}
[HarmonyPatch(typeof(PlayerCombatState), nameof(PlayerCombatState.LoseStars))]
internal static class StarProjection
{
    static void Prefix(PlayerCombatState __instance, ref decimal amount) =>
        Plugin.ProjectCost(__instance, "star-cost-protect", ref amount);
}
/// <summary>
/// The postfix reads the created node from the result of NRun.Create.
/// </summary>
[HarmonyPatch(typeof(NRun), nameof(NRun.Create))]
internal static class NodeBinding
{
    static void Postfix(RunState state, NRun __result) => Plugin.NodeCreated(state, __result);
}
/// <summary>
/// CleanUp and OnEnded both retire the run before the game's own code runs.
/// </summary>
[HarmonyPatch(typeof(RunManager), "CleanUp")]
internal static class CleanupBinding
{
    static void Prefix() => Plugin.RetireRun();
}
[HarmonyPatch(typeof(RunManager), "OnEnded")]
internal static class EndBinding
{
    static void Prefix() => Plugin.RetireRun();
}
/// <summary>
/// The loading handle's constructor and its Dispose both only retire pending actions.
/// </summary>
[HarmonyPatch(typeof(NetLoadingHandle), MethodType.Constructor)]
internal static class LoadBinding
{
    static void Postfix(NetLoadingHandle __instance) => Plugin.BeginLoad(__instance);
}
[HarmonyPatch(typeof(NetLoadingHandle), nameof(NetLoadingHandle.Dispose))]
internal static class LoadEndBinding
{
    static void Postfix(NetLoadingHandle __instance) => Plugin.EndLoad(__instance);
}
/// <summary>
/// The prefix raises the save depth and the finalizer lowers it even when ToSave throws, then
/// returns the exception unchanged so it is still thrown.
/// </summary>
[HarmonyPatch(typeof(RunManager), nameof(RunManager.ToSave))]
internal static class SnapshotBinding
{
    static void Prefix() => Plugin.BeginSnapshot();
    static Exception? Finalizer(Exception? __exception)
    {
        Plugin.EndSnapshot();
        return __exception;
    }
}
