/*
 * Snapshots the game, workshop, save system, career status, career state and save game as one
 * owner, accepted only in career mode when they point at one another. Capture reads them from the
 * static singletons, optionally also requiring all four scene objects to live in the loaded active
 * scene, and returns null on any mismatch. Current rechecks every identity and link on the game
 * thread, and Same compares two snapshots by reference.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.SceneManagement;

namespace GarvaRel.PCBS
{
    internal sealed class CareerOwner
    {
        internal readonly GameController Game;
        internal readonly WorkshopController Workshop;
        internal readonly SaveLoadSystem Saves;
        internal readonly CareerStatus Career;
        internal readonly CareerStatus.State State;
        internal readonly SaveGame Save;
        internal readonly int SceneHandle;

        internal CareerOwner(
            GameController game,
            WorkshopController workshop,
            SaveLoadSystem saves,
            CareerStatus career,
            CareerStatus.State state,
            SaveGame save,
            int scene)
        {
            Game = game;
            Workshop = workshop;
            Saves = saves;
            Career = career;
            State = state;
            Save = save;
            SceneHandle = scene;
        }

        /// <summary>
        /// With scene true the result carries the active scene's handle and is null when
        /// ScenePreparation returns 0; with scene false SceneHandle is 0.
        /// </summary>
        internal static CareerOwner Capture(bool scene)
        {
            GameController game = Raw.Get(typeof(GameController), "instance", null) as GameController;
            WorkshopController workshop =
                Raw.Get(typeof(WorkshopController), "s_instance", null) as WorkshopController;
            CareerStatus career = Raw.Get(typeof(CareerStatus), "s_instance", null) as CareerStatus;
            if (!Raw.Alive(game) || !Raw.Alive(workshop) || !Raw.Alive(career))
                return null;
            if (game.m_gameMode != GameMode.CAREER) return null;
            var saves = workshop.slsys;
            // The save system must be the workshop's and must point back to that same workshop.
            if (!Raw.Alive(saves) || (object)saves.ctrl != workshop) return null;
            var state = Raw.Get(career, "m_state") as CareerStatus.State;
            var save = saves.localSaveGame;
            // The state must be initialised and be the very object held by the current save game.
            if (state == null || !state.m_initialised || save == null
                || save.careerState != state) return null;
            int prepared = scene ? ScenePreparation(game, workshop, saves, career) : 0;
            if (scene && prepared == 0) return null;
            return new CareerOwner(game, workshop, saves, career, state, save, prepared);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ScenePreparation(
            GameController game, WorkshopController workshop, SaveLoadSystem saves,
            CareerStatus career)
        {
            // Returns 0 for an unloaded active scene, either named scene, or when any of the four
            // objects lives in another scene; otherwise the active handle.
            Scene active = SceneManager.GetActiveScene();
            if (!active.isLoaded || active.name == "Menu_V2" || active.name == "HowToBuildAPC_V2"
                || game.gameObject.scene.handle != active.handle
                || workshop.gameObject.scene.handle != active.handle
                || saves.gameObject.scene.handle != active.handle
                || career.gameObject.scene.handle != active.handle) return 0;
            return active.handle;
        }

        /// <summary>
        /// True only on Plugin.GameThread while every captured object is alive, still the
        /// registered singleton and still linked as at capture; a replaced save or state makes it
        /// false.
        /// </summary>
        internal bool Current()
        {
            return Thread.CurrentThread.ManagedThreadId == Plugin.GameThread
                && Raw.Alive(Game) && Raw.Alive(Workshop) && Raw.Alive(Saves)
                && Raw.Alive(Career)
                && Raw.Get(typeof(GameController), "instance", null) == (object)Game
                && Raw.Get(typeof(WorkshopController), "s_instance", null) == (object)Workshop
                && Raw.Get(typeof(CareerStatus), "s_instance", null) == (object)Career
                && Game.m_gameMode == GameMode.CAREER && (object)Workshop.slsys == Saves
                && (object)Saves.ctrl == Workshop && (object)Saves.localSaveGame == Save
                && Raw.Get(Career, "m_state") == (object)State && State.m_initialised
                && (object)Save.careerState == State;
        }

        /// <summary>
        /// Compares the six captured objects by reference; SceneHandle is ignored.
        /// </summary>
        internal bool Same(CareerOwner other)
        {
            return other != null && (object)Game == other.Game && (object)Workshop == other.Workshop
                && (object)Saves == other.Saves && (object)Career == other.Career
                && (object)State == other.State && (object)Save == other.Save;
        }
    }
}
