/*
 * Core natives every implementation supplies, plus four small interfaces for the pause menu, frame
 * count, Dead Eye and weapon ammo that an implementation may add. Players, peds and entities are
 * passed as int handles; weapons and ammo types as uint values.
 */
namespace Lanrenix.Rdr2
{
    /// <summary>
    /// The natives Rdr2Controller reads and calls. Rdr2SdkNative maps them onto ScriptHookRDR2 .NET;
    /// the optional abilities below are detected by casting.
    /// </summary>
    public interface IRdrNative
    {
        bool Online(int flag);
        bool LoadingActive();
        bool LoadingVisible();
        bool FadedIn();
        int Player();
        int PlayerPed();
        int PedForPlayer(int player);
        bool Exists(int entity);
        bool Dead(int entity);
        bool Playing(int player);
        bool Control(int player);
        int GameTimer();
        int Mount(int ped);
        int SaddleHorse(int player);
        /// <summary>
        /// The index picks which core of the ped; SetCore writes the value Core reads.
        /// </summary>
        int Core(int ped, int index);
        void SetCore(int ped, int index, int value);
        int Bounty(int player);
        void ClearBounty(int player);
        int Hour();
        int Minute();
        int Second();
        void SetClock(int hour, int minute, int second);
        void RestoreStamina(int ped, float value);
        void StaminaReset(int ped);
        int Health(int ped);
        int MaxHealth(int ped);
        bool Heal(int ped, float delta);
        int Cash();
        /// <summary>
        /// The amount is in cents with a reason code; the bool reports whether it was added.
        /// </summary>
        bool AddCash(int cents, uint reason);
    }
    public interface IRdrPauseNative { bool PauseMenu(); }
    public interface IRdrFrameNative { int FrameCount(); }
    public interface IRdrDeadEyeNative { void RestoreDeadEye(int player, int amount, bool p2); }
    public interface IRdrWeaponNative
    {
        bool HasWeapon(int ped, uint weapon);
        uint AmmoType(int ped, uint weapon);
        bool Reloading(int ped);
        int AmmoTotal(int ped, uint type);
        /// <summary>
        /// MaxAmmo and ClipAmmo return their count through out, next to a bool result.
        /// </summary>
        bool MaxAmmo(int ped, uint weapon, out int count);
        bool ClipAmmo(int ped, uint weapon, out int count);
        int ClipSize(uint weapon);
        bool SetClipAmmo(int ped, uint weapon, int count);
        void SetAmmoTotal(int ped, uint type, int count);
    }
}
