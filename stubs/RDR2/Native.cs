// Stand-in for ScriptHookRDR2 .NET's natives (RDR2.Native): only those part 015 calls. There is no game
// here: a getter answers what the matching setter of this stand-in stored (clock, attribute cores, cash,
// ammo), and every other query answers the type's default.
using System.Collections.Generic;

namespace RDR2.Native
{
    public static class Function
    {
        /// <summary>
        /// Does nothing in this stub, unlike ScriptHookRDR2 .NET's Function.Call, which runs the
        /// native the hash names in the game.
        /// </summary>
        public static void Call(ulong hash, params object[] arguments) { }
    }

    public static class NETWORK
    {
        public static bool NETWORK_IS_GAME_IN_PROGRESS() { return false; }
        public static bool NETWORK_IS_SESSION_ACTIVE() { return false; }
        public static bool NETWORK_IS_SESSION_STARTED() { return false; }
        public static bool NETWORK_IS_IN_SESSION() { return false; }
        public static bool NETWORK_SESSION_IS_TRANSITIONING() { return false; }
        public static bool NETWORK_SESSION_IS_ANY_REQUEST_IN_PROGRESS() { return false; }
    }

    public static class HUD { public static bool IS_PAUSE_MENU_ACTIVE() { return false; } }
    public static class DLC { public static bool GET_IS_LOADING_SCREEN_ACTIVE() { return false; } }
    public static class SCRIPTS { public static bool IS_LOADING_SCREEN_VISIBLE() { return false; } }
    public static class CAM { public static bool IS_SCREEN_FADED_IN() { return false; } }

    public static class PLAYER
    {
        public static int PLAYER_ID() { return 0; }
        /// <summary>
        /// Gives 0 here; in the game it gives the handle of the player's ped.
        /// </summary>
        public static int PLAYER_PED_ID() { return 0; }
        public static int GET_PLAYER_PED_SCRIPT_INDEX(int player) { return 0; }
        public static bool IS_PLAYER_PLAYING(int player) { return false; }
        public static bool IS_PLAYER_CONTROL_ON(int player) { return false; }
        public static int _GET_SADDLE_HORSE_FOR_PLAYER(int player) { return 0; }
    }

    public static class ENTITY
    {
        /// <summary>
        /// Always false here, where the game reports whether the handle names an existing entity.
        /// </summary>
        public static bool DOES_ENTITY_EXIST(int entity) { return false; }
        public static bool IS_ENTITY_DEAD(int entity) { return false; }
        public static int GET_ENTITY_HEALTH(int entity) { return 0; }
        public static bool _CHANGE_ENTITY_HEALTH(int entity, float delta, int p2, uint p3) { return false; }
    }

    public static class MISC
    {
        /// <summary>
        /// Always 0 here, so this timer never advances; the game's timer counts milliseconds since
        /// the game started.
        /// </summary>
        public static int GET_GAME_TIMER() { return 0; }
        public static int GET_FRAME_COUNT() { return 0; }
    }

    public static class PED
    {
        public static int GET_MOUNT(int ped) { return 0; }
        public static int GET_PED_MAX_HEALTH(int ped) { return 0; }
        public static bool IS_PED_RELOADING(int ped) { return false; }
        public static void SET_PED_RESET_FLAG(int ped, int flag, bool value) { }
        public static void _RESTORE_PED_STAMINA(int ped, float value) { }
    }

    public static class ATTRIBUTE
    {
        static readonly Dictionary<(int, int), int> cores = new Dictionary<(int, int), int>();
        public static int _GET_ATTRIBUTE_CORE_VALUE(int ped, int index) { return cores.TryGetValue((ped, index), out var value) ? value : 0; }
        public static void _SET_ATTRIBUTE_CORE_VALUE(int ped, int index, int value) { cores[(ped, index)] = value; }
    }

    public static class LAW
    {
        public static int GET_BOUNTY(int player) { return 0; }
        public static void CLEAR_BOUNTY(int player) { }
    }

    public static class CLOCK
    {
        /// <summary>
        /// Starts at 00:00:00 and then holds whatever SET_CLOCK_TIME last stored; in the game the
        /// clock runs on its own.
        /// </summary>
        static int hours, minutes, seconds;
        public static int GET_CLOCK_HOURS() { return hours; }
        public static int GET_CLOCK_MINUTES() { return minutes; }
        public static int GET_CLOCK_SECONDS() { return seconds; }
        public static void SET_CLOCK_TIME(int hour, int minute, int second) { hours = hour; minutes = minute; seconds = second; }
    }

    public static class MONEY
    {
        static int cash;
        public static int _MONEY_GET_CASH_BALANCE() { return cash; }
        public static bool _MONEY_INCREMENT_CASH_BALANCE(int cents, uint reason) { cash += cents; return true; }
    }

    public static unsafe class INVENTORY
    {
        public static int _INVENTORY_GET_INVENTORY_ID_FROM_PED(int ped) { return 0; }
        public static bool _INVENTORY_IS_GUID_VALID(ulong* guid) { return false; }
        public static bool INVENTORY_GET_INVENTORY_ITEM(int inventory, ulong* guid, ulong* item, bool p3) { return false; }
    }

    public static unsafe class WEAPON
    {
        static readonly Dictionary<(int, uint), int> ammo = new Dictionary<(int, uint), int>();
        static readonly Dictionary<(int, uint), int> clips = new Dictionary<(int, uint), int>();
        public static bool HAS_PED_GOT_WEAPON(int ped, uint weapon, int p2, bool p3) { return false; }
        public static uint GET_PED_AMMO_TYPE_FROM_WEAPON(int ped, uint weapon) { return 0; }
        public static int GET_PED_AMMO_BY_TYPE(int ped, uint type) { return ammo.TryGetValue((ped, type), out var count) ? count : 0; }
        public static void SET_PED_AMMO_BY_TYPE(int ped, uint type, int count) { ammo[(ped, type)] = count; }
        public static bool GET_MAX_AMMO(int ped, int* count, uint weapon) { return false; }
        public static bool GET_AMMO_IN_CLIP(int ped, int* count, uint weapon) { if (!clips.TryGetValue((ped, weapon), out var value)) return false; *count = value; return true; }
        public static bool SET_AMMO_IN_CLIP(int ped, uint weapon, int count) { clips[(ped, weapon)] = count; return true; }
        public static int GET_WEAPON_CLIP_SIZE(uint weapon) { return 0; }
        public static bool IS_WEAPON_VALID(uint weapon) { return false; }
        public static bool IS_WEAPON_A_GUN(uint weapon) { return false; }
        public static bool _IS_PED_CURRENT_WEAPON_HOLSTERED(int ped) { return false; }
        public static bool GET_PED_WEAPON_GUID_AT_ATTACH_POINT(int ped, int hand, ulong* guid) { return false; }
        public static int GET_CURRENT_PED_WEAPON_ENTITY_INDEX(int ped, int hand) { return 0; }
        public static uint _GET_CURRENT_AMMO_TYPE_FROM_GUID(int ped, ulong* guid) { return 0; }
        public static bool _GET_AMMO_IN_CLIP_BY_INVENTORY_UID(int ped, int* count, ulong* guid) { return false; }
        public static void _REFILL_AMMO_IN_CURRENT_PED_WEAPON(int ped) { }
    }
}
