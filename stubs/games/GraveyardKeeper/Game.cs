// Stand-in for Graveyard Keeper's MainGame, its timers and deferred calls (GJTimer, GJCommons, Intro,
// PlatformSpecific), its clock (EnvironmentEngine, TimeOfDay) and Item: plain, only the members part
// 011 names (some of them by name, through reflection).
using System;
using System.Collections.Generic;

public class MainGame : UnityEngine.MonoBehaviour
{
    public static MainGame me;
    public static bool paused;
    public object save_slot;
    public object save;
}

public class GJTimer
{
    public delegate void VoidDelegate();
    public delegate bool BoolDelegate();

    private static readonly List<GJTimer> s_Timers = new List<GJTimer>();
    private BoolDelegate m_Condition;
    private VoidDelegate m_Progress, m_Completed;

    /// <summary>Registers a checker; the stand-in keeps it and runs nothing by itself.</summary>
    public static GJTimer AddConditionalChecker(BoolDelegate condition, VoidDelegate progress, VoidDelegate completed)
    {
        GJTimer t = new GJTimer { m_Condition = condition, m_Progress = progress, m_Completed = completed };
        s_Timers.Add(t);
        return t;
    }

    public static GJTimer AddTimer(float delay, VoidDelegate callback)
    {
        return AddConditionalChecker(null, null, callback);
    }
}

public class GJCommons
{
    public delegate void VoidDelegate();
}

public class Intro
{
    public static void ShowIntro(Action onFinished, bool a, bool b) { }
}

public class PlatformSpecific
{
    public static void DelayByOneFrame(Action action) { }
}

public class EnvironmentEngine : UnityEngine.MonoBehaviour
{
    private float _cur_time;
}

/// <summary>The time of day in -1..1.</summary>
public class TimeOfDay : UnityEngine.MonoBehaviour
{
    public float time_of_day;
}

public class Item
{
}
