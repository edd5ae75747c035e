// Stand-in for House Flipper's PlayerProgress: part 033 names the type only, as the argument its
// hooks close generic game methods over. Plain, no members.
public class PlayerProgress
{
}
