// Stand-in for PC Building Simulator's GameController, GameMode, WorkshopController, SaveLoadSystem,
// SaveGame, LevelLoadPersistency and CareerStatus: plain, only the members part 004 names (it reads
// several of them by reflection).
using System;
using System.Collections;
using System.Collections.Generic;

public enum GameMode { CAREER }

public class GameController : UnityEngine.MonoBehaviour
{
    public static GameController instance;
    public GameMode m_gameMode;
    /// <summary>The game's current interaction state (WalkingState, InstallingPartState, ...).</summary>
    private object m_currentState;
}

public class WorkshopController : UnityEngine.MonoBehaviour
{
    private static WorkshopController s_instance;
    public SaveLoadSystem slsys;
    private void Awake() { }
}

public class SaveLoadSystem : UnityEngine.MonoBehaviour
{
    public SaveGame localSaveGame;
    public WorkshopController ctrl;
    public List<BenchSlot> benchSlots;
}

public class SaveGame
{
    public CareerStatus.State careerState;
    public List<ComputerSave> computersInStorage;
    public List<ComputerSave> computersOnBenches;
    public ComputerSave carryingComputer;
}

public class LevelLoadPersistency : UnityEngine.MonoBehaviour
{
    public string Scene { get; private set; }
    private IEnumerator LoadGameCoroutine() { yield break; }
}

public class CareerStatus : UnityEngine.MonoBehaviour
{
    public class State
    {
        public int m_cash;
        public int m_kudos;
        public float m_starRating;
        public bool m_initialised;
        public List<PartInstance> m_inventory;
        public List<Auction> m_currentAuctions;
        public Dictionary<string, ComputerSave> m_persistentPCs;
    }

    private static CareerStatus s_instance;
    public static event Action s_onLevelUp;
    public static event Action s_onStockChange;
    public static event Action s_onNewReview;
    public event Action m_emailAdded;
    private State m_state;

    public void SetState(State state) { m_state = state; }
    public void AddCash(int amount) { m_state.m_cash += amount; }
    public void ResetCash() { m_state.m_cash = 0; }
    public void AddKudos(int amount) { m_state.m_kudos += amount; }
    public void SetStarRating(float rating) { m_state.m_starRating = rating; }
    private void Awake() { }
}
