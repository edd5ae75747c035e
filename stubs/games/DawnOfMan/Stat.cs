// Stand-in for Dawn of Man's DawnOfMan.Stat: part 026 names the type only (its hooks hand a Stat on
// to Effects); every other game member is reached through metadata tokens. Plain, no members.
namespace DawnOfMan
{
    public class Stat
    {
    }
}
