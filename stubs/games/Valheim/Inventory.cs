// Stand-in for Valheim's Inventory: plain, only the members part 024 names. The stand-in holds no
// items, so UpdateTotalWeight leaves the total it keeps unchanged.
public class Inventory
{
    private float m_totalWeight;

    public float GetTotalWeight() { return m_totalWeight; }

    public void UpdateTotalWeight() { }
}
