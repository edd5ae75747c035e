/*
 * Lists the play states that the bridge checks before allowing requests.
 */
namespace GarvaRel.Access;

public enum PlayMode
{
    Unknown,
    SinglePlayer,
    Online,
    Loading
}
