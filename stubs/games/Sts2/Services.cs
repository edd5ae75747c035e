// Stand-in for Slay the Spire 2's net services, loading handle, local context, mod manager, save manager,
// mod initializer attribute and creature commands: plain, only the members part 005 names. No mod is
// loaded and no player is local until the game sets them, which the stand-in never does.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Runs;

namespace MegaCrit.Sts2.Core.Multiplayer.Game
{
    public enum NetGameType { Singleplayer }

    public interface INetGameService
    {
        NetGameType Type { get; }
        ulong NetId { get; }
    }

    public class NetSingleplayerGameService : INetGameService
    {
        public NetGameType Type { get; private set; }
        public ulong NetId { get; private set; }
        public bool IsGameLoading { get; private set; }
    }
}

namespace MegaCrit.Sts2.Core.Multiplayer
{
    public class NetLoadingHandle : IDisposable
    {
        public void Dispose() { }
    }
}

namespace MegaCrit.Sts2.Core.Context
{
    public static class LocalContext
    {
        public static ulong? NetId { get; private set; }

        public static Player GetMe(RunState run)
        {
            foreach (var player in run.Players) if (NetId.HasValue && player.NetId == NetId.Value) return player;
            return null;
        }
    }
}

namespace MegaCrit.Sts2.Core.Modding
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModInitializerAttribute : Attribute
    {
        public ModInitializerAttribute(string initializerMethod) { InitializerMethod = initializerMethod; }
        public string InitializerMethod { get; }
    }

    public class ModManifest
    {
        public string id;
    }

    public class Mod
    {
        public ModManifest manifest;
    }

    public static class ModManager
    {
        private static readonly List<Mod> loadedMods = new List<Mod>();

        public static IEnumerable<Mod> GetLoadedMods() { return loadedMods; }
    }
}

namespace MegaCrit.Sts2.Core.Saves
{
    public class SaveManager
    {
        public static SaveManager Instance { get; } = new SaveManager();
        public Task CurrentRunSaveTask { get; private set; }
    }
}

namespace MegaCrit.Sts2.Core.Commands
{
    public static class CreatureCmd
    {
        public static Task Heal(Creature creature, decimal amount, bool playAnimation)
        {
            creature.GainHp(amount);
            return Task.CompletedTask;
        }
    }
}
