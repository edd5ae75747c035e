/*
 * Tracks a per-thread stack of Scope records, each wrapping a call identified by an integer token.
 * Evidence that a session was booted, loaded or created, started and saved is gathered into one
 * shared Source. Enter gates each token on preconditions and pushes a scope; Mark records offsets
 * reached in the head scope; Leave pops it and sets Source flags only when that token's required
 * marks and game state hold. Any mismatch calls Retire, which reports failure, disarms
 * CashProtection, poisons Source and suspends the bridge. Once every flag is set and a later frame
 * arrives, Update snapshots a World, keeps checking it is still current, and marks the bridge
 * ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace GarvaRel.ESport
{
    /// <summary>
    /// One active call on the tracking stack, created by Enter and closed by Leave.
    /// </summary>
    internal sealed class Scope
    {
        /// <summary>
        /// Integer identifying the wrapped call; Enter and Leave branch on its value.
        /// </summary>
        internal int Token;
        /// <summary>
        /// Iterator $PC read on entry, only for token 0x06000CF4; Enter accepts only 0 or 1.
        /// </summary>
        internal int Phase;
        internal object Owner;
        internal object[] Args;
        internal Source Source;
        /// <summary>
        /// Offsets passed to Mark, plus negative values -1 to -4 that child scopes add to an
        /// ancestor when they leave successfully.
        /// </summary>
        internal readonly HashSet<int> Marks = new HashSet<int>();
        /// <summary>
        /// Set by Leave so a repeated Leave for the same scope returns immediately.
        /// </summary>
        internal bool Closed;
    }

    /// <summary>
    /// One tracked session. Serial grows with each Begin so a World can be tied to the Source it
    /// was taken from.
    /// </summary>
    internal sealed class Source
    {
        internal long Serial;
        internal int Id, Mode, Difficulty, FileMode, FileDifficulty;
        internal string Path;
        internal object Room, Team, Iterator, Achievements;
        internal TeamOrigin Birth;
        internal bool NewIntent, Played, MainSaved, RoomAwake, RoomStarted;
        internal bool Loaded, RoomLoad, AchievementLoaded, Yielded, IteratorDone, Completed, Bad, Saving, SaveInterrupted;
        /// <summary>
        /// Frame counts that Update waits to pass strictly before snapshotting or marking ready.
        /// </summary>
        internal int EndFrame, YieldFrame;
        internal World World;
    }

    // A created team is not the player origin until its creator commits the
    // Player.mTeam assignment.
    internal sealed class TeamOrigin
    {
        internal object Team, Teams, Data, Members, Perks;
        internal object[] MemberOwners;
        internal int Mode, TeamCount;

        /// <summary>
        /// True only if mode matches and the player team, team list, data, member list and perks
        /// are the same objects as captured. The team count and members, in order, must also be
        /// unchanged; any exception counts as false.
        /// </summary>
        internal bool Fresh(int mode)
        {
            try
            {
                var members = (IList)Members;
                return mode == Mode && Team == Raw.Static("Player", "mTeam") &&
                    Teams == Raw.Static("Team", "mTeams") &&
                    ((IList)Teams).Count == TeamCount && Data == Raw.Get(Team, "mData") &&
                    Members == Raw.Get(Team, "mMembers") && Perks == Raw.Get(Team, "Perks") &&
                    members.Count == MemberOwners.Length && SameMembers(members);
            }
            catch { return false; }
        }

        /// <summary>
        /// Relies on Fresh having checked the count first; members are compared by reference and
        /// must still be typed Member.
        /// </summary>
        private bool SameMembers(IList members)
        {
            for (int i = 0; i < MemberOwners.Length; i++)
                if (!ReferenceEquals(MemberOwners[i], members[i]) || !Raw.Typed(members[i], "Member"))
                    return false;
            return true;
        }

        /// <summary>
        /// Captures the source's team only when it has exactly 5 members, a non-empty team list, an
        /// IList of perks and TeamData data. The members are copied so later reordering or
        /// replacement is detected, and the result is returned only if it is already Fresh.
        /// </summary>
        internal static TeamOrigin Take(Source source)
        {
            try
            {
                object team = source.Team;
                var members = Raw.Get(team, "mMembers") as IList;
                var teams = Raw.Static("Team", "mTeams") as IList;
                object perks = Raw.Get(team, "Perks");
                object data = Raw.Get(team, "mData");
                if (!Raw.Typed(team, "Team") || members == null || members.Count != 5 || teams == null ||
                    teams.Count == 0 || !(perks is IList) || !Raw.Typed(data, "TeamData")) return null;
                var origin = new TeamOrigin();
                origin.Team = team;
                origin.Teams = teams;
                origin.TeamCount = teams.Count;
                origin.Data = data;
                origin.Members = members;
                origin.Perks = perks;
                origin.Mode = source.Mode;
                origin.MemberOwners = new object[members.Count];
                members.CopyTo(origin.MemberOwners, 0);
                return origin.Fresh(source.Mode) ? origin : null;
            }
            catch
            {
                return null;
            }
        }
    }

    internal static class Lifecycle
    {
        /// <summary>
        /// Thread-static, so each thread has its own stack; it stays null until Enter runs on the
        /// plugin thread.
        /// </summary>
        [ThreadStatic] static List<Scope> stack;
        /// <summary>
        /// Shared across threads, unlike the stack; replaced by Begin and cleared by the boot
        /// token.
        /// </summary>
        internal static Source Source;
        /// <summary>
        /// Set only when the boot scope leaves normally with mark 121; until then Enter tracks
        /// nothing else.
        /// </summary>
        internal static bool Boot;
        static long serial;
        /// <summary>
        /// Team captured when the team-creation scope leaves, later adopted by scope 0x060002C9.
        /// </summary>
        static TeamOrigin observedTeam;

        internal static int Depth { get { return stack == null ? 0 : stack.Count; } }
        internal static Scope Head { get { return Depth == 0 ? null : stack[stack.Count - 1]; } }

        /// <summary>
        /// Searches from the top down for the nearest scope with token; used to reject re-entry and
        /// to find ancestors to mark.
        /// </summary>
        static Scope Parent(int token)
        {
            if (stack != null)
                for (int i = stack.Count - 1; i >= 0; i--)
                    if (stack[i].Token == token) return stack[i];
            return null;
        }

        /// <summary>
        /// With poison false, used when a save starts: the bridge is suspended and CashProtection
        /// disarmed, but no failure is reported and Source stays usable.
        /// </summary>
        internal static void Retire(bool poison = true)
        {
            if (poison) ReadinessDiagnostic.Failure();
            CashProtection.Disarm();
            if (poison && Source != null)
            {
                // Computed before Bad is set, so an interrupted save whose identity and world
                // still match can be resumed by a later save entry.
                if (Source.Saving && Source.World != null)
                    Source.SaveInterrupted = SameNeutralIdentity(Source) && Source.World.Fresh();
                Source.Bad = true;
            }
            if (Plugin.Bridge != null)
                Plugin.ControlledEpoch = Plugin.Bridge.SuspendUntilReady(null);
        }

        /// <summary>
        /// Retires any previous session, then snapshots game ID, load path, tournament type and
        /// difficulty into a new Source with the next serial.
        /// </summary>
        static Source Begin(bool freshNew, object room)
        {
            Retire();
            ReadinessDiagnostic.BeginSource();
            Source = new Source();
            Source.Serial = ++serial;
            Source.NewIntent = freshNew;
            Source.Room = room;
            Source.Id = (int)Raw.Static("Player", "GameID");
            Source.Path = (string)Raw.Static("Data", "mPathLoad");
            Source.Mode = Convert.ToInt32(Raw.Static("Player", "mTournamentType"));
            Source.Difficulty = Convert.ToInt32(Raw.Static("Player", "mDifficulty"));
            return Source;
        }

        /// <summary>
        /// Always returns a scope, even after retiring, so the caller can pass it to Leave. Scopes
        /// not pushed are not the head there, so Leave retires again.
        /// </summary>
        internal static Scope Enter(int token, object owner, object[] args)
        {
            var scope = new Scope();
            scope.Token = token;
            scope.Owner = owner;
            scope.Args = args;
            if (!Plugin.OnThread)
            {
                Retire();
                return scope;
            }
            if (stack == null) stack = new List<Scope>();
            ReadinessDiagnostic.Enter(token);

            // The boot token must be outermost; it clears all session state and is the only scope
            // pushed before Boot.
            if (token == 0x06000232)
            {
                if (Depth != 0) { Retire(); return scope; }
                Retire();
                Boot = false;
                Source = null;
                observedTeam = null;
                stack.Add(scope);
                return scope;
            }
            if (!Boot) return scope;

            // A new-game entry must be outermost and always starts a fresh Source with NewIntent
            // set.
            if (token == 0x060008D6)
            {
                if (Depth != 0) { Retire(); return scope; }
                Begin(true, null);
            }
            // Continues a new-game Source only if it was played and has no room yet, is not bad
            // and not completed; otherwise it starts a loading Source with owner as the room.
            if (token == 0x060003C5)
            {
                if (Depth != 0) { Retire(); return scope; }
                if (Source == null || Source.Bad || Source.Room != null || Source.Completed ||
                    !Source.NewIntent || !Source.Played) Begin(false, owner);
                else { Source.Room = owner; RefreshIdentity(Source); }
            }
            scope.Source = Source;
            if (Source == null) return scope;
            // Re-entering a token already on the stack is rejected.
            if (Parent(token) != null) { Retire(); return scope; }
            // Allowed only for a new-game Source, and not after it was played but before Main was
            // saved.
            if (token == 0x06000A8E && (!Source.NewIntent || (!Source.MainSaved && Source.Played))) { Retire(); return scope; }
            if (token == 0x060003CA && Raw.Static("Tournament", "mWinner") != null) { Retire(); return scope; }
            // The iterator must be the one recorded for this room, not disposing, at $PC 0 or 1,
            // and outermost.
            if (token == 0x06000CF4)
            {
                scope.Phase = (int)Raw.Get(owner, "$PC");
                if (owner != Source.Iterator || Raw.Get(owner, "$this") != Source.Room ||
                    (bool)Raw.Get(owner, "$disposing") || (scope.Phase != 0 && scope.Phase != 1) || Depth != 0)
                { Retire(); return scope; }
            }
            // Reaching this token on the recorded iterator before it finished poisons Source, but
            // the scope is still pushed.
            if (token == 0x06000CF7 && !Source.IteratorDone && owner == Source.Iterator) Retire();

            // An outermost save entry after a World exists needs a completed or interrupted save
            // with unchanged identity and a fresh World. It then clears Bad, switches to Saving
            // and suspends the bridge without poisoning.
            if ((token == 0x0600024F || token == 0x060003D7 || token == 0x06000146) &&
                Source.World != null && Depth == 0)
            {
                if (!(Source.Completed || Source.SaveInterrupted) || !SameNeutralIdentity(Source) ||
                    !Source.World.Fresh())
                {
                    Retire();
                    return scope;
                }
                Source.Bad = false;
                Source.SaveInterrupted = false;
                Source.Saving = true;
                Source.Completed = false;
                Source.EndFrame = UnityEngine.Time.frameCount;
                Retire(false);
            }

            stack.Add(scope);
            return scope;
        }

        static void RefreshIdentity(Source s)
        {
            s.Id = (int)Raw.Static("Player", "GameID");
            s.Path = (string)Raw.Static("Data", "mPathLoad");
            s.Mode = Convert.ToInt32(Raw.Static("Player", "mTournamentType"));
            s.Difficulty = Convert.ToInt32(Raw.Static("Player", "mDifficulty"));
        }

        /// <summary>
        /// Accepted only inside the team-creation scope at the head, for a live, unpoisoned Source.
        /// </summary>
        internal static void BornTeam(object team)
        {
            var scope = Head;
            if (scope == null || scope.Token != 0x060002CD || scope.Source == null || scope.Source.Bad ||
                !Raw.Typed(team, "Team")) { Retire(); return; }
            scope.Source.Team = team;
        }

        /// <summary>
        /// Marks count only for the open head scope with the same token on the plugin thread.
        /// </summary>
        internal static void Mark(int token, int offset)
        {
            var scope = Head;
            if (scope == null || scope.Token != token || scope.Closed || !Plugin.OnThread) { Retire(); return; }
            ReadinessDiagnostic.Mark(token, offset);
            scope.Marks.Add(offset);
        }

        /// <summary>
        /// The scope is popped before any checks, so Depth and Parent see only its ancestors.
        /// </summary>
        internal static void Leave(Scope s, bool normal, object result)
        {
            if (s == null || s.Closed) return;
            s.Closed = true;
            if (!Plugin.OnThread || Head != s) { Retire(); return; }
            stack.RemoveAt(stack.Count - 1);

            if (s.Token == 0x06000232)
            {
                // Boot needs a normal exit, mark 121, no enclosing scope, a live owner and an
                // installed plugin.
                Boot = normal && s.Marks.Contains(121) && Depth == 0 && Raw.Alive(s.Owner) && Plugin.Installed;
                if (!Boot) Retire();
                return;
            }
            var source = s.Source;
            // Scopes belonging to an earlier Source are ignored.
            if (source == null || source != Source) return;
            if (!normal) { Retire(); return; }
            if (source.Bad) return;

            switch (s.Token)
            {
                case 0x060008D6:
                    if (!s.Marks.Contains(26)) { Retire(); return; }
                    RefreshIdentity(source); break;
                case 0x06000A8E:
                    if (!s.Marks.Contains(165) || !source.MainSaved || source.Team == null) { Retire(); return; }
                    source.Played = true; RefreshIdentity(source); break;
                case 0x060003C5:
                    source.RoomAwake = s.Marks.Contains(101) && s.Owner == source.Room;
                    if (!source.RoomAwake) Retire();
                    break;
                case 0x060003C7:
                    source.RoomStarted = s.Marks.Contains(170) && s.Owner == source.Room;
                    if (!source.RoomStarted) Retire();
                    break;
                case 0x060003C8:
                    if (!s.Marks.Contains(14) || Parent(0x060003C7) == null ||
                        !Raw.Typed(result, "Room+<StartRoom>c__Iterator0") || Raw.Get(result, "$this") != source.Room ||
                        (int)Raw.Get(result, "$PC") != 0) { Retire(); return; }
                    source.Iterator = result; break;
                case 0x060003D9:
                    source.RoomLoad = s.Marks.Contains(82);
                    if (!source.RoomLoad) Retire();
                    break;
                case 0x06000171:
                    // Args are (game ID, file name). Main.dat needs a true result, mark 103 and a
                    // valid schema, then gives -1 to the enclosing load. For Acs.dat, a false
                    // result skips the schema check before -4 goes to the enclosing achievement
                    // load.
                    if (s.Args.Length != 2 || (int)s.Args[0] != source.Id) { Retire(); return; }
                    if ((string)s.Args[1] == "Main.dat")
                    {
                        if (!(bool)result || !s.Marks.Contains(103) || !MainSchema()) { Retire(); return; }
                        var load = Parent(0x06000250);
                        if (load == null) { Retire(); return; }
                        load.Marks.Add(-1);
                    }
                    else if ((string)s.Args[1] == "Acs.dat")
                    {
                        var ach = Parent(0x06000145);
                        if (ach == null || ((bool)result && (!s.Marks.Contains(103) || !AchievementSchema()))) { Retire(); return; }
                        ach.Marks.Add(-4);
                    }
                    break;
                case 0x06000250:
                    // Needs the child's -1 and both marks, and the current statics must equal the
                    // Source ID and path and the file's mode and difficulty from MainSchema;
                    // Source then adopts the file's mode and difficulty.
                    source.Loaded = s.Marks.Contains(-1) && s.Marks.Contains(2281) && s.Marks.Contains(2164) &&
                        (int)Raw.Static("Player", "GameID") == source.Id &&
                        (string)Raw.Static("Data", "mPathLoad") == source.Path &&
                        Convert.ToInt32(Raw.Static("Player", "mTournamentType")) == source.FileMode &&
                        Convert.ToInt32(Raw.Static("Player", "mDifficulty")) == source.FileDifficulty;
                    if (!source.Loaded) { Retire(); return; }
                    source.Mode = source.FileMode; source.Difficulty = source.FileDifficulty;
                    break;
                case 0x060002CD:
                    // The created team must already be the player's team before its origin is
                    // captured.
                    if (!s.Marks.Contains(407) || source.Team == null || source.Team != Raw.Static("Player", "mTeam")) { Retire(); return; }
                    observedTeam = TeamOrigin.Take(source);
                    source.Birth = observedTeam;
                    if (observedTeam == null) { Retire(); return; }
                    break;
                case 0x060002C9:
                    // With mark 16, inside a room scope that reached 50, adopts the captured team;
                    // otherwise mark 47 requires the existing Birth to still be Fresh.
                    if (s.Marks.Contains(16))
                    {
                        var parent = Parent(0x060003C5);
                        if (parent == null || !parent.Marks.Contains(50) || observedTeam == null ||
                            !observedTeam.Fresh(source.Mode)) { Retire(); return; }
                        source.Team = observedTeam.Team; source.Birth = observedTeam;
                    }
                    else if (!s.Marks.Contains(47) || source.Birth == null || !source.Birth.Fresh(source.Mode))
                    { Retire(); return; }
                    break;
                case 0x06000144:
                    if (!s.Marks.Contains(409)) { Retire(); return; }
                    source.Achievements = Raw.Static("Achievements", "mList");
                    break;
                case 0x06000145:
                    source.AchievementLoaded = s.Marks.Contains(-4) && s.Marks.Contains(147) &&
                        source.Achievements == Raw.Static("Achievements", "mList");
                    if (!source.AchievementLoaded) Retire();
                    break;
                case 0x06000175:
                    if (!s.Marks.Contains(80) || !s.Marks.Contains(86) || !s.Marks.Contains(91) || !s.Marks.Contains(117) ||
                        (int)s.Args[0] != source.Id) { Retire(); return; }
                    string file = (string)s.Args[1];
                    // Main.dat and Acs.dat report -2 to their own save scope. Any other name goes
                    // to 0x060003D7 and is accepted only while Saving, non-empty and without
                    // slashes.
                    var saveScope = Parent(file == "Main.dat" ? 0x0600024F : file == "Acs.dat" ? 0x06000146 : 0x060003D7);
                    if (saveScope == null || (file != "Main.dat" && file != "Acs.dat" &&
                        (!source.Saving || string.IsNullOrEmpty(file) || file.IndexOfAny(new[] { '/', '\\' }) >= 0)))
                    { Retire(); return; }
                    saveScope.Marks.Add(-2);
                    break;
                case 0x0600024F:
                    if (!s.Marks.Contains(-2) || !s.Marks.Contains(1440)) { Retire(); return; }
                    source.MainSaved = true;
                    // Completion happens only when the save scope is outermost and a World was
                    // already taken.
                    if (Depth == 0 && source.World != null) CompleteSaved(source);
                    break;
                case 0x06000146:
                    if (!s.Marks.Contains(-2) || !s.Marks.Contains(117)) { Retire(); return; }
                    if (Depth == 0 && source.World != null) CompleteSaved(source);
                    break;
                case 0x060003D7:
                    if (!s.Marks.Contains(50)) { Retire(); return; }
                    if (Depth == 0 && source.World != null) CompleteSaved(source);
                    break;
                case 0x060003CA:
                    if (!s.Marks.Contains(10)) { Retire(); return; }
                    var iteratorScope = Parent(0x06000CF4);
                    // Outside the iterator, the -3 evidence simply has nowhere to go.
                    if (iteratorScope == null) break;
                    iteratorScope.Marks.Add(-3);
                    break;
                case 0x06000CF4:
                    // Phase 0 requires MoveNext to return true and leave $PC at 1, recording the
                    // yield frame. Phase 1 requires false, $PC -1, the child's -3, and a prior
                    // yield.
                    if (s.Phase == 0)
                    {
                        if (!(bool)result || !s.Marks.Contains(84) || (int)Raw.Get(s.Owner, "$PC") != 1) { Retire(); return; }
                        source.Yielded = true; source.YieldFrame = UnityEngine.Time.frameCount;
                    }
                    else
                    {
                        if ((bool)result || !source.Yielded || !s.Marks.Contains(-3) || !s.Marks.Contains(75) ||
                            !s.Marks.Contains(83) || (int)Raw.Get(s.Owner, "$PC") != -1) { Retire(); return; }
                        source.IteratorDone = true; source.EndFrame = UnityEngine.Time.frameCount;
                    }
                    break;
            }
        }

        /// <summary>
        /// Ends a save: unchanged identity and a fresh World mark the Source completed again at the
        /// current frame.
        /// </summary>
        static void CompleteSaved(Source s)
        {
            if (!SameIdentity(s) || !s.World.Fresh()) { Retire(); return; }
            s.Saving = false; s.SaveInterrupted = false; s.Completed = true; s.EndFrame = UnityEngine.Time.frameCount;
        }

        /// <summary>
        /// Requires exactly one Main group. Medals items must be unique integer track/medal pairs;
        /// other keys must be unique with the listed integer fields and a non-empty TeamName. For
        /// example GameType "1" and Difficulty "2" set FileMode 1 and FileDifficulty 2, while
        /// Difficulty "3" fails.
        /// </summary>
        static bool MainSchema()
        {
            var groups = Raw.Static("Data", "mGroups") as IList;
            if (groups == null) return false;
            object main = null;
            foreach (var group in groups)
                if ((string)Raw.Get(group, "mName") == "Main") { if (main != null) return false; main = group; }
            if (main == null) return false;
            var fields = new Dictionary<string, string[]>();
            var medals = new HashSet<int>();
            foreach (var item in (IList)Raw.Get(main, "mItems"))
            {
                var data = (string[])Raw.Get(item, "mData");
                if (data == null || data.Length < 2) return false;
                if (data[0] == "Medals")
                {
                    int track, medal;
                    if (data.Length != 3 || !int.TryParse(data[1], out track) || !int.TryParse(data[2], out medal) || !medals.Add(track))
                        return false;
                    continue;
                }
                if (fields.ContainsKey(data[0])) return false;
                fields.Add(data[0], data);
            }
            foreach (var name in new[] { "Country", "Logo", "Level", "Exp", "Cash", "Points", "Week", "LastPlayedMatch", "GameType", "Difficulty" })
            {
                string[] value; int have;
                if (!fields.TryGetValue(name, out value) || value.Length != 2 || !int.TryParse(value[1], out have)) return false;
            }
            string[] team;
            if (!fields.TryGetValue("TeamName", out team) || team.Length != 2 || string.IsNullOrEmpty(team[1])) return false;
            // int.Parse cannot throw here because TryParse already accepted both values.
            int saveMode = int.Parse(fields["GameType"][1]);
            int saveDifficulty = int.Parse(fields["Difficulty"][1]);
            if (saveMode < 0 || saveMode > 1 || saveDifficulty < 0 || saveDifficulty > 2) return false;
            Source.FileMode = saveMode;
            Source.FileDifficulty = saveDifficulty;
            return true;
        }

        /// <summary>
        /// Every Achievement group must hold exactly integer Type and Progress items, with Type 0
        /// to 16 and unique across groups. The result is true only if a Type 9 group exists, so no
        /// groups gives false.
        /// </summary>
        static bool AchievementSchema()
        {
            var groups = Raw.Static("Data", "mGroups") as IList;
            if (groups == null) return false;
            var types = new HashSet<int>(); bool day1 = false;
            foreach (var group in groups)
            if ((string)Raw.Get(group, "mName") == "Achievement")
            {
                int type = -1; bool progress = false;
                var fields = new HashSet<string>();
                foreach (var item in (IList)Raw.Get(group, "mItems"))
                {
                    var data = (string[])Raw.Get(item, "mData");
                    if (data == null || data.Length != 2 || !fields.Add(data[0])) return false;
                    int value; if (!int.TryParse(data[1], out value)) return false;
                    if (data[0] == "Type") type = value;
                    else if (data[0] == "Progress") progress = true;
                    else return false;
                }
                if (type < 0 || type > 16 || !progress || !types.Add(type)) return false;
                if (type == 9) day1 = true;
            }
            return day1;
        }

        /// <summary>
        /// Ignores Bad, so Retire and save entry can test identity of a poisoned Source.
        /// </summary>
        internal static bool SameNeutralIdentity(Source s)
        {
            return s != null && (int)Raw.Static("Player", "GameID") == s.Id &&
                (string)Raw.Static("Data", "mPathLoad") == s.Path &&
                Convert.ToInt32(Raw.Static("Player", "mTournamentType")) == s.Mode &&
                Convert.ToInt32(Raw.Static("Player", "mDifficulty")) == s.Difficulty &&
                s.Team == Raw.Static("Player", "mTeam") && s.Birth != null &&
                s.Birth.Fresh(s.Mode) && s.Mode >= 0 && s.Mode <= 1 && s.Difficulty >= 0 && s.Difficulty <= 2;
        }

        static bool SameIdentity(Source s)
        {
            return s != null && !s.Bad && SameNeutralIdentity(s);
        }

        /// <summary>
        /// Evaluates CurrentPure before and after w.Fresh with the same epoch and bridge, so a
        /// bridge or epoch change during Fresh fails the check.
        /// </summary>
        internal static bool Current(World w)
        {
            var s = Source;
            var bridge = Plugin.Bridge;
            long epoch = bridge == null ? 0 : bridge.AdmissionEpoch;
            return CurrentPure(w, s, epoch) && w.Fresh() && ReferenceEquals(bridge, Plugin.Bridge) &&
                CurrentPure(w, s, epoch);
        }

        /// <summary>
        /// Also requires the plugin thread, an outermost position, a non-terminal installed plugin,
        /// and World and Source referring to each other with a matching serial.
        /// </summary>
        internal static bool CurrentPure(World w, Source s, long epoch)
        {
            return Plugin.OnThread && Plugin.Installed && !Plugin.Terminal && Boot && Depth == 0 &&
                s != null && ReferenceEquals(s, Source) && s.Completed && !s.Saving && !s.Bad && w != null &&
                ReferenceEquals(w, s.World) && ReferenceEquals(w.Source, s) && w.SourceSerial == s.Serial &&
                SameIdentity(s) && w.RawFresh() &&
                (Plugin.Bridge == null ? epoch == 0 : Plugin.Bridge.AdmissionEpoch == epoch);
        }

        internal static void Update()
        {
            try
            {
                if (!Plugin.OnThread || !Boot || Source == null || Source.Bad || Depth != 0) return;
                var s = Source;
                // A new-game Source must also be played and saved. Frames must strictly pass
                // EndFrame and YieldFrame, e.g. an iterator finishing at frame 100 allows frame
                // 101 at the earliest.
                if (!s.Completed && s.RoomAwake && s.RoomStarted && s.Loaded && s.RoomLoad && s.AchievementLoaded &&
                    s.IteratorDone && (!s.NewIntent || (s.Played && s.MainSaved)) &&
                    UnityEngine.Time.frameCount > s.EndFrame && UnityEngine.Time.frameCount > s.YieldFrame)
                {
                    if (!SameIdentity(s) || !NativeContract.Intact()) { Retire(); return; }
                    var world = World.Take(s);
                    if (world == null) { Retire(); return; }
                    s.World = world;
                    s.Completed = true;
                }
                if (s.Completed)
                {
                    if (!Current(s.World)) { Retire(); return; }
                    // The bridge is marked ready only on a frame after EndFrame; on success
                    // ControlledEpoch takes the new admission epoch.
                    if (Plugin.Bridge != null && !Plugin.Bridge.AdmissionReady &&
                        UnityEngine.Time.frameCount > s.EndFrame)
                    {
                        if (!NativeContract.Intact()) { Retire(); return; }
                        if (Plugin.Bridge.TryMarkReady(Plugin.ControlledEpoch))
                            Plugin.ControlledEpoch = Plugin.Bridge.AdmissionEpoch;
                    }
                }
            }
            finally
            {
                // Runs even on the early returns above.
                ReadinessDiagnostic.Observe();
            }
        }
    }
}
