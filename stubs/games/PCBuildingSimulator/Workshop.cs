// Stand-in for PC Building Simulator's workshop objects (PartInstance, Auction, ComputerSave,
// ComputerSim, Case, BenchSlot, WorkStation, VirtualComputer, Screw), its game states (WalkingState,
// InstallingPartState) and OS apps (AddProgramApp, ThreedMarkApp): plain, only the members part 004
// names (it reads most fields by reflection).
using System.Collections;
using System.Collections.Generic;

public class PartInstance
{
    private bool m_broken;
    private List<string> m_cachedFilterProps;
    private PartInstance m_proxyFor;
    private PartInstance m_nextPartInstanceInCombo;
    private int m_jobId;
    private string m_partId;
    private bool m_new;
    public void SetNew() { m_new = true; }
}

public class Auction { public PartInstance m_item; }

public class ComputerSave { }

public class ComputerSim : UnityEngine.MonoBehaviour { }

public class Case : UnityEngine.MonoBehaviour { }

public class BenchSlot : UnityEngine.MonoBehaviour
{
    private ComputerSave m_save;
    public Case caseInSlot;
    public WorkshopController ctrl;
}

public class WorkStation : UnityEngine.MonoBehaviour { public BenchSlot m_slot; }

public class VirtualComputer : UnityEngine.MonoBehaviour
{
    private WorkStation m_workStation;
    private ComputerSave m_computer;
    private ComputerSim m_sim;
}

public class Screw : UnityEngine.MonoBehaviour
{
    private float m_tightness;
    /// <summary>Adds delta; true once the screw is fully tightened.</summary>
    public bool Tighten(float delta) { m_tightness += delta; return m_tightness >= 1f; }
}

public class WalkingState { }

public class InstallingPartState
{
    private bool m_cancelled;
    private WorkStation m_workStation;
    private Case m_case;
    private PartInstance m_part;
    private object m_slot;
    private List<Screw> m_screws;
    private List<Screw> m_standOffs;
}

public class AddProgramApp : UnityEngine.MonoBehaviour
{
    private bool m_dayEnded;
    public IEnumerator Install() { yield break; }
    private IEnumerator ShowProgress() { yield break; }
}

public class ThreedMarkApp : UnityEngine.MonoBehaviour
{
    private bool m_dayEnded;
    private bool m_skipVideo;
    private IEnumerator DoBenchmarking() { yield break; }
    private IEnumerator PlayVideo() { yield break; }
}
