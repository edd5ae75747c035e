/*
 * Implements the module's native-access interfaces by forwarding each call either to an
 * RDR2.Native function or to the WeaponAlternative and DeadEyeApi helpers. Apart from one helper
 * instance it keeps no state: every read queries the game when it is called, and every setter
 * writes straight through. Interface callers get plain ints, uints, bools and out parameters in
 * place of the native signatures.
 */
using System;
using GarvaRel.Modules;

namespace Lanrenix.Rdr2
{
    public sealed class Rdr2SdkNative : IRdrNative, IRdrDeadEyeNative, IRdrFrameNative, IRdrWeaponNative, IRdrPauseNative,
        WeaponAlternative.ICurrentReloadNative, WeaponAlternative.ICurrentReserveNative
    {
        /// <summary>
        /// A single helper instance serves every GUID-based weapon query and the reload and refill
        /// calls.
        /// </summary>
        private readonly WeaponAlternative.ActualApi currentApi = new WeaponAlternative.ActualApi();

        /// <summary>
        /// Maps a flag from 0 to 5 onto one network session query, so flag 4 asks whether a session
        /// is transitioning; any other value throws ArgumentOutOfRangeException.
        /// </summary>
        public bool Online(int flag)
        {
            switch (flag)
            {
                case 0: return RDR2.Native.NETWORK.NETWORK_IS_GAME_IN_PROGRESS();
                case 1: return RDR2.Native.NETWORK.NETWORK_IS_SESSION_ACTIVE();
                case 2: return RDR2.Native.NETWORK.NETWORK_IS_SESSION_STARTED();
                case 3: return RDR2.Native.NETWORK.NETWORK_IS_IN_SESSION();
                case 4: return RDR2.Native.NETWORK.NETWORK_SESSION_IS_TRANSITIONING();
                case 5: return RDR2.Native.NETWORK.NETWORK_SESSION_IS_ANY_REQUEST_IN_PROGRESS();
                default: throw new ArgumentOutOfRangeException("flag");
            }
        }
        public bool PauseMenu() { return RDR2.Native.HUD.IS_PAUSE_MENU_ACTIVE(); }
        /// <summary>
        /// Two different natives report the loading screen, one as active and one as visible, and
        /// callers may check both.
        /// </summary>
        public bool LoadingActive() { return RDR2.Native.DLC.GET_IS_LOADING_SCREEN_ACTIVE(); }
        public bool LoadingVisible() { return RDR2.Native.SCRIPTS.IS_LOADING_SCREEN_VISIBLE(); }
        public bool FadedIn() { return RDR2.Native.CAM.IS_SCREEN_FADED_IN(); }
        public int Player() { return RDR2.Native.PLAYER.PLAYER_ID(); }
        public int PlayerPed() { return RDR2.Native.PLAYER.PLAYER_PED_ID(); }
        /// <summary>
        /// Returns the script-side ped handle for a player index, which may differ from PlayerPed
        /// when the index belongs to someone else.
        /// </summary>
        public int PedForPlayer(int player) { return RDR2.Native.PLAYER.GET_PLAYER_PED_SCRIPT_INDEX(player); }
        public bool Exists(int entity) { return RDR2.Native.ENTITY.DOES_ENTITY_EXIST(entity); }
        public bool Dead(int entity) { return RDR2.Native.ENTITY.IS_ENTITY_DEAD(entity); }
        public bool Playing(int player) { return RDR2.Native.PLAYER.IS_PLAYER_PLAYING(player); }
        public bool Control(int player) { return RDR2.Native.PLAYER.IS_PLAYER_CONTROL_ON(player); }
        public int GameTimer() { return RDR2.Native.MISC.GET_GAME_TIMER(); }
        public int FrameCount() { return RDR2.Native.MISC.GET_FRAME_COUNT(); }
        public int Mount(int ped) { return RDR2.Native.PED.GET_MOUNT(ped); }
        public int SaddleHorse(int player) { return RDR2.Native.PLAYER._GET_SADDLE_HORSE_FOR_PLAYER(player); }
        /// <summary>
        /// Reads one attribute core of a ped, selected by index; SetCore below writes the same
        /// slot.
        /// </summary>
        public int Core(int ped, int index) { return RDR2.Native.ATTRIBUTE._GET_ATTRIBUTE_CORE_VALUE(ped, index); }
        public int Bounty(int player) { return RDR2.Native.LAW.GET_BOUNTY(player); }
        public int Hour() { return RDR2.Native.CLOCK.GET_CLOCK_HOURS(); }
        public int Minute() { return RDR2.Native.CLOCK.GET_CLOCK_MINUTES(); }
        public int Second() { return RDR2.Native.CLOCK.GET_CLOCK_SECONDS(); }
        public void SetCore(int ped, int index, int value) { RDR2.Native.ATTRIBUTE._SET_ATTRIBUTE_CORE_VALUE(ped, index, value); }
        public void RestoreStamina(int ped, float value) { RDR2.Native.PED._RESTORE_PED_STAMINA(ped, value); }
        public void ClearBounty(int player) { RDR2.Native.LAW.CLEAR_BOUNTY(player); }
        public void SetClock(int hour, int minute, int second) { RDR2.Native.CLOCK.SET_CLOCK_TIME(hour, minute, second); }
        public void StaminaReset(int ped) { RDR2.Native.PED.SET_PED_RESET_FLAG(ped, 6, true); }
        public int Health(int ped) { return RDR2.Native.ENTITY.GET_ENTITY_HEALTH(ped); }
        public int MaxHealth(int ped) { return RDR2.Native.PED.GET_PED_MAX_HEALTH(ped); }
        /// <summary>
        /// Applies a float health change through the entity native, passing zero for the remaining
        /// arguments, and returns the native's success flag.
        /// </summary>
        public bool Heal(int ped, float delta) { return RDR2.Native.ENTITY._CHANGE_ENTITY_HEALTH(ped, delta, 0, 0u); }
        public int Cash() { return RDR2.Native.MONEY._MONEY_GET_CASH_BALANCE(); }
        /// <summary>
        /// Delegates to DeadEyeApi and passes p2 through unchanged.
        /// </summary>
        public void RestoreDeadEye(int player, int amount, bool p2) { DeadEyeApi.Restore(player, amount, p2); }
        /// <summary>
        /// The amount is in cents, and reason is passed to the native unchanged.
        /// </summary>
        public bool AddCash(int cents, uint reason) { return RDR2.Native.MONEY._MONEY_INCREMENT_CASH_BALANCE(cents, reason); }
        /// <summary>
        /// From here on, the weapon queries that take a WeaponGuid go through the helper instead of
        /// a direct native.
        /// </summary>
        public bool Holstered(int ped) { return currentApi.Holstered(ped); }
        public bool HandGuid(int ped, int hand, out WeaponAlternative.WeaponGuid guid) { return currentApi.HandGuid(ped, hand, out guid); }
        public bool GuidValid(WeaponAlternative.WeaponGuid guid) { return currentApi.GuidValid(guid); }
        public int WeaponObject(int ped, int hand) { return currentApi.WeaponObject(ped, hand); }
        public uint AmmoType(int ped, WeaponAlternative.WeaponGuid guid) { return currentApi.AmmoType(ped, guid); }
        public bool Clip(int ped, WeaponAlternative.WeaponGuid guid, out int count) { return currentApi.Clip(ped, guid, out count); }
        public void RefillCurrent(int ped) { currentApi.RefillCurrent(ped); }
        public int InventoryId(int ped) { return currentApi.InventoryId(ped); }
        /// <summary>
        /// Looks up a GUID in an inventory and reports the stored GUID and weapon hash through out
        /// parameters.
        /// </summary>
        public bool InventoryItem(int inventory, WeaponAlternative.WeaponGuid guid, out WeaponAlternative.WeaponGuid returned, out uint weapon)
        {
            return currentApi.InventoryItem(inventory, guid, out returned, out weapon);
        }
        public bool WeaponValid(uint weapon) { return currentApi.WeaponValid(weapon); }
        public bool Gun(uint weapon) { return currentApi.Gun(weapon); }
        /// <summary>
        /// Checks possession with the remaining native arguments fixed at 0 and false.
        /// </summary>
        public bool HasWeapon(int ped, uint weapon) { return RDR2.Native.WEAPON.HAS_PED_GOT_WEAPON(ped, weapon, 0, false); }
        /// <summary>
        /// This overload resolves the ammo type from a weapon hash, while the one above resolves it
        /// from a weapon GUID.
        /// </summary>
        public uint AmmoType(int ped, uint weapon) { return RDR2.Native.WEAPON.GET_PED_AMMO_TYPE_FROM_WEAPON(ped, weapon); }
        public int AmmoTotal(int ped, uint type) { return RDR2.Native.WEAPON.GET_PED_AMMO_BY_TYPE(ped, type); }
        /// <summary>
        /// The native writes its count through a pointer, so a local is passed by address and
        /// copied into the out parameter whatever the native returns.
        /// </summary>
        public unsafe bool MaxAmmo(int ped, uint weapon, out int count)
        { int c = 0; bool ok = RDR2.Native.WEAPON.GET_MAX_AMMO(ped, &c, weapon); count = c; return ok; }
        /// <summary>
        /// Uses the same pointer pattern as MaxAmmo, here for the rounds currently in the clip.
        /// </summary>
        public unsafe bool ClipAmmo(int ped, uint weapon, out int count)
        { int c = 0; bool ok = RDR2.Native.WEAPON.GET_AMMO_IN_CLIP(ped, &c, weapon); count = c; return ok; }
        public int ClipSize(uint weapon) { return RDR2.Native.WEAPON.GET_WEAPON_CLIP_SIZE(weapon); }
        public bool Reloading(int ped) { return RDR2.Native.PED.IS_PED_RELOADING(ped); }
        public void SetAmmoTotal(int ped, uint type, int count) { RDR2.Native.WEAPON.SET_PED_AMMO_BY_TYPE(ped, type, count); }
        /// <summary>
        /// Returns the native's success flag, whereas SetAmmoTotal returns nothing.
        /// </summary>
        public bool SetClipAmmo(int ped, uint weapon, int count) { return RDR2.Native.WEAPON.SET_AMMO_IN_CLIP(ped, weapon, count); }
    }
}
