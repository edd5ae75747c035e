// Stand-in for Slay the Spire 2's RunManager, RunState and GameMode: plain, only the members part 005 names.
// Nothing here starts a run: the run manager's state stays as the stand-in was made (no run, no service).
using System;
using System.Collections.Generic;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Multiplayer.Game;
using MegaCrit.Sts2.Core.Rooms;

namespace MegaCrit.Sts2.Core.Runs
{
    public enum GameMode { Standard }

    public class RunState
    {
        private readonly List<Player> players = new List<Player>();
        public GameMode GameMode { get; private set; }
        public IReadOnlyList<Player> Players { get { return players; } }
        public AbstractRoom CurrentRoom { get; private set; }
    }

    public class RunManager
    {
        public static RunManager Instance { get; } = new RunManager();
        public event Action<RunState> RunStarted;
        public event Action RoomExited;
        public bool IsInProgress { get; private set; }
        public bool ShouldSave { get; private set; }
        public bool IsCleaningUp { get; private set; }
        public bool IsGameOver { get; private set; }
        public bool IsAbandoned { get; private set; }
        public DateTimeOffset? DailyTime { get; private set; }
        public INetGameService NetService { get; private set; }

        public void CleanUp() { IsInProgress = false; }

        public void OnEnded() { IsGameOver = true; }

        public object ToSave() { return new object(); }
    }
}
