namespace GarvaRel.ESport
{
    /// <summary>
    /// The completed session's world: its source (by serial), room and team as they stood when it
    /// was taken.
    /// </summary>
    internal sealed class World
    {
        internal Source Source;
        internal long SourceSerial;
        internal object Room, Team;

        /// <summary>
        /// Null when the room is gone or the player's team is not the source's team.
        /// </summary>
        internal static World Take(Source source)
        {
            if (source == null) return null;
            var world = new World { Source = source, SourceSerial = source.Serial, Room = source.Room, Team = source.Team };
            return world.RawFresh() ? world : null;
        }

        /// <summary>
        /// The cheap check: the same live room, and the player's team still the captured team.
        /// </summary>
        internal bool RawFresh()
        {
            return Source != null && Source.Serial == SourceSerial && ReferenceEquals(Room, Source.Room) && Raw.Alive(Room) &&
                Team != null && ReferenceEquals(Team, Source.Team) && ReferenceEquals(Team, Raw.Static("Player", "mTeam"));
        }

        /// <summary>
        /// RawFresh, and the team's origin still fresh for the source's mode.
        /// </summary>
        internal bool Fresh()
        {
            return RawFresh() && Source.Birth != null && Source.Birth.Fresh(Source.Mode);
        }
    }
}
