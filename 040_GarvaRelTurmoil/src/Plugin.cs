using System;
using System.Threading;
using BepInEx;
using HarmonyLib;
using GarvaRel.Access;
using GarvaRel.Modules;

namespace GarvaRel.Turmoil
{
    /// <summary>
    /// The start: verifies the game, hooks the main menu's boot, and once that boot has returned
    /// installs the lifecycle hooks, the time freeze and the guarded bridge. Lifecycle marks the
    /// bridge ready and pumps it from the level's Update.
    /// </summary>
    [BepInPlugin(NativeContract.Id,"Lanrenix Turmoil Singleplayer",Version),BepInProcess("Turmoil.exe")]
    public sealed class Plugin:BaseUnityPlugin
    {
        internal const string Version="0.1.0";
        internal static EngineBridge Bridge;
        internal static bool Attempted,Installed,Terminal;
        private static int gameThread=-1;
        private static Plugin instance;
        private static Harmony harmony;
        internal static bool OnThread{get{return Thread.CurrentThread.ManagedThreadId==gameThread;}}

        private void Awake()
        {
            instance=this;gameThread=Thread.CurrentThread.ManagedThreadId;
            try{NativeContract.Verify();harmony=new Harmony(NativeContract.Id);LifecycleHooks.Bootstrap(harmony);Log("Waiting for the main menu's boot.");}
            catch(Exception e){Terminal=true;Close();Logger.LogError("Turmoil disabled: "+e.Message);}
        }
        /// <summary>
        /// The one install attempt follows the returned boot; any failure ends the plugin.
        /// </summary>
        private void Update()
        {
            if(Terminal){if(harmony!=null||Bridge!=null){Close();Log("Turmoil disabled: lifecycle poisoned at boot.");}return;}
            if(harmony==null||Attempted||!Lifecycle.BootstrapReturned)return;
            Attempted=true;
            try
            {
                LifecycleHooks.Install(harmony);
                Bridge=new EngineBridge("turmoil",Execute,TimeFreeze.Disarm,Mode,Log,true,null);
                Lifecycle.Epoch=Bridge.SuspendUntilReady(null);
                Installed=true;Log("Hooks installed; admission waits for a ready level.");
            }
            catch(Exception e){Terminal=true;Close();Logger.LogError("Turmoil disabled: "+e.Message);}
        }
        private void OnDestroy(){Close();}

        /// <summary>
        /// Online while the game's multiplayer manager lives; single player only for the current ready
        /// world; loading while a level is under way.
        /// </summary>
        internal static PlayMode Mode()
        {
            if(!OnThread||Terminal||Lifecycle.Poison)return PlayMode.Unknown;
            Type singleton=NativeContract.Game.GetType("Singleton`1",true).MakeGenericType(NativeContract.Game.GetType("MultiplayerManager",true));
            if(Raw.Alive(singleton.GetProperty("Instance").GetValue(null,null)))return PlayMode.Online;
            return Lifecycle.Admitted&&Lifecycle.Current(World.Take())?PlayMode.SinglePlayer:PlayMode.Loading;
        }

        /// <summary>
        /// hello/read offer and report the freeze only once TimeFreeze.Install has patched a time
        /// method; otherwise time-freeze is refused as unknown. Toggle time-freeze arms it only in the
        /// current world with its HUD and finance complete, under the request's own ticket; off is
        /// always allowed.
        /// </summary>
        internal static Reply Execute(Request request)
        {
            if(request.Type=="hello"||request.Type=="read")
                return new Reply{Version=Version,Capabilities=TimeFreeze.Offered?new[]{"time-freeze"}:new string[0],Active=TimeFreeze.Armed?new[]{"time-freeze"}:new string[0]};
            if(request.Type!="toggle"||request.Id!="time-freeze"||!TimeFreeze.Offered)throw new ArgumentException("Unknown Turmoil request: "+request.Type+" "+request.Id);
            if(!request.Enabled){TimeFreeze.Disarm();return new Reply{Version=Version};}
            if(!OnThread||!Lifecycle.Admitted||!Lifecycle.Current(World.Take()))throw new InvalidOperationException("No ready Turmoil level.");
            object hud=Hud();
            if(hud==null||!Lifecycle.UICompleted(hud,Lifecycle.Finance))throw new InvalidOperationException("Level UI not complete.");
            EngineBridge bridge=Bridge;
            if(bridge==null||!bridge.TryCommitGuarded(request.AcceptedTicket,TimeFreeze.Arm))throw new InvalidOperationException("Anfrage ist nicht mehr aktuell.");
            return new Reply{Version=Version,Active=new[]{"time-freeze"}};
        }
        /// <summary>
        /// The one live object of the type whose Awake the HudAwake hook reports.
        /// </summary>
        private static object Hud()
        {
            UnityEngine.Object[] live=UnityEngine.Object.FindObjectsOfType(NativeContract.Method("Assembly-CSharp.dll",100666940).DeclaringType);
            return live.Length==1?live[0]:null;
        }

        internal static void Log(string line){try{Plugin p=instance;if(p!=null)p.Logger.LogInfo(line);}catch{}}
        private static void Close()
        {
            TimeFreeze.Disarm();
            EngineBridge bridge=Bridge;Bridge=null;if(bridge!=null)bridge.Dispose();
            try{if(harmony!=null)harmony.UnpatchSelf();}catch{}
            harmony=null;
        }
    }
}
