// Stand-in for Train Valley's game types that part 025 hooks by method name (global namespace):
// plain empty bodies, one method per name (the part looks each up as the only one of its name).
using UnityEngine;

public class Game : MonoBehaviour
{
    void Awake() { }
    void Start() { }
    void Update() { }
    void OnDestroy() { }
    public void Restart() { }
    public void ToMap() { }
    public void EndWithVictory() { }
    public void EndWithDefeat() { }
    public void ContinueFreeplay() { }
}

public class UIRoot : MonoBehaviour
{
    public void FadeOut() { }
    void OnDestroy() { }
}

public static class SceneUtils
{
    public static void LoadScene(string name) { }
}

public static class Storage
{
    public static void StartSession() { }
    public static void Save() { }
    public static void EndSession() { }
    public static void ResetPropgress() { }
}

public static class SteamPlayerPrefs
{
    private static bool _steamAvailable, _initialized;
    public static void Load() { }
    public static void Save() { }
    public static void TryToReinitializeIfNeeded() { }
    public static void SetString(string key, string value) { }
    public static void SetInt(string key, int value) { }
    public static void SetFloat(string key, float value) { }
}

/// <summary>A train: the speed multiplier the game reads is the field its owner set.</summary>
public class Train : MonoBehaviour
{
    public float speedMultiplier;
    public float SPEED_MUTIPLIER { get { return speedMultiplier; } }
    void Update() { }
    public void FullUpdate() { }
    public void Move() { }
    void Start() { }
    public void Stop() { }
    public void PutOnRails() { }
    public void Receive() { }
    public void Reverse() { }
    public void DoReverse() { }
    public void Crash() { }
}
