// Stand-in for Valheim's Character, Humanoid and Player: plain, only the members part 024 names (some
// of them only by name, for its hash checks and patches). Health, stamina and eitr are fields that the
// adders and setters change; nothing here passes the part's identity checks.
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_speed;
    public float m_walkSpeed;
    public float m_runSpeed;
    public float m_jumpForce;
    private float m_health;
    private float m_maxHealth;
    private ZDOID m_zdoid;
    private bool m_owner;

    public float GetHealth() { return m_health; }

    public float GetMaxHealth() { return m_maxHealth; }

    public void SetHealth(float health) { m_health = health; }

    public void Heal(float amount, bool announce) { m_health += amount; }

    private void RPC_Heal() { }

    public ZDOID GetZDOID() { return m_zdoid; }

    public bool IsOwner() { return m_owner; }

    private void UpdateWalking() { }

    public void Jump(bool force) { }

    public void ForceJump() { }
}

public class Humanoid : Character
{
    private Inventory m_inventory = new Inventory();

    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private bool m_isLoading;
    private bool m_dead;
    private bool m_intro;
    private bool m_teleporting;
    private bool m_cutscene;
    private float m_stamina;
    private float m_maxStamina;
    private float m_eitr;
    private float m_maxEitr;

    public bool IsDead() { return m_dead; }

    public bool InIntro() { return m_intro; }

    public bool IsTeleporting() { return m_teleporting; }

    public bool InCutscene() { return m_cutscene; }

    public float GetStamina() { return m_stamina; }

    public float GetMaxStamina() { return m_maxStamina; }

    public void AddStamina(float amount) { m_stamina += amount; }

    public float GetEitr() { return m_eitr; }

    public float GetMaxEitr() { return m_maxEitr; }

    public void AddEitr(float amount) { m_eitr += amount; }

    public void Save() { }

    public void Load() { }
}
