// Stand-in for Unity's UnityEngine.Events.UnityEvent: plain, for running the parts outside the game.
// Part 014 names only the type (its assembly).
namespace UnityEngine.Events
{
    public class UnityEvent
    {
    }
}
