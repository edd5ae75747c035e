/*
 * Runs single-player game adjustments on one pinned script-tick thread. Each Tick first checks
 * that the player, the ped and the game timer look stable and that the game is in story mode, then
 * pumps the EngineBridge, whose Execute callback runs requests inside that same tick and lock.
 * Requests are either one-shot writes (core fills, stamina, bounty, clock, horse heal, cash,
 * weapon ammo) or toggles that install Intent records; the later Maintain* sweeps keep those
 * values topped up. Every Intent is bound to an admission ticket, a revocation serial and an
 * expiry about three seconds ahead, and snapshot reads push that expiry forward. Any change in
 * context calls Retire, which bumps revocation and so invalidates every outstanding intent at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GarvaRel.Access;
using GarvaRel.Modules;

namespace Lanrenix.Rdr2 {
/// <summary>
/// All game reads and writes happen while effectGate is held, on the thread that first called Tick;
/// any other path is refused or retired.
/// </summary>
public sealed class Rdr2Controller : IDisposable {
    /// <summary>
    /// Authority record for one toggle: the ticket that armed it, the player and ped seen at that
    /// time, the revocation serial then, and a renewable expiry. Live() treats it as valid only
    /// while all of these still hold.
    /// </summary>
    private sealed class Intent {
        public readonly AdmissionTicket Ticket;
        public readonly int Player;
        public readonly int Ped;
        public readonly int Horse;
        public readonly int Serial;
        /// <summary>
        /// Kept mutable and accessed only through Interlocked, because Renew extends it while
        /// sweeps read it.
        /// </summary>
        public long Expires;
        public Intent(AdmissionTicket ticket, Frame frame, int horse, int serial, long expires) {
            Ticket=ticket; Player=frame.Player; Ped=frame.Ped; Horse=horse; Serial=serial; Expires=expires;
        }
    }
    /// <summary>
    /// Pairs the scope Intent, which gives serial, ticket and expiry, with the ledger entry the
    /// reload logic consumes.
    /// </summary>
    private sealed class CurrentWeaponIntent{internal Intent Scope;internal Rdr2WeaponLedger.Entry Entry;}
    /// <summary>
    /// Adapter passed to DirtyReload.Sweep so the reload logic can check purity, re-verify the
    /// frame and consume ledger attempts without touching controller fields itself.
    /// </summary>
    private sealed class CurrentContext:Lanrenix.Rdr2.WeaponAlternative.IReloadContext,Lanrenix.Rdr2.WeaponAlternative.IReloadCompletion {
        private readonly Rdr2Controller owner;
        private readonly CurrentWeaponIntent intent;
        private readonly Frame frame;
        private long stamp;
        private long attempt;
        internal CurrentContext(Rdr2Controller owner,CurrentWeaponIntent intent,Frame frame,long stamp) {
            this.owner=owner;this.intent=intent;this.frame=frame;this.stamp=stamp;
        }
        public int CapturedPed {get{return frame.Ped;}}
        /// <summary>
        /// Needs both checks: the controller-side purity at the stored stamp, and the ledger still
        /// treating the entry as current.
        /// </summary>
        public bool PureCurrent {get{return owner.CurrentWeaponPure(intent,stamp)&&owner.weaponLedger.Current(intent.Entry);}}
        public void DemandOwnStory() {
            // Refreshes the stamp before re-reading the frame; DemandFrame throws and retires if
            // the player context has moved, so later purity checks run against this newer time.
            stamp=owner.now();
            owner.DemandFrame(frame,intent.Scope.Serial);
        }
        public bool TryConsume(Action consumed) {
            // The attempt number from Begin is stored so PositiveReadback can later confirm that
            // same attempt.
            return owner.weaponLedger.Begin(intent.Entry,() => owner.CurrentWeaponPure(intent,stamp),consumed,out attempt);
        }
        public bool PositiveReadback() {
            return owner.weaponLedger.Positive(intent.Entry,attempt,() => owner.CurrentWeaponPure(intent,stamp));
        }
    }
    private sealed class WeaponIntent {
        public readonly Intent Scope; public readonly int Selected; public readonly uint Hash; public readonly uint Type;
        public WeaponIntent(Intent scope,int selected,uint hash,uint type){Scope=scope;Selected=selected;Hash=hash;Type=type;}
    }
    /// <summary>
    /// Snapshot of one weapon's ammo. Same() ignores Reloading, so two reads match on the numbers
    /// alone.
    /// </summary>
    private struct WeaponState {
        public uint Type; public int Total,Maximum,Clip,Size; public bool Reloading;
        /// <summary>
        /// The clip target is capped by the total ammo, because a clip cannot hold more than is
        /// owned: Size 6 and Total 4 give a target of 4. Without clip the target is Maximum.
        /// </summary>
        public int Target(bool clip){return clip?Math.Min(Size,Total):Maximum;}
        public int Current(bool clip){return clip?Clip:Total;}
        public bool Same(WeaponState b){return Type==b.Type&&Total==b.Total&&Maximum==b.Maximum&&Clip==b.Clip&&Size==b.Size;}
    }
    /// <summary>
    /// A default Frame has Valid false, which every comparison treats as no usable observation.
    /// Timer is the game timer, used to detect time running backwards.
    /// </summary>
    private struct Frame {
        public bool Valid; public int Player,Ped,Timer;
    }
    /// <summary>
    /// Captured set of the four horse-related intents, so a horse failure clears exactly those
    /// instances and leaves any newer ones alone.
    /// </summary>
    private struct HorseSelection {
        public Intent Outer,HealthCore,StaminaCore,Heal;
    }
    private const string CurrentWeaponId="weapon-current-refill-auto";
    private const string DeadEyeId="deadeye-hold";
    /// <summary>
    /// Array position is the dispatch key in ExecuteBody and CapabilityList: 0-10 one-shots and
    /// toggles, 11-16 core, 17 horse heal, 18-21 weapons, 22 health combo, 23 current weapon, 24
    /// dead eye. Reordering or inserting an id changes which handler a request reaches.
    /// </summary>
    public static readonly string[] Features=new[] {
        "core-health-fill","core-stamina-fill","core-deadeye-fill","stamina-fill",
        "horse-stamina-fill","bounty-clear","clock-hour","stamina-hold",
        "horse-stamina-hold","horse-heal","cash-add-100","horse-core-stamina-fill",
        "core-health-hold","core-stamina-hold","horse-core-health-hold",
        "horse-core-stamina-hold","core-deadeye-hold","horse-health-hold",
        "weapon-ammo-fill","weapon-clip-fill","weapon-ammo-auto","weapon-clip-auto",
        "health-core-hold",CurrentWeaponId,DeadEyeId
    };
    /// <summary>
    /// Parallel to coreHolds: slot n is reported under CoreHoldIds[n], and slot n equals Features
    /// index n+12.
    /// </summary>
    private static readonly string[] CoreHoldIds=new[] {
        "core-health-hold","core-stamina-hold","horse-core-health-hold",
        "horse-core-stamina-hold","core-deadeye-hold"
    };
    /// <summary>
    /// Slots 0-4 hold the core toggles; slots 2 and 3 target the horse.
    /// </summary>
    private readonly Intent[] coreHolds=new Intent[5];
    /// <summary>
    /// Timestamp before which MaintainCores skips its write pass; zero forces an immediate sweep.
    /// </summary>
    private long nextCoreSweep;
    private static bool HorseCore(int slot){return slot==2||slot==3;}
    /// <summary>
    /// Maps a slot to the native core index: slots 0 and 2 give 0, slots 1 and 3 give 1 (3%2), and
    /// slot 4 gives 2.
    /// </summary>
    private static int CoreIndex(int slot){return slot==4?2:(slot%2);}
    private bool HasCoreIntent(){
        for(int i=0;i<coreHolds.Length;i++)if(Volatile.Read(ref coreHolds[i])!=null)return true;
        return false;
    }
    /// <summary>
    /// Resetting nextCoreSweep makes the next armed hold sweep on its first tick.
    /// </summary>
    private void DisarmCores(){for(int i=0;i<coreHolds.Length;i++)Interlocked.Exchange(ref coreHolds[i],null);nextCoreSweep=0;}
    /// <summary>
    /// Final gate before a core write: the slot must still hold this exact instance and the serial
    /// must still match.
    /// </summary>
    private bool CoreWriteAllowed(int slot,Intent intent){
        return Live(intent)&&ReferenceEquals(Volatile.Read(ref coreHolds[slot]),intent)&&!disposed&&intent.Serial==revocation;
    }
    /// <summary>
    /// Index 11 is a one-shot horse stamina-core fill; indices 12-16 are toggles for coreHolds
    /// slots 0-4.
    /// </summary>
    private Reply ExecuteCore(Request request,int index) {
        // For index 11 the slot is -1, but the once branch never uses it.
        bool once=index==11;int slot=index-12;
        if(once?request.Type!="action":(slot<0||slot>=coreHolds.Length||request.Type!="toggle"))
            throw new ArgumentException("Kernfunktion benötigt ihre ausdrückliche Aktion bzw. Schalter.");
        // Turning a hold off only clears the slot inside the guarded commit and reads no game
        // state.
        if(!once&&!request.Enabled){
            if(!bridge.TryCommitGuarded(request.AcceptedTicket,() =>Interlocked.Exchange(ref coreHolds[slot],null)))
                throw new IOException("Kernschalterauftrag beendet.");
            return new Reply{Active=Active()};
        }
        // busy makes a nested Execute or ExecuteBody fail while native calls are in progress.
        busy=true;bool consumed=false;
        try{
            int serial=revocation;PlayMode mode;Frame frame=ReadFrame(out mode);
            if(!MatchesObserved(frame)||mode!=PlayMode.SinglePlayer){Retire();throw new IOException("Spieler nicht bereit.");}
            // One-shot: the target is the mount being ridden, which must be the saddle horse.
            // Horse toggle: target stays 0 and the horse is chosen at maintenance time. Player
            // toggle: the player ped.
            bool horse=once||HorseCore(slot);int target=horse?(once?OwnedMount(frame):0):frame.Ped;
            // With target 0 no value is read and before stays 100, so ValidCore is skipped and
            // nothing is written here.
            int feature=once?1:CoreIndex(slot);int before=target>0?native.Core(target,feature):100;if(target>0)ValidCore(before);
            // Re-reads the mount so a horse swapped between the two reads aborts before commit.
            if(once&&OwnedMount(frame)!=target)throw new IOException("Pferd während Kernaktion geändert.");
            // Re-verifies the frame after the native reads, so those reads belong to the same
            // player and an unbroken timer.
            DemandFrame(frame,serial);
            // consumed is set inside the commit so the catch can report an unknown outcome instead
            // of a plain denial. The new hold expires 3*frequency ticks out, three seconds at the
            // clock's rate.
            if(serial!=revocation||!bridge.TryCommitGuarded(request.AcceptedTicket,() => {
                consumed=true;
                if(!once)coreHolds[slot]=new Intent(request.AcceptedTicket,frame,horse?target:0,serial,now()+(3*frequency));
            })||serial!=revocation||disposed||!bridge.IsAdmissionCurrent(request.AcceptedTicket)) {
                throw new IOException("Kernauftrag beendet. Keine automatische Wiederholung.");
            }
            // Toggles return here; MaintainCores performs the writes.
            if(!once)return new Reply{Active=Active(),Capabilities=CapabilityList()};
            // Writes only when below full, and the reply reports whether a write happened through
            // the written flag.
            if(before<100)native.SetCore(target,feature,100);
            int after=native.Core(target,feature);ValidCore(after);
            // A mount change after the write is reported as an error even though the value may
            // already be set.
            if(OwnedMount(frame)!=target)throw new IOException("Pferd nach Kernaktion geändert.");
            DemandFrame(frame,serial);
            if(serial!=revocation||!bridge.IsAdmissionCurrent(request.AcceptedTicket))throw new IOException("Kernantwort gehört zu beendeter Sitzung.");
            return new Reply{Active=Active(),Capabilities=CapabilityList(),Result=after,Values={
                {"horse-core-stamina-fill",after},{"horse-core-stamina-before",before},
                {"horse-core-stamina-written",before<100?1:0}
            }};
        }catch(Exception x){
            // After a commit the request may have taken effect, so the error code tells the client
            // not to retry.
            return new Reply{Ok=false,ErrorCode=consumed?"outcome_unknown_no_retry":"action_denied",
                Error=consumed?"Aktion möglicherweise ausgeführt; nicht automatisch wiederholen. "+x.Message:x.Message};
        }finally{busy=false;}
    }
    /// <summary>
    /// First pass drops holds that are no longer Live. The write pass then runs at most once per
    /// quarter second and only when something is still armed.
    /// </summary>
    private void MaintainCores() {
        bool any=false;
        for(int slot=0;slot<coreHolds.Length;slot++){
            Intent intent=Volatile.Read(ref coreHolds[slot]);
            if(intent!=null){if(!Live(intent))ClearExact(ref coreHolds[slot],intent);else any=true;}
        }
        if(!any)return;long current=now();if(current<nextCoreSweep)return;
        // checked makes a clock value near long.MaxValue throw rather than wrap to a past time.
        nextCoreSweep=checked(current+QuarterSecondTicks);
        for(int slot=0;slot<coreHolds.Length;slot++)MaintainCore(slot);
    }
    /// <summary>
    /// Horse holds pick the currently ridden saddle horse on each sweep, and the horse is checked
    /// on both sides of DemandFrame, so a swap mid-sweep skips the write. Any exception clears only
    /// this slot's intent.
    /// </summary>
    private void MaintainCore(int slot) {
        Intent intent=Volatile.Read(ref coreHolds[slot]);
        HorseSelection captured=HorseCore(slot)?CaptureHorse():new HorseSelection();
        if(intent==null)return;
        if(!Live(intent)){ClearExact(ref coreHolds[slot],intent);return;}
        try{
            Frame frame=observed;
            if(!MatchesObserved(frame)||frame.Player!=intent.Player||frame.Ped!=intent.Ped){Retire();return;}
            // A target of 0 means no saddle horse is ridden right now; the hold stays armed and
            // simply skips.
            bool horse=HorseCore(slot);int target=horse?CurrentHorse(frame,captured):frame.Ped;if(target<=0)return;
            int value=native.Core(target,CoreIndex(slot));ValidCore(value);
            if(horse&&BoundHorse(frame,target,captured)==0)return;
            DemandFrame(frame,intent.Serial);
            if(horse&&BoundHorse(frame,target,captured)==0)return;
            // Writes only when the core is below 100 and this instance still owns the slot.
            if(value==100||!CoreWriteAllowed(slot,intent))return;
            native.SetCore(target,CoreIndex(slot),100);
        }catch{ClearExact(ref coreHolds[slot],intent);}
    }
    /// <summary>
    /// Adds the ridden saddle horse's cores to a snapshot. horse-target-available stays 0 when no
    /// horse qualifies.
    /// </summary>
    private void ReadHorseSnapshot(Frame frame,int serial,Reply reply) {
        HorseSelection captured=CaptureHorse();
        // A failure here clears the captured horse intents instead of failing the whole snapshot.
        try{
            int target=CurrentHorse(frame,captured);reply.Values["horse-target-available"]=0;if(target<=0)return;
            int health=native.Core(target,0),stamina=native.Core(target,1);ValidCore(health);ValidCore(stamina);
            if(BoundHorse(frame,target,captured)==0)return;
            DemandFrame(frame,serial);
            reply.Values["horse-target-available"]=1;
            reply.Values["horse-core-health-hold"]=health;
            reply.Values["horse-core-stamina-hold"]=stamina;
            reply.Values["horse-core-stamina-fill"]=stamina;
        }catch{ClearHorse(captured);}
    }
    /// <summary>
    /// Passed to the bridge as well, so bridge-side commits and this controller share one lock.
    /// </summary>
    private readonly object effectGate=new object();
    /// <summary>
    /// tickThread is pinned by the first Tick; revocation is the serial every Intent must match;
    /// disposeStarted makes Dispose run once.
    /// </summary>
    private int tickThread,revocation,disposeStarted;
    /// <summary>
    /// modeValidatedThisTick is true only between a successful observation and the end of that
    /// tick; ProbeMode depends on it.
    /// </summary>
    private bool insideTick,modeValidatedThisTick,busy;
    private volatile bool disposed;
    /// <summary>
    /// Starts suspended, so the bridge must be marked ready on the first good tick before any
    /// request is pumped.
    /// </summary>
    private bool suspended=true;
    /// <summary>
    /// Clock value of the previous tick; 0 means no tick has been seen yet.
    /// </summary>
    private long lastTick;
    /// <summary>
    /// Ceiling of frequency/4: frequency 10 gives 2+1 = 3, and 10,000,000 gives 2,500,000.
    /// </summary>
    private long QuarterSecondTicks {get{return frequency/4+(frequency%4!=0?1:0);}}
    /// <summary>
    /// Frame accepted in the current tick; reset to default on every retire.
    /// </summary>
    private Frame observed;
    private PlayMode mode;
    private Intent playerHold,horseHold;
    /// <summary>
    /// Ledger for the current-weapon feature; userStop and Stop call StopAll on it.
    /// </summary>
    private readonly Rdr2WeaponLedger weaponLedger=new Rdr2WeaponLedger();
    /// <summary>
    /// Null unless the native implements ICurrentReloadNative; every current-weapon path checks
    /// this first.
    /// </summary>
    private Lanrenix.Rdr2.WeaponAlternative.DirtyReload currentReload;
    private CurrentWeaponIntent currentWeapon;
    private Intent deadEyeHold;
    private long nextDeadEyeSweep;
    /// <summary>
    /// Set when a dead-eye write may have started and then threw; reported as deadeye-hold-failed
    /// and cleared on the next toggle.
    /// </summary>
    private bool deadEyeFaulted;
    private Intent healthCombo;
    private long nextHealthComboSweep;
    private Intent horseHealthHold;
    private long nextHorseHealthSweep;
    private readonly IRdrWeaponNative weaponNative;
    private readonly Intent[] weaponHolds_unused_guard=null;
    /// <summary>
    /// Slot 0 is the automatic ammo-total hold and slot 1 the automatic clip hold; each has its own
    /// sweep time in nextWeaponSweep.
    /// </summary>
    private readonly WeaponIntent[] weaponHolds=new WeaponIntent[2];
    private readonly long[] nextWeaponSweep=new long[2];
    private readonly IRdrNative native;
    private readonly bool startupVerified;
    private readonly Func<long> now;
    private readonly long frequency;
    private readonly EngineBridge bridge;
    private readonly Rdr2PauseResume pauseResume;
    /// <summary>
    /// Optional abilities (weapons, current reload, pause, dead eye, frame count) are found by
    /// casting native to the optional interfaces. The supplied clock and clockFrequency must agree,
    /// because all expiries are computed as clock + k*frequency.
    /// </summary>
    public Rdr2Controller(IRdrNative native,bool startupVerified,Action<string> diagnostic=null,
        Func<long> clock=null,long clockFrequency=0,Rdr2ModuleIdentity moduleIdentity=null) {
        if(native==null)throw new ArgumentNullException("native");
        weaponNative=native as IRdrWeaponNative;
        Lanrenix.Rdr2.WeaponAlternative.ICurrentReloadNative reloadNative =
            native as Lanrenix.Rdr2.WeaponAlternative.ICurrentReloadNative;
        // The reload helper gets the same frequency fallback as the controller, so both measure
        // time alike.
        if(reloadNative!=null)currentReload=new Lanrenix.Rdr2.WeaponAlternative.DirtyReload(reloadNative,
            clockFrequency>0?clockFrequency:Stopwatch.Frequency);
        this.native=native;this.startupVerified=startupVerified;
        // Without an injected clock, Stopwatch timestamps are used, matching the
        // Stopwatch.Frequency default.
        this.now=clock??(() => Stopwatch.GetTimestamp());
        this.frequency=clockFrequency>0?clockFrequency:Stopwatch.Frequency;
        pauseResume=new Rdr2PauseResume(frequency);
        // The bridge calls Execute for requests, DisarmManaged to revoke and ProbeMode for mode
        // queries. A reply encoder is installed only when a module identity is given, and it logs
        // the weapon status of every reply.
        bridge=new EngineBridge("rdr2",Execute,DisarmManaged,ProbeMode,diagnostic,
            guardedAdmission:true,effectGate:effectGate,
            encode:moduleIdentity==null?null:(reply => {diagnostic?.Invoke(Rdr2WeaponDiagnosticLog.Status(reply));return Rdr2Wire.Encode(reply,moduleIdentity);}),
            userStop:() => {pauseResume.Veto();weaponLedger.StopAll();});
    }
    /// <summary>
    /// Ready only when not disposed and the bridge accepts admissions.
    /// </summary>
    public bool Ready { get { return !disposed&&bridge.AdmissionReady; } }
    public EngineBridge Transport { get { return bridge; } }
    /// <summary>
    /// Read under the lock so callers see a value consistent with in-progress ticks.
    /// </summary>
    public int Revocation { get { lock(effectGate)return revocation; } }
    /// <summary>
    /// Drives everything: it must be called repeatedly from one thread. A call from another thread,
    /// or a re-entrant call, retires instead of running.
    /// </summary>
    public void Tick() {
        lock(effectGate) {
            if(disposed||!startupVerified)return;
            int thread=Thread.CurrentThread.ManagedThreadId;
            if(tickThread==0)tickThread=thread;
            // Entering on a second thread or re-entering retires, which revokes all holds.
            if(tickThread!=thread||insideTick){Retire();return;}
            insideTick=true;modeValidatedThisTick=false;
            // Any exception during the tick retires and clears the observation.
            try{
            // Captured before the native reads so a revocation or pause-state change during them
            // is detected below.
            int revocationAtTickStart=revocation;
            long pauseRevisionAtTickStart=pauseResume.Revision;
            long current=now();
            // A clock that moved backwards fails the tick outright.
            bool gameTimerWentBackwards=lastTick!=0&&current<lastTick;
            // A gap longer than one second of clock ticks is passed to pauseResume.Observe as
            // observationGap.
            bool observationGap=lastTick!=0&&current-lastTick>frequency;
            lastTick=current;
            Frame landing=ReadObservation(out PlayMode stableMode,out bool transientPauseMenu,
                out bool inputAllowed);
            // Any of these conditions retires and clears observed: revocation or pause revision
            // changed, clock went backwards, invalid frame, or the pause-resume tracker rejecting
            // the observation.
            if(revocationAtTickStart!=revocation||
                pauseRevisionAtTickStart!=pauseResume.Revision||
                gameTimerWentBackwards||!landing.Valid||!pauseResume.Observe(inputAllowed,
                    transientPauseMenu,landing.Player,landing.Ped,landing.Timer,current,
                    observationGap)) {
                mode=stableMode;Retire();observed=default(Frame);return;
            }
            // The pause menu retires too, but keeps the pause-resume state (no Veto) so the
            // session can resume after the menu closes.
            if(transientPauseMenu){
                mode=PlayMode.Unknown;
                Retire(preserveMenu:true);observed=default(Frame);return;
            }
            // From here until the tick ends, observed and mode count as validated for ProbeMode
            // and the handlers.
            observed=landing;mode=PlayMode.SinglePlayer;modeValidatedThisTick=true;
            if(suspended) {
                // If the bridge refuses readiness the tick ends without pumping; the next tick
                // tries again.
                if(!bridge.TryMarkReady(bridge.AdmissionEpoch))return;
                suspended=false;
            }
            // Pump runs requests synchronously, so Execute executes inside this tick and lock,
            // with insideTick true.
            bridge.Pump();
            // Maintenance runs after requests, so holds armed in this tick get their first sweep
            // in the same tick.
            Maintain(ref playerHold,false);
            Maintain(ref horseHold,true);
            MaintainCores();
            MaintainHorseHealth();
            MaintainWeapons();
            MaintainHealthCombo();
            MaintainCurrentWeapon();
            MaintainDeadEye();
            }catch{mode=PlayMode.Unknown;Retire();observed=default(Frame);}
            finally{modeValidatedThisTick=false;insideTick=false;}
        }
    }

    /// <summary>
    /// Returns a usable frame only when the player is fully loaded, in control and no pause menu is
    /// shown; otherwise a default frame.
    /// </summary>
    private Frame ReadFrame(out PlayMode result){
        Frame frame=ReadObservation(out result,out bool pauseMenu,out bool fullyLoaded);
        // Also default when ReadObservation returned default.
        return !fullyLoaded||pauseMenu?default(Frame):frame;
    }
    /// <summary>
    /// Unlike ReadFrame, this returns a valid frame while paused or not in control, so Tick can
    /// still follow the player through a pause menu.
    /// </summary>
    private Frame ReadObservation(out PlayMode result,out bool pauseMenu,out bool fullyLoaded){
        // Outside the pinned tick thread, after dispose, or without startup verification nothing
        // is read and the mode stays Unknown.
        result=PlayMode.Unknown;pauseMenu=false;fullyLoaded=false;if(!insideTick||tickThread!=Thread.CurrentThread.ManagedThreadId||disposed||!startupVerified)return default (Frame);
        // The pause flag is false when the native lacks IRdrPauseNative.
        pauseMenu=(native as IRdrPauseNative)?.PauseMenu()??false;
        // Flags 0 to 5 are probed; any true flag reports Online and yields no frame.
        for(int flag=0;flag<6;flag++)if(native.Online(flag)){result=PlayMode.Online;return default(Frame);}
        // Loading screens or a screen not faded in report Loading.
        if(native.LoadingActive()||native.LoadingVisible()||!native.FadedIn()){
            result=PlayMode.Loading;return default (Frame);}
        int player=native.Player();int ped=native.PlayerPed();
        // The player's ped must map back to the player, exist and be alive; otherwise the frame is
        // default while the mode stays Unknown.
        if(player<0||ped<=0||native.PedForPlayer(player)!=ped||!native.Exists(ped)||native.Dead(ped))return default (Frame);
        bool playing=native.Playing(player),control=native.Control(player);int time=native.GameTimer();
        // Only a fully loaded frame reports SinglePlayer.
        fullyLoaded=playing&&control&&!pauseMenu;if(fullyLoaded)result=PlayMode.SinglePlayer;
        return new Frame{Valid=true,Player=player,Ped=ped,Timer=time};
    }
    /// <summary>
    /// The bridge sees a real mode only inside a validated tick on the tick thread with a valid
    /// observation; everything else is Unknown.
    /// </summary>
    private PlayMode ProbeMode(){
        if(!insideTick||!modeValidatedThisTick||tickThread!=Thread.CurrentThread.ManagedThreadId||
            disposed||!startupVerified||!observed.Valid)
            return PlayMode.Unknown;
        return mode;
    }
    /// <summary>
    /// preserveMenu skips the pause-resume veto, which is used only for the transient pause menu.
    /// </summary>
    private void Retire(bool preserveMenu=false) {
        if(!preserveMenu)pauseResume.Veto();
        modeValidatedThisTick=false;
        DisarmManaged();
        // Suspends the bridge once per transition; Tick later marks it ready again.
        if(!suspended&&!disposed){suspended=true;bridge.SuspendUntilReady(null);}
    }
    /// <summary>
    /// Incrementing revocation invalidates every Intent, because Live and the *Current checks
    /// compare Serial against it; the slots are also nulled.
    /// </summary>
    private void DisarmManaged(){
        Interlocked.Increment(ref revocation);
        Interlocked.Exchange(ref playerHold,null);Interlocked.Exchange(ref horseHold,null);
        DisarmCores();DisarmHorseHealth();
        DisarmWeapons();
        DisarmHealthCombo();DisarmCurrentWeapon();DisarmDeadEye();
    }
    /// <summary>
    /// External stop: stops the weapon ledger and retires under the lock, so it cannot run in the
    /// middle of a tick.
    /// </summary>
    public void Stop(){lock(effectGate){
        if(!disposed){weaponLedger.StopAll();Retire();observed=default(Frame);}
    }}
    /// <summary>
    /// Runs once. disposed is set before taking the lock, so in-flight checks start failing at
    /// once. If a tick holds the lock, the bridge is disposed on a pool thread instead of blocking.
    /// </summary>
    public void Dispose(){if(Interlocked.Exchange(ref disposeStarted,1)!=0)return;disposed=true;DisarmManaged();
        if(Monitor.TryEnter(effectGate)) { try{bridge.Dispose();}finally{Monitor.Exit(effectGate);} }
        else ThreadPool.QueueUserWorkItem(_ => bridge.Dispose());
    }
    /// <summary>
    /// Re-reads the frame and throws, after retiring, if revocation changed, the frame no longer
    /// matches observed, the player or ped changed, or the game timer went backwards since initial.
    /// </summary>
    private void DemandFrame(Frame initial,int serial){
        Frame frame=ReadFrame(out PlayMode current);
        if(serial != revocation || !MatchesObserved(frame) || frame.Player != initial.Player ||
           frame.Ped != initial.Ped || frame.Timer < initial.Timer) {
            mode=current;Retire();throw new IOException("Spielkontext geändert. Neu verbinden; Aktion wird nicht wiederholt.");
        }
    }
    /// <summary>
    /// A frame matches only if both are valid, player and ped are equal and time has not gone back.
    /// </summary>
    private bool MatchesObserved(Frame frame){
        return frame.Valid&&observed.Valid&&frame.Player==observed.Player&&frame.Ped==observed.Ped&&
            frame.Timer>=observed.Timer;
    }
    /// <summary>
    /// Unlike CurrentHorse, which returns 0, not riding the own saddle horse is an error here.
    /// </summary>
    private int OwnedMount(Frame frame){
        int mount=native.Mount(frame.Ped),saddle=native.SaddleHorse(frame.Player);
        if(mount<=0||mount!=saddle||!native.Exists(mount)||native.Dead(mount))throw new IOException("Nur das gerade gerittene eigene Sattelpferd ist freigegeben.");
        return mount;
    }
    /// <summary>
    /// Core values are valid in 0..100 inclusive; anything else throws.
    /// </summary>
    private static void ValidCore(int value){if(value<0||value>100)throw new IOException("Ungültiger Kernwert.");}
    /// <summary>
    /// Bridge entry point for one admitted request. After the body succeeds it re-verifies the
    /// frame, the pause revision, the admission and the ticket deadline before attaching a resume
    /// proof. Failed bodies return early without a proof.
    /// </summary>
    private Reply Execute(Request request) {
        lock(effectGate) {
            // Requests only run inside a tick, outside another handler, and with a ticket.
            if(!insideTick||disposed||!startupVerified||busy||request.AcceptedTicket==null)
                throw new IOException("Kein gültiger Script-Tick.");
            // A hello prepares the pause-resume state differently from other requests.
            if(request.Type=="hello")pauseResume.PrepareHello(request,request.AcceptedTicket);
            else pauseResume.PrepareRequest(request,request.AcceptedTicket);
            // The revision is captured before the body, so any pause-state change during it
            // invalidates the proof.
            long proofRevision=pauseResume.Revision;
            Reply reply=ExecuteBody(request);
            if(!reply.Ok)return reply;
            // Weapon status is attached before the final checks, so a failing check discards it
            // with the rest of the reply.
            AddCurrentWeaponStatus(reply,request);
            int serial=revocation;Frame observed=this.observed;
            // Verifies the player context again after the body's own reads and writes.
            DemandFrame(observed,serial);
            long readbackStamp=now();
            // The deadline is compared against Stopwatch directly, not against the injected clock.
            if(disposed||serial!=revocation||proofRevision!=pauseResume.Revision||
                !bridge.IsAdmissionCurrent(request.AcceptedTicket)||
                Stopwatch.GetTimestamp()>request.AcceptedTicket.Deadline)
                throw new IOException("Resume proof context ended.");
            // Only a hello may claim the pause-resume slot, stamped with the readback time.
            bool claim=request.Type=="hello"&&pauseResume.Claim(request,
                request.AcceptedTicket,readbackStamp);
            reply.Rdr2Resume=pauseResume.Issue(request,request.AcceptedTicket,
                readbackStamp,claim);
            return reply;
        }
    }
    /// <summary>
    /// Dispatches by request type and by the position of Id in Features.
    /// </summary>
    private Reply ExecuteBody(Request request) {
        lock(effectGate) {
            if(!insideTick||disposed||!startupVerified||busy)throw new IOException("Kein gültiger Script-Tick.");
            if(request.Type=="hello"){
                // A hello starts a new session, so every hold from before is revoked before the
                // snapshot.
                DisarmManaged();
                return Snapshot(request);
            }
            // Reads answer with a snapshot, which also renews hold expiries.
            if(request.Type=="read"||request.Type=="inspect")return Snapshot(request);
            int index=Array.IndexOf(Features,request.Id);if(index<0)throw new ArgumentException("Unbekannte Funktion.");
            if(index==24)return ToggleDeadEye(request);
            if(index==23)return ToggleCurrentWeapon(request);
            if(index==22)return ToggleHealthCombo(request);
            if(index>=18)return ExecuteWeapon(request,index-18);
            if(index==17)return ToggleHorseHealth(request);
            if(index>=11)return ExecuteCore(request,index);
            if(index==7||index==8)return Toggle(request,index==8);
            // The clock hour must be a whole number from 0 to 23 with operation Set; 7.5 fails the
            // Truncate check.
            if(index==6){
                // Any other Id reaching this point must be an explicit action.
                if(request.Type!="change"||request.Operation!="Set"||double.IsNaN(request.Amount)||
                    double.IsInfinity(request.Amount)||request.Amount!=Math.Truncate(request.Amount)||request.Amount<0||request.Amount>23)
                    throw new ArgumentException("Stunde: ganze Zahl 0 bis 23, Set.");
            } else if(request.Type!="action")
                throw new ArgumentException("Nur ausdrückliche Einmalaktionen sind verfügbar.");
            // Shared path for the one-shot actions 0-6, 9 and 10; 7 and 8 left above.
            busy=true; bool consumed=false;int serial=revocation;
            try {
                // Rejects the request unless the game is in story mode with the observed player.
                Frame frame=ReadFrame(out PlayMode current);
                if(!MatchesObserved(frame)||current!=PlayMode.SinglePlayer){
                    Retire();throw new IOException("Kein sicherer Story-Spielstand.");
                }
                // coreBefore, maxHealth and cash are read before commit and compared after
                // DemandFrame, to catch a change in between.
                int target=frame.Ped;int coreBefore=0,maxHealth=0,cash=0;
                // For core fills the index doubles as the native core index; the value is
                // validated before writing.
                if(index<=2)ValidCore(native.Core(target,index));
                // Horse stamina (4) and horse heal (9) act on the ridden own saddle horse instead
                // of the player.
                if(index==4||index==9)target=OwnedMount(frame);
                // Health must lie in 1..max, and max must not exceed 16777216 (2^24), up to which
                // float holds every integer exactly.
                if(index==9){coreBefore=native.Health(target);maxHealth=native.MaxHealth(target);ValidHealth(coreBefore,maxHealth);}
                // The cash check computes current+10000 in long, so the later addition cannot pass
                // int.MaxValue.
                if(index==10){cash=native.Cash();ValidCash(cash);}
                if(index==5&&native.Bounty(frame.Player)<0)throw new IOException("Ungültiges Kopfgeld.");
                // The default result: the requested hour for the clock, 0 for bounty, and 100 for
                // fills.
                double result=index==6?request.Amount:(index==5?0:100);
                DemandFrame(frame,serial);
                // Mount, health and cash are re-read after the frame check, and any difference
                // aborts before commit.
                if(index==4||index==9){if(OwnedMount(frame)!=target)throw new IOException("Pferd wurde gewechselt.");}
                if(index==9){if(native.Health(target)!=coreBefore||native.MaxHealth(target)!=maxHealth)throw new IOException("Pferdegesundheit wurde geändert.");}
                if(index==10&&native.Cash()!=cash)throw new IOException("Guthaben wurde geändert.");
                // Those extra reads came after the first DemandFrame, so the frame is verified
                // once more before committing.
                if(index==4||index==9||index==10)DemandFrame(frame,serial);
                // The revocation serial is checked on both sides of the commit, and the admission
                // once more after it.
                if(serial!=revocation||!bridge.TryCommitGuarded(request.AcceptedTicket,() => consumed=true)
                    ||serial!=revocation||!bridge.IsAdmissionCurrent(request.AcceptedTicket))
                    throw new IOException("Auftrag beendet/abgelaufen. Keine Wiederholung.");
                // One native write per index. Index 9 heals by the missing amount, and skips the
                // heal at full health. Index 10 adds 10000 through AddCash with a fixed argument;
                // a false return counts as unconfirmed.
                if(index<=2)native.SetCore(target,index,100);
                else if(index==3||index==4)native.RestoreStamina(target,100);
                else if(index==5)native.ClearBounty(frame.Player);
                else if(index==6)native.SetClock((int)request.Amount,0,0);
                else {if(index==9&&coreBefore!=maxHealth&&!native.Heal(target,maxHealth-coreBefore))
                        throw new IOException("Heilung nicht bestätigt.");
                    if(index==10&&!native.AddCash(10000,752097756u))throw new IOException("Geldzugabe nicht bestätigt.");
                }
                // Horse heal and cash re-verify the frame after writing and report the read-back
                // value as the result.
                if(index==9||index==10){
                    DemandFrame(frame,serial);
                    if(index==9&&OwnedMount(frame)!=target)throw new IOException("Pferd nach Aktion geändert.");
                    // Cash is reported divided by 100: 250000 becomes 2500.0.
                    result=index==9?native.Health(target):native.Cash()/100.0;
                }
                return new Reply{Capabilities=CapabilityList(),Active=Active(),Result=result};
            }catch(Exception x){return new Reply{Ok=false,ErrorCode=consumed?"outcome_unknown_no_retry":"action_denied",
                Error=consumed?"Aktion möglicherweise ausgeführt; nicht automatisch wiederholen. "+x.Message:x.Message};}
            finally{busy=false;}
        }
    }
    private static void ValidHealth(int current,int maximum){
        // The 2^24 ceiling keeps the heal amount exactly representable as float, which the sweeps
        // check as well.
        if(current<=0||maximum<=0||current>maximum||maximum>16777216)throw new IOException("Pferdegesundheit außerhalb der präzisen Heilgrenze.");
    }
    /// <summary>
    /// Rejects negative balances and balances where adding 10000 would overflow int.
    /// </summary>
    private static void ValidCash(int current){if(current<0||current+10000L>int.MaxValue)throw new IOException("Guthaben außerhalb der sicheren Eingabegrenze.");}
    /// <summary>
    /// Stamina holds. The Intent stores mount 0, and Maintain chooses the ridden saddle horse on
    /// each tick.
    /// </summary>
    private Reply Toggle(Request request,bool horse) {
        if(request.Type!="toggle")throw new ArgumentException("Dauerfunktion benötigt einen ausdrücklichen Schalter.");
        // Turning off clears the slot inside the guarded commit and needs no game state.
        if(!request.Enabled) {
            if(!bridge.TryCommitGuarded(request.AcceptedTicket,() => {
                if(horse)Interlocked.Exchange(ref horseHold,null);else Interlocked.Exchange(ref playerHold,null);
            }))throw new IOException("Schalterauftrag ist beendet.");
            return new Reply{Active=Active()};
        }
        // Arming needs a validated story frame, then a DemandFrame, before committing.
        int serial=revocation;PlayMode current;Frame frame=ReadFrame(out current);
        if(!MatchesObserved(frame)||current!=PlayMode.SinglePlayer){Retire();throw new IOException("Spieler nicht bereit.");}
        int mount=0;DemandFrame(frame,serial);
        if(serial!=revocation||!bridge.TryCommitGuarded(request.AcceptedTicket,() => {
            // Expiry is 3*frequency from now; later snapshots renew it.
            Intent installed=new Intent(request.AcceptedTicket,frame,mount,serial,now()+(3*frequency));
            if(horse)horseHold=installed;else playerHold=installed;
        })) throw new IOException("Aktivierung abgelaufen.");
        return new Reply{Active=Active()};
    }
    // Even a still-current AdmissionTicket is not authority after disposal.
    private bool Live(Intent intent){return intent!=null&&!disposed&&intent.Serial==revocation&&now()<Interlocked.Read(ref intent.Expires)&&bridge.IsAdmissionCurrent(intent.Ticket);}
    /// <summary>
    /// Clears only if the slot still holds this instance, so an intent installed meanwhile
    /// survives.
    /// </summary>
    private void ClearExact(ref Intent slot,Intent intent){Interlocked.CompareExchange(ref slot,null,intent);}
    /// <summary>
    /// Unlike the other sweeps this one is not throttled and runs every tick; it also needs the
    /// tick's mode to be SinglePlayer.
    /// </summary>
    private void Maintain(ref Intent slot, bool horse) {
        Intent intent=Volatile.Read(ref slot);
        // The horse set is captured before reading, so a failed horse lookup clears exactly these
        // instances.
        HorseSelection captured=horse?CaptureHorse():new HorseSelection();
        if(intent==null)return;
        if(!Live(intent)){ClearExact(ref slot,intent);return;}
        try{
            Frame observed=this.observed;
            if(!MatchesObserved(observed)||mode!=PlayMode.SinglePlayer||observed.Player!=intent.Player||
                observed.Ped!=intent.Ped){Retire();return;}
            // Target 0 means no saddle horse is ridden; skip without disarming.
            int target=horse?CurrentHorse(observed,captured):observed.Ped;if(target<=0)return;
            // For a horse the frame check is repeated around a second BoundHorse check, so the
            // horse and the frame are confirmed together just before the write.
            DemandFrame(observed,intent.Serial);
            if(horse&&BoundHorse(observed,target,captured)==0)return;
            if(horse)DemandFrame(observed,intent.Serial);
            if(horse&&BoundHorse(observed,target,captured)==0)return;
            // Re-checks ownership and liveness, because DemandFrame reads may take time.
            if(Volatile.Read(ref slot)!=intent||!Live(intent))return;
            if(horse) {
                if(!ReferenceEquals(Volatile.Read(ref slot),intent)||disposed||intent.Serial!=revocation)return;
            }
            // Any exception above skips this reset and clears just this hold.
            native.StaminaReset(target);
        }catch{ClearExact(ref slot,intent);}
    }
    /// <summary>
    /// Heartbeat: every snapshot pushes all held expiries to now+3*frequency. Without reads, holds
    /// lapse about three seconds later.
    /// </summary>
    private void RenewFromRequest(Request request){
        Intent player=Volatile.Read(ref playerHold),horse=Volatile.Read(ref horseHold),combo=Volatile.Read(ref healthCombo);
        // With nothing armed there is nothing to renew and no commit is attempted.
        if(combo==null&&player==null&&horse==null&&!HasCoreIntent()&&Volatile.Read(ref horseHealthHold)==null&&!HasWeaponIntent()&&Volatile.Read(ref currentWeapon)==null&&Volatile.Read(ref deadEyeHold)==null)return;
        long expiry=now()+(3*frequency);
        // All renewals happen inside one guarded commit; if it is refused the read fails.
        if(!bridge.TryCommitGuarded(request.AcceptedTicket,() => {
            Renew(player,request.AcceptedTicket,expiry);Renew(horse,request.AcceptedTicket,expiry);
            Renew(Volatile.Read(ref horseHealthHold),request.AcceptedTicket,expiry);
            for(int i=0;i<coreHolds.Length;i++)Renew(Volatile.Read(ref coreHolds[i]),request.AcceptedTicket,expiry);
            RenewWeapons(request.AcceptedTicket,expiry);RenewCurrentWeapon(request.AcceptedTicket,expiry);
            Renew(combo,request.AcceptedTicket,expiry);Renew(Volatile.Read(ref deadEyeHold),request.AcceptedTicket,expiry);
        }))throw new IOException("Leseberechtigung beendet.");
    }
    /// <summary>
    /// Extends only a hold that is still Live and was armed by a ticket of the same connection
    /// birth, birth epoch and generation, so an expired hold is never revived.
    /// </summary>
    private void Renew(Intent intent,AdmissionTicket current,long expiry){
        if(Live(intent)&&current!=null&&current.ConnectionBirth==intent.Ticket.ConnectionBirth&&
            current.BirthEpoch==intent.Ticket.BirthEpoch&&current.Generation==intent.Ticket.Generation)Interlocked.Exchange(ref intent.Expires,expiry);
    }
    /// <summary>
    /// Lists the feature ids whose holds are currently Live.
    /// </summary>
    private string[] Active() {List<string> active=new List<string>(8);if(Live(Volatile.Read(ref playerHold)))active.Add("stamina-hold");if(Live(Volatile.Read(ref horseHold)))active.Add("horse-stamina-hold");
        for(int i=0;i<coreHolds.Length;i++)if(Live(Volatile.Read(ref coreHolds[i])))active.Add(CoreHoldIds[i]);
        if(Live(Volatile.Read(ref horseHealthHold)))active.Add("horse-health-hold");
        AddWeaponActive(active);AddCurrentWeaponActive(active);
        // The health combo is judged by its lease (ownership, serial, admission and expiry).
        Intent health=Volatile.Read(ref healthCombo);long unusedStamp;
        if(health!=null&&ComboLease(health,out unusedStamp))active.Add("health-core-hold");
        if(Live(Volatile.Read(ref deadEyeHold)))active.Add(DeadEyeId);
        return active.ToArray();
    }
    /// <summary>
    /// Full read of player cores, bounty, clock, horse cores and weapon holds, then renewal of hold
    /// expiries.
    /// </summary>
    private Reply Snapshot(Request request) {
        int serial=revocation;Frame frame=ReadFrame(out PlayMode current);
        if(!MatchesObserved(frame)||current!=PlayMode.SinglePlayer){Retire();throw new IOException("Story-Spielstand nicht bereit.");}
        Reply reply=new Reply{Version="0.1.5",Capabilities=CapabilityList()};
        // Player cores 0-2 are written under both the fill id and the hold id.
        for(int i=0;i<3;i++){
            int value=native.Core(frame.Ped,i);ValidCore(value);
            reply.Values[Features[i]]=value;
            // CoreHoldIds[2] is a horse id, so core index 2 is reported under core-deadeye-hold
            // instead.
            reply.Values[i==2?"core-deadeye-hold":CoreHoldIds[i]]=value;
        }
        int bounty=native.Bounty(frame.Player),hour=native.Hour(),minute=native.Minute(),second=native.Second();
        // Bounty must be non-negative and the clock a valid 24-hour time, or the snapshot fails.
        if(bounty<0||hour<0||hour>23||minute<0||minute>59||second<0||second>59)throw new IOException("Ungültiger Lesewert.");
        reply.Values["bounty-clear"]=bounty;reply.Values["clock-hour"]=hour;
        reply.Values["deadeye-hold-failed"]=deadEyeFaulted?1:0;
        // Horse values are read before the final frame check, so a context change discards them.
        ReadHorseSnapshot(frame,serial,reply);
        DemandFrame(frame,serial);
        // Renewal happens only after the frame is verified.
        RenewFromRequest(request);
        AddWeaponSnapshot(reply);
        reply.Active=Active();
        return reply;
    }
    /// <summary>
    /// Disarming the ledger and turning off the reload helper go together with clearing the slot.
    /// </summary>
    private void DisarmCurrentWeapon(){
        weaponLedger.Disarm();Interlocked.Exchange(ref currentWeapon,null);
        if(currentReload!=null)currentReload.Off();
    }
    /// <summary>
    /// Stricter than Live: it is also false outside a validated tick on the tick thread, and expiry
    /// is judged at the given stamp rather than now.
    /// </summary>
    private bool CurrentWeaponPure(CurrentWeaponIntent intent,long stamp){
        return intent!=null&&!disposed&&insideTick&&Thread.CurrentThread.ManagedThreadId==tickThread&&
            modeValidatedThisTick&&intent.Scope.Serial==revocation&&
            ReferenceEquals(Volatile.Read(ref currentWeapon),intent)&&
            stamp<Interlocked.Read(ref intent.Scope.Expires)&&
            bridge.IsAdmissionCurrent(intent.Scope.Ticket);
    }
    /// <summary>
    /// Needs schema 1 and a nonce accepted by Rdr2PauseResume.Nonce, for both on and off.
    /// </summary>
    private Reply ToggleCurrentWeapon(Request request){
        if(request.Type!="toggle"||request.WeaponSchema!=1||!Rdr2PauseResume.Nonce(request.WeaponNonce))
            throw new ArgumentException("Waffenwunsch benötigt Schema1 und gültige Nonce.");
        // Off always tells the ledger; the active intent is cleared only when its nonce matches
        // the request.
        if(!request.Enabled){
            if(!bridge.TryCommitGuarded(request.AcceptedTicket,() => {
                weaponLedger.Off(request.WeaponNonce);CurrentWeaponIntent i=Volatile.Read(ref currentWeapon);
                if(i!=null&&i.Entry.Nonce==request.WeaponNonce){
                    weaponLedger.End(i.Entry,"off",string.Empty);Interlocked.Exchange(ref currentWeapon,null);
                    if(currentReload!=null)currentReload.Off();
                }
            }))throw new IOException("Ausschaltauftrag beendet.");
            return new Reply{Active=Active(),Capabilities=CapabilityList()};
        }
        // Without a reload native, enabling returns success but installs nothing.
        if(currentReload==null)return new Reply{Active=Active(),Capabilities=CapabilityList()};
        int serial=revocation;Frame frame=ReadFrame(out PlayMode current);
        if(!MatchesObserved(frame)||current!=PlayMode.SinglePlayer){Retire();
            throw new IOException("Story nicht bereit.");}
        // checked guards the expiry sum against overflow.
        long stamp=now();long expiry=checked(stamp+3*frequency);
        DemandFrame(frame,serial);
        if(disposed||serial!=revocation||!bridge.TryCommitGuarded(request.AcceptedTicket,() => {
            // The ledger may decline the selection; then nothing is installed, yet the reply is
            // still a success.
            Rdr2WeaponLedger.Entry entry=weaponLedger.Select(request.WeaponNonce,request.WeaponMode);
            if(entry==null)return;
            CurrentWeaponIntent intent=new CurrentWeaponIntent{
                Scope=new Intent(request.AcceptedTicket,frame,0,serial,expiry),Entry=entry};
            Interlocked.Exchange(ref currentWeapon,intent);currentReload.Arm();
        }))throw new IOException("Waffenaktivierung beendet.");
        return new Reply{Active=Active(),Capabilities=CapabilityList()};
    }
    /// <summary>
    /// Drops the intent once it stops being pure, then lets the reload helper sweep with a fresh
    /// context. A terminal reload state ends the ledger entry.
    /// </summary>
    private void MaintainCurrentWeapon(){
        CurrentWeaponIntent i=Volatile.Read(ref currentWeapon);if(i==null)return;
        long stamp=now();
        // Only disarms if the slot still holds this instance, so a replacement intent is kept.
        if(!CurrentWeaponPure(i,stamp)){
            if(ReferenceEquals(Volatile.Read(ref currentWeapon),i))DisarmCurrentWeapon();
            return;
        }
        // A different player or ped than at arming retires everything.
        Frame observed=this.observed;
        if(!MatchesObserved(observed)||observed.Player!=i.Scope.Player||
            observed.Ped!=i.Scope.Ped){Retire();return;}
        Lanrenix.Rdr2.WeaponAlternative.ReloadState state=currentReload.Sweep(stamp,
            () => new CurrentContext(this,i,observed,stamp));
        // CompareExchange leaves a newer intent in place.
        if(state.Terminal){
            weaponLedger.End(i.Entry,state.Code,state.Detail);
            Interlocked.CompareExchange(ref currentWeapon,null,i);
        }
    }
    /// <summary>
    /// Uses the ledger status for the request's nonce, overlaid with live reload state only when
    /// that nonce is the pure, current intent.
    /// </summary>
    private void AddCurrentWeaponStatus(Reply reply,Request request){
        Rdr2WeaponStatus status=weaponLedger.Status(request.WeaponNonce);
        CurrentWeaponIntent i=Volatile.Read(ref currentWeapon);
        long stamp=now();
        if(i!=null&&i.Entry.Nonce==status.Nonce&&CurrentWeaponPure(i,stamp)&&
            weaponLedger.Current(i.Entry)){
            Lanrenix.Rdr2.WeaponAlternative.ReloadState reload=currentReload.State;
            status.Selected=reload.Selected;status.Active=reload.Active;
            status.Code=reload.Code;status.Detail=reload.Detail;
        }
        reply.Rdr2Weapon=status;
    }
    /// <summary>
    /// Listed as active only when pure, ledger-current and the reload helper reports Active.
    /// </summary>
    private void AddCurrentWeaponActive(List<string> active){
        CurrentWeaponIntent i=Volatile.Read(ref currentWeapon);long stamp=now();
        if(CurrentWeaponPure(i,stamp)&&weaponLedger.Current(i.Entry)&&
            currentReload.State.Active)active.Add(CurrentWeaponId);
    }
    private void RenewCurrentWeapon(AdmissionTicket ticket,long expiry){
        CurrentWeaponIntent i=Volatile.Read(ref currentWeapon);
        if(i!=null)Renew(i.Scope,ticket,expiry);
    }
    /// <summary>
    /// Resetting nextDeadEyeSweep lets the next armed hold sweep at once.
    /// </summary>
    private void DisarmDeadEye(){
        Interlocked.Exchange(ref deadEyeHold,null);nextDeadEyeSweep=0;
    }
    /// <summary>
    /// Checks ownership, serial and admission but not expiry; callers compare Expires on their own.
    /// </summary>
    private bool DeadEyeCurrent(Intent intent){
        return intent!=null&&!disposed&&intent.Serial==revocation&&
            ReferenceEquals(Volatile.Read(ref deadEyeHold),intent)&&
            bridge.IsAdmissionCurrent(intent.Ticket);
    }
    /// <summary>
    /// Off also resets deadEyeFaulted.
    /// </summary>
    private Reply ToggleDeadEye(Request request){
        if(request.Type!="toggle")throw new ArgumentException("Dead-Eye-Dauerfunktion benötigt einen Schalter.");
        if(!request.Enabled){
            if(!bridge.TryCommitGuarded(request.AcceptedTicket,() => {
                Interlocked.Exchange(ref deadEyeHold,null);deadEyeFaulted=false;
            }))throw new IOException("Dead-Eye-Schalterauftrag beendet.");
            return new Reply{Active=Active()};
        }
        // Needs both the dead-eye and frame-count interfaces; the same pair decides the
        // capability.
        if(!(native is IRdrDeadEyeNative)||!(native is IRdrFrameNative))
            throw new IOException("Dead-Eye-Frameschnittstelle nicht vorhanden.");
        int serial=revocation;Frame frame=ReadFrame(out PlayMode current);
        if(!MatchesObserved(frame)||current!=PlayMode.SinglePlayer){Retire();
            throw new IOException("Spieler nicht bereit.");}
        // The slot is captured before the native reads, and activation fails if it was replaced
        // meanwhile.
        Intent expected=Volatile.Read(ref deadEyeHold);long stamp=now();
        long expiry=checked(stamp+3*frequency);
        Intent intent=new Intent(request.AcceptedTicket,frame,0,serial,expiry);
        DemandFrame(frame,serial);
        // The commit succeeds only if the slot is unchanged. Afterwards the new intent must itself
        // pass DeadEyeCurrent, or it is removed again.
        if(disposed||serial!=revocation||
            !ReferenceEquals(Volatile.Read(ref deadEyeHold),expected)||
            !bridge.TryCommitGuarded(request.AcceptedTicket,() => {
                Interlocked.Exchange(ref deadEyeHold,intent);deadEyeFaulted=false;
                // The first write waits one quarter second from activation.
                nextDeadEyeSweep=checked(stamp+QuarterSecondTicks);
            })||!DeadEyeCurrent(intent)){
            ClearExact(ref deadEyeHold,intent);throw new IOException("Dead-Eye-Aktivierung beendet.");
        }
        return new Reply{Active=Active(),Capabilities=CapabilityList()};
    }
    /// <summary>
    /// Restores dead eye at most every quarter second. The write happens only when the game frame
    /// counter is the same before and after two frame verifications, so every check and the write
    /// fall within one game frame.
    /// </summary>
    private void MaintainDeadEye(){
        Intent intent=Volatile.Read(ref deadEyeHold);if(intent==null)return;
        // Becomes true just before the native write, so only failures that may have written set
        // the faulted flag.
        bool writeMayHaveStarted=false;
        try{
            long stamp=now();
            if(!DeadEyeCurrent(intent)||stamp>=Interlocked.Read(ref intent.Expires)){
                ClearExact(ref deadEyeHold,intent);return;
            }
            // The sweep time is advanced before the checks, so a skipped attempt waits a further
            // quarter second.
            if(stamp<nextDeadEyeSweep)return;
            nextDeadEyeSweep=checked(stamp+QuarterSecondTicks);
            Frame observed=this.observed;
            if(!MatchesObserved(observed)||observed.Player!=intent.Player||
                observed.Ped!=intent.Ped){Retire();return;}
            // A negative frame count skips the sweep without disarming.
            int frameCount=((IRdrFrameNative)native).FrameCount();if(frameCount<0)return;
            DemandFrame(observed,intent.Serial);DemandFrame(observed,intent.Serial);
            // A frame boundary crossed during verification skips this sweep.
            if(((IRdrFrameNative)native).FrameCount()!=frameCount)return;
            if(!DeadEyeCurrent(intent)||stamp>=Interlocked.Read(ref intent.Expires))return;
            writeMayHaveStarted=true;
            ((IRdrDeadEyeNative)native).RestoreDeadEye(observed.Player,-1,false);
        }catch{
            // Only the call that actually removed this intent marks the fault.
            if(ReferenceEquals(Interlocked.CompareExchange(ref deadEyeHold,null,intent),intent)&&writeMayHaveStarted)
                deadEyeFaulted=true;
        }
    }
    /// <summary>
    /// Health combo: keeps the health core at 100 and heals health up to its maximum.
    /// </summary>
    private void DisarmHealthCombo() {Interlocked.Exchange(ref healthCombo,null);nextHealthComboSweep=0;}
    private bool ComboCurrent(Intent intent){
        return intent!=null&&!disposed&&intent.Serial==revocation&&
            ReferenceEquals(Volatile.Read(ref healthCombo),intent)&&
            bridge.IsAdmissionCurrent(intent.Ticket);
    }
    /// <summary>
    /// Stamps now and checks ownership and expiry together; ComboFinal repeats the check at the
    /// same stamp.
    /// </summary>
    private bool ComboLease(Intent intent,out long stamp){
        stamp=now();return ComboCurrent(intent)&&stamp<Interlocked.Read(ref intent.Expires);
    }
    private bool ComboFinal(Intent intent,long stamp){
        return ComboCurrent(intent)&&stamp<Interlocked.Read(ref intent.Expires);
    }
    /// <summary>
    /// Unlike the other toggles, failures here are rethrown rather than turned into an error reply.
    /// </summary>
    private Reply ToggleHealthCombo(Request request) {
        if(request.Type!="toggle") throw new ArgumentException("Automatisches Heilen benötigt einen Schalter.");
        if(!request.Enabled) {
            if(!bridge.TryCommitGuarded(request.AcceptedTicket,() => {Interlocked.Exchange(ref healthCombo,null);}))
                throw new IOException("Heilungsauftrag beendet.");
            return new Reply{Active=Active()};
        }
        // expected captures the slot before reading, so concurrent replacement fails the
        // activation.
        busy=true;Intent installed=null,expected=Volatile.Read(ref healthCombo);
        try{
            int serial=revocation;Frame frame=ReadFrame(out PlayMode current);
            if(!MatchesObserved(frame)||current!=PlayMode.SinglePlayer)
                {Retire();throw new IOException("Spieler nicht bereit.");}
            // Health core and health are both read, validated, and compared again after
            // DemandFrame.
            int core=native.Core(frame.Ped,0);ValidCore(core);
            int health=native.Health(frame.Ped),maximum=native.MaxHealth(frame.Ped);
            ValidHealth(health,maximum);
            long stamp=now();long expiry=checked(stamp+3*frequency);
            installed=new Intent(request.AcceptedTicket,frame,0,serial,expiry);
            DemandFrame(frame,serial);
            // Any change between the reads aborts activation.
            if(native.Core(frame.Ped,0)!=core||native.Health(frame.Ped)!=health||native.MaxHealth(frame.Ped)!=maximum)
                throw new IOException("Gesundheitszustand während Aktivierung geändert.");
            // After commit the installed hold must still pass ComboFinal at the activation stamp.
            if(disposed||serial!=revocation||!ReferenceEquals(Volatile.Read(ref healthCombo),expected)||
                !bridge.TryCommitGuarded(request.AcceptedTicket,() => {Interlocked.Exchange(ref healthCombo,installed);
                    nextHealthComboSweep=checked(stamp+QuarterSecondTicks);})||!ComboFinal(installed,stamp))
                throw new IOException("Heilungsaktivierung nicht mehr freigegeben.");
            return new Reply{Active=Active(),Capabilities=CapabilityList()};
        }catch{
            // Removes only the hold this call installed, then rethrows.
            if(installed!=null)ClearExact(ref healthCombo,installed);throw;
        }finally{busy=false;}
    }
    /// <summary>
    /// Two stages per sweep: raise the health core to 100, then heal health to its maximum. Each
    /// write is preceded by a lease check, a frame check, a re-read of the value and a final lease
    /// check at the same stamp.
    /// </summary>
    private void MaintainHealthCombo() {
        Intent intent=Volatile.Read(ref healthCombo);if(intent==null)return;
        try{
            long stamp;if(!ComboLease(intent,out stamp)){ClearExact(ref healthCombo,intent);return;}
            // Throttled to one sweep per quarter second.
            if(stamp<nextHealthComboSweep)return;nextHealthComboSweep=checked(stamp+QuarterSecondTicks);
            Frame observed=this.observed;
            if(!MatchesObserved(observed)||observed.Player!=intent.Player||observed.Ped!=intent.Ped)
                {Retire();return;}
            int core=native.Core(observed.Ped,0);ValidCore(core);
            // Only writes the core when it is below full.
            if(core<100) {
                if(!ComboLease(intent,out stamp)){ClearExact(ref healthCombo,intent);return;}
                DemandFrame(observed,intent.Serial);
                // A value changed since the first read throws, which clears the hold.
                if(native.Core(observed.Ped,0)!=core)throw new IOException("Gesundheitskern inzwischen geändert.");
                if(!ComboFinal(intent,stamp))return;
                native.SetCore(observed.Ped,0,100);
            }
            // The heal stage still runs after a core write, if the hold remains current.
            if(!ComboCurrent(intent))return;
            int health=native.Health(observed.Ped),maximum=native.MaxHealth(observed.Ped);ValidHealth(health,maximum);
            // Example: health 150 and maximum 200 give an amount of 50.
            if(health==maximum)return;int amount=checked(maximum-health);
            // The amount must survive a round trip through float unchanged, or the hold is
            // cleared.
            if(amount<=0||(int)(float)amount!=amount)throw new IOException("Heilbetrag nicht exakt.");
            if(!ComboLease(intent,out stamp)){ClearExact(ref healthCombo,intent);return;}
            DemandFrame(observed,intent.Serial);
            if(native.Health(observed.Ped)!=health||native.MaxHealth(observed.Ped)!=maximum)
                throw new IOException("Gesundheit oder Maximum inzwischen geändert.");
            if(!ComboFinal(intent,stamp))return;
            // A heal the native does not confirm disarms the hold.
            if(!native.Heal(observed.Ped,amount))ClearExact(ref healthCombo,intent);
        }catch{ClearExact(ref healthCombo,intent);}
    }
    /// <summary>
    /// Reads the four horse-bound slots so a later failure can clear exactly these instances.
    /// </summary>
    private HorseSelection CaptureHorse(){return new HorseSelection{Outer=Volatile.Read(ref horseHold),
        HealthCore=Volatile.Read(ref coreHolds[2]),StaminaCore=Volatile.Read(ref coreHolds[3]),
        Heal=Volatile.Read(ref horseHealthHold)};}
    private void ClearHorse(HorseSelection captured){
        ClearExact(ref horseHold,captured.Outer);
        ClearExact(ref coreHolds[2],captured.HealthCore);
        ClearExact(ref coreHolds[3],captured.StaminaCore);
        ClearExact(ref horseHealthHold,captured.Heal);
    }
    /// <summary>
    /// Returns 0 when the ped is not on its own saddle horse. A dead or missing saddle horse, or
    /// any native error, clears the captured horse holds and rethrows.
    /// </summary>
    private int CurrentHorse(Frame frame,HorseSelection captured){
        try{int mount=native.Mount(frame.Ped),saddle=native.SaddleHorse(frame.Player);
            if(mount<=0||mount!=saddle)return 0;
            if(!native.Exists(mount)||native.Dead(mount))throw new IOException("Eigenes Reitpferd nicht lebend verfügbar.");
            return mount;
        }catch{ClearHorse(captured);throw;}
    }
    /// <summary>
    /// Returns 0 when the ridden horse is no longer the expected one, which callers treat as skip.
    /// </summary>
    private int BoundHorse(Frame frame,int expected,HorseSelection captured){
        int current=CurrentHorse(frame,captured);if(current!=expected)return 0;return current;
    }
    private void DisarmHorseHealth(){Interlocked.Exchange(ref horseHealthHold,null);nextHorseHealthSweep=0;}
    /// <summary>
    /// Enabling reads no horse; the stored horse is 0 and each sweep picks the ridden saddle horse.
    /// </summary>
    private Reply ToggleHorseHealth(Request request) {
        if(request.Type!="toggle")throw new ArgumentException("Automatische Pferdeheilung benötigt einen Schalter.");
        if(!request.Enabled) {
            if(!bridge.TryCommitGuarded(request.AcceptedTicket,() => Interlocked.Exchange(ref horseHealthHold,null)))
                throw new IOException("Pferdeheilungsauftrag beendet.");
            return new Reply{Active=Active()};
        }
        // busy blocks nested requests while the activation runs.
        busy=true;
        try{
            int serial=revocation;Frame observed=ReadFrame(out PlayMode current);
            if(!MatchesObserved(observed)||current!=PlayMode.SinglePlayer)
                {Retire();throw new IOException("Spieler nicht bereit.");}
            int expected=0;DemandFrame(observed,serial);
            if(serial!=revocation||!bridge.TryCommitGuarded(request.AcceptedTicket,() =>
                    horseHealthHold=new Intent(request.AcceptedTicket,observed,expected,serial,now()+(3*frequency)))
                ||serial!=revocation||disposed||!bridge.IsAdmissionCurrent(request.AcceptedTicket))
                throw new IOException("Pferdeheilung nicht mehr freigegeben.");
            return new Reply{Active=Active()};
        }finally{busy=false;}
    }
    private bool HorseHealthWriteAllowed(Intent intent){
        return Live(intent)&&ReferenceEquals(Volatile.Read(ref horseHealthHold),intent)&&!disposed&&intent.Serial==revocation;
    }
    /// <summary>
    /// Liveness is checked on every tick, the write pass only once per quarter second.
    /// </summary>
    private void MaintainHorseHealth() {
        Intent intent=Volatile.Read(ref horseHealthHold);if(intent==null)return;
        if(!Live(intent)){ClearExact(ref horseHealthHold,intent);return;}
        long current=now();if(current<nextHorseHealthSweep)return;
        nextHorseHealthSweep=checked(current+QuarterSecondTicks);
        HorseSelection captured=CaptureHorse();
        try{
            Frame observed=this.observed;
            if(!MatchesObserved(observed)||observed.Player!=intent.Player||observed.Ped!=intent.Ped)
                {Retire();return;}
            // Not riding the saddle horse skips the sweep and keeps the hold armed.
            int target=CurrentHorse(observed,captured);if(target<=0)return;
            int health=native.Health(target),maximum=native.MaxHealth(target);
            // A horse already at full health needs nothing.
            ValidHealth(health,maximum);if(health==maximum)return;
            int amount=checked(maximum-health);
            // Same float exactness rule as the health combo.
            if(amount<=0||(int)(float)amount!=amount)throw new IOException("Heilbetrag nicht exakt.");
            int repeatedHealth=native.Health(target),repeatedMaximum=native.MaxHealth(target);
            // Two reads that disagree disarm the hold rather than skip.
            if(repeatedHealth!=health||repeatedMaximum!=maximum){ClearExact(ref horseHealthHold,intent);return;}
            // The horse binding is checked on both sides of the frame verification.
            if(BoundHorse(observed,target,captured)==0)return;
            DemandFrame(observed,intent.Serial);
            if(BoundHorse(observed,target,captured)==0)return;
            if(!HorseHealthWriteAllowed(intent))return;
            // A heal the native does not confirm disarms the hold.
            if(!native.Heal(target,amount))ClearExact(ref horseHealthHold,intent);
        }catch{ClearExact(ref horseHealthHold,intent);}
    }
    /// <summary>
    /// Ids 0-17 and 22 are always offered; the weapon ids 18-21 only with a weapon native. Current
    /// weapon and dead eye depend on their optional interfaces.
    /// </summary>
    private string[] CapabilityList(){var c=new List<string>();for(int i=0;i<23;i++)if(i<18||i==22||weaponNative!=null)c.Add(Features[i]);
        if(currentReload!=null)c.Add(CurrentWeaponId);
        if(native is IRdrDeadEyeNative&&native is IRdrFrameNative)c.Add(DeadEyeId);
        return c.ToArray();}
    private bool HasWeaponIntent(){return Volatile.Read(ref weaponHolds[0])!=null||Volatile.Read(ref weaponHolds[1])!=null;}
    /// <summary>
    /// Sweep times are reset so a newly armed hold sweeps on its first tick.
    /// </summary>
    private void DisarmWeapons(){
        for(int i=0;i<2;i++){Interlocked.Exchange(ref weaponHolds[i],null);nextWeaponSweep[i]=0;}
    }
    /// <summary>
    /// Clears only when the slot still holds the captured instance.
    /// </summary>
    private void ClearWeapon(int slot,WeaponIntent captured){
        Interlocked.CompareExchange(ref weaponHolds[slot],null,captured);
    }
    /// <summary>
    /// Ownership, serial and admission without expiry; WeaponLive adds the Live check, which
    /// includes expiry.
    /// </summary>
    private bool WeaponCurrent(int slot,WeaponIntent intent){
        return intent!=null&&!disposed&&intent.Scope.Serial==revocation&&
            ReferenceEquals(Volatile.Read(ref weaponHolds[slot]),intent)&&
            bridge.IsAdmissionCurrent(intent.Scope.Ticket);
    }
    private bool WeaponLive(int slot,WeaponIntent intent){return intent!=null&&Live(intent.Scope)&&WeaponCurrent(slot,intent);}
    /// <summary>
    /// The ?. passes null for an empty slot, and Live(null) rejects it.
    /// </summary>
    private void RenewWeapons(AdmissionTicket current,long expiry){
        for(int i=0;i<2;i++)Renew(Volatile.Read(ref weaponHolds[i])?.Scope,current,expiry);
    }
    private void AddWeaponActive(List<string> active){
        for(int i=0;i<2;i++)if(WeaponLive(i,Volatile.Read(ref weaponHolds[i])))active.Add(Features[20+i]);
    }
    /// <summary>
    /// Reports the selected weapon number 1-4 for a live automatic hold, or 0.
    /// </summary>
    private void AddWeaponSnapshot(Reply reply){
        if(weaponNative==null)return;
        for(int i=0;i<2;i++){WeaponIntent intent=Volatile.Read(ref weaponHolds[i]);
            reply.Values[Features[20+i]]=WeaponLive(i,intent)?intent.Selected:0;}
    }
    /// <summary>
    /// Throws unless the weapon is owned and has an ammo type. While reloading it returns only Type
    /// and Reloading=true; otherwise totals and clip are validated against fixed bounds.
    /// </summary>
    private WeaponState ReadWeapon(Frame frame,uint hash,bool clip){
        if(!weaponNative.HasWeapon(frame.Ped,hash))throw new IOException("Ausgewählte Waffe nicht im eigenen Inventar.");
        uint type=weaponNative.AmmoType(frame.Ped,hash);if(type==0)throw new IOException("Kein bestehender Munitionstyp.");
        // Callers test Reloading before using any numbers, because they are all zero here.
        if(weaponNative.Reloading(frame.Ped))return new WeaponState{Type=type,Reloading=true};
        int total=weaponNative.AmmoTotal(frame.Ped,type),maximum;
        // Total must be in 1..maximum, and both at most 1,000,000.
        if(!weaponNative.MaxAmmo(frame.Ped,hash,out maximum)||total<=0||maximum<=0||total>maximum||
            total>1000000||maximum>1000000)throw new IOException("Munitionsbestand oder Kapazität nicht sicher lesbar.");
        WeaponState state=new WeaponState{Type=type,Total=total,Maximum=maximum};
        if(clip){int current;
            if(!weaponNative.ClipAmmo(frame.Ped,hash,out current))throw new IOException("Magazin nicht lesbar.");
            int size=weaponNative.ClipSize(hash);
            // Clip size 1..1000, with the clip within both the size and the total.
            if(size<=0||size>1000||current<0||current>size||current>total)throw new IOException("Magazinbestand oder Größe ungültig.");
            state.Clip=current;state.Size=size;}
        // Reloading is read again at the end, so one that started during the reads is still seen.
        state.Reloading=weaponNative.Reloading(frame.Ped);return state;
    }
    /// <summary>
    /// Request amounts 1 to 4 select an entry here through selected-1.
    /// </summary>
    private static readonly uint[] SelectedWeapons={4111948705u,1676963302u,
        1999408598u,834124286u};
    /// <summary>
    /// Builds the reply and fails if the session ended while building it.
    /// </summary>
    private Reply WeaponReply(int feature,int selected,Request request,int serial){
        Reply reply=new Reply{Result=selected,Active=Active(),Capabilities=CapabilityList()};
        reply.Values[Features[18+feature]]=selected;AddWeaponSnapshot(reply);
        if(disposed||serial!=revocation||!bridge.IsAdmissionCurrent(request.AcceptedTicket))
            throw new IOException("Waffenantwort gehört zu beendeter Sitzung.");
        return reply;
    }
    /// <summary>
    /// Feature 0 fills total ammo, 1 fills the clip, 2 and 3 are the automatic forms of those.
    /// Example: feature 3 with Amount 2 is the automatic clip hold in slot 1 for the second listed
    /// weapon.
    /// </summary>
    private Reply ExecuteWeapon(Request request,int feature){
        if(weaponNative==null)throw new IOException("Waffenadapter nicht verfügbar.");
        // Odd features act on the clip, features 2 and up are holds.
        bool automatic=feature>=2,clip=(feature&1)!=0;
        // One-shots accept amounts 1-4; holds accept 0-4, where 0 switches the hold off.
        if(feature<0||feature>3||request.Type!="change"||request.Operation!="Set"||
            double.IsNaN(request.Amount)||double.IsInfinity(request.Amount)||
            request.Amount!=Math.Truncate(request.Amount)||request.Amount<(automatic?0:1)||
            request.Amount>4)throw new ArgumentException("Nur Set mit einem zulässigen benannten Waffenindex.");
        // For one-shots slot is negative and never used.
        int selected=(int)request.Amount,slot=feature-2;
        int serial=revocation;
        // Turning a hold off needs no game reads.
        if(automatic&&selected==0){
            if(!bridge.TryCommitGuarded(request.AcceptedTicket,() => Interlocked.Exchange(ref weaponHolds[slot],null)))
                throw new IOException("Ausschaltauftrag beendet.");
            return WeaponReply(feature,0,request,serial);
        }
        busy=true;bool consumed=false;WeaponIntent installed=null;
        try{
            // The amount is already validated to be at least 1 here, so the index is 0-3.
            uint hash=SelectedWeapons[selected-1];
            Frame frame=ReadFrame(out PlayMode current);
            if(!MatchesObserved(frame)||current!=PlayMode.SinglePlayer)
                {Retire();throw new IOException("Spieler nicht bereit.");}
            // Two reads must agree and neither may be reloading; then the frame is verified and a
            // third read must match as well.
            WeaponState first=ReadWeapon(frame,hash,clip);
            if(first.Reloading)throw new IOException("Nachladen läuft; Auftrag nicht ausgeführt.");
            WeaponState second=ReadWeapon(frame,hash,clip);
            if(second.Reloading)throw new IOException("Nachladen läuft; Auftrag nicht ausgeführt.");
            if(!first.Same(second))throw new IOException("Waffenbestand während Auftrag geändert.");
            // The hold intent is built before commit but installed only inside it.
            long stamp=now();long expiry=checked(stamp+3*frequency);
            if(automatic)installed=new WeaponIntent(new Intent(request.AcceptedTicket,frame,0,serial,expiry),selected,hash,second.Type);
            DemandFrame(frame,serial);
            WeaponState protectedLast=ReadWeapon(frame,hash,clip);
            if(protectedLast.Reloading||!second.Same(protectedLast))throw new IOException("Waffenbestand nach Spielerprüfung geändert.");
            second=protectedLast;
            if(serial!=revocation||!bridge.TryCommitGuarded(request.AcceptedTicket,() => {
                    consumed=true;if(automatic)Interlocked.Exchange(ref weaponHolds[slot],installed);
                })||serial!=revocation||disposed||!bridge.IsAdmissionCurrent(request.AcceptedTicket))
                throw new IOException("Waffenauftrag nicht mehr freigegeben.");
            if(automatic)return WeaponReply(feature,selected,request,serial);
            // Writes only when the current value is below the target. Example: Size 6, Total 4 and
            // Clip 2 give a target of 4, so the clip is written.
            int target=second.Target(clip);bool write=second.Current(clip)<target;
            // A clip write needs confirmation; a total-ammo write has none.
            if(write){if(clip){if(!weaponNative.SetClipAmmo(frame.Ped,hash,target))throw new IOException("Magazinänderung unbestätigt.");}
                else weaponNative.SetAmmoTotal(frame.Ped,second.Type,target);
            }
            if(serial!=revocation||disposed||!bridge.IsAdmissionCurrent(request.AcceptedTicket))throw new IOException("Waffenantwort gehört zu beendeter Sitzung.");
            Reply reply=WeaponReply(feature,selected,request,serial);
            // before, target and written are reported under a clip- or ammo-specific prefix.
            string prefix=clip?"weapon-clip-":"weapon-ammo-";
            reply.Values[prefix+"before"]=second.Current(clip);
            reply.Values[prefix+"target"]=target;reply.Values[prefix+"written"]=write?1:0;
            return reply;
        }catch(Exception exception){
            // Removes the hold this call installed, if any.
            if(installed!=null)ClearWeapon(slot,installed);
            return new Reply{Ok=false,ErrorCode=consumed?"outcome_unknown_no_retry":"action_denied",
                Error=consumed?"Auftrag möglicherweise ausgeführt; nicht automatisch wiederholen. "+exception.Message:exception.Message};
        }finally{busy=false;}
    }
    /// <summary>
    /// Per-slot sweep, each slot throttled to a quarter second: slot 0 holds total ammo, slot 1 the
    /// clip. A change of ammo type, an inconsistent read or a failed clip write disarms that slot.
    /// </summary>
    private void MaintainWeapons(){
        for(int slot=0;slot<2;slot++){
            WeaponIntent intent=Volatile.Read(ref weaponHolds[slot]);
            if(intent==null)continue;
            // Holds past expiry or revocation are removed before any game reads.
            if(!WeaponLive(slot,intent)){ClearWeapon(slot,intent);continue;}
            long current=now();if(!WeaponCurrent(slot,intent)||current<nextWeaponSweep[slot])continue;
            nextWeaponSweep[slot]=checked(current+QuarterSecondTicks);
            try{
                Frame observed=this.observed;
                // A different player retires, which revokes both slots, so the loop stops.
                if(!MatchesObserved(observed)||observed.Player!=intent.Scope.Player||
                    observed.Ped!=intent.Scope.Ped){Retire();break;}
                bool clip=slot==1;
                WeaponState first=ReadWeapon(observed,intent.Hash,clip);
                if(first.Type!=intent.Type)throw new IOException("Ausgewählter Munitionstyp geändert.");
                // While reloading only the frame is verified and the sweep skips; liveness is
                // checked again.
                if(first.Reloading){DemandFrame(observed,intent.Scope.Serial);
                    if(!WeaponLive(slot,intent))ClearWeapon(slot,intent);continue;}
                WeaponState second=ReadWeapon(observed,intent.Hash,clip);
                if(second.Type!=intent.Type)throw new IOException("Ausgewählter Munitionstyp geändert.");
                if(second.Reloading){DemandFrame(observed,intent.Scope.Serial);
                    if(!WeaponLive(slot,intent))ClearWeapon(slot,intent);continue;}
                // Numbers that changed between the two reads throw, which disarms the slot.
                if(!second.Reloading&&!first.Same(second))
                    throw new IOException("Ausgewählte Waffenbindung oder Bestand geändert.");
                DemandFrame(observed,intent.Scope.Serial);
                WeaponState last=ReadWeapon(observed,intent.Hash,clip);
                if(last.Type != intent.Type) throw new IOException("Ausgewählter Munitionstyp geändert.");
                if(!last.Reloading&&!second.Same(last))throw new IOException("Waffenbestand nach Spielerprüfung geändert.");
                // A reload that began after the frame check skips this sweep without disarming.
                if(last.Reloading)continue;
                second=last;
                // Final guard: still live and below target.
                if(!WeaponLive(slot,intent)||first.Reloading||second.Reloading||
                    second.Current(clip)>=second.Target(clip))continue;
                if(clip){if(!weaponNative.SetClipAmmo(observed.Ped,intent.Hash,second.Target(true)))ClearWeapon(slot,intent);}
                else weaponNative.SetAmmoTotal(observed.Ped,intent.Type,second.Target(false));
            }catch{ClearWeapon(slot,intent);}
        }
    }
}
}
