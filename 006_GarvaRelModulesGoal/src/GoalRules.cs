/*
 * Validates and applies single-player edits to manager, club and squad values through
 * caller-supplied read, write and check delegates. Mode only yields SinglePlayer when one own,
 * idle user has a recent proof and a long-enough stable state; any other state is Loading or
 * Unknown. Each edit method follows the same order: confirm ownership and native bounds, snapshot
 * the protected values, re-check that nothing moved, write once, read back, then compare against
 * the snapshot. Any mismatch throws, and the messages forbid automatic retry or rollback. The
 * Target and Bounds helpers turn a requested operation into a checked value before any write.
 */
namespace GarvaRel.Modules.Goal
{
    using System;
    using System.Collections.Generic;
    using Access;

    public static class GoalRules
    {
        /// <summary>
        /// Due when the clock runs backwards or at least 500 units have passed. With proofAt 1000:
        /// now 1499 gives false, now 1500 gives true, now 900 gives true.
        /// </summary>
        public static bool DiscoveryDue(long now, long proofAt)
        {
            return now < proofAt || now - proofAt >= 500L;
        }

        public static PlayMode Mode(bool schema, bool foreign, int users, bool own, bool idle, long proofAge, long stableAge)
        {
            // A missing schema, a foreign game or several users rule out single-player play
            // entirely. Zero users falls through and yields Loading.
            if (!schema || foreign || users > 1) return PlayMode.Unknown;
            // The proof must be between 0 and 1000 units old and the state stable for at least
            // 1000, so a future-dated proof with a negative age stays Loading.
            return users == 1 && own && idle && proofAge >= 0 && proofAge <= 1000L && stableAge >= 1000L
                ? PlayMode.SinglePlayer
                : PlayMode.Loading;
        }
        /// <summary>
        /// Only these three exact type names inside the BepInEx.Preloader assembly match, compared
        /// with case-sensitive equality.
        /// </summary>
        public static bool KnownLoaderPatch(string assembly, string type) { return assembly == "BepInEx.Preloader" && (type == "BepInEx.Preloader.RuntimeFixes.UnityPatches" || type == "BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix" || type == "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix"); }
        public static bool Bounds(int[] bounds) { return bounds != null && bounds.Length == 2 && bounds[0] == 0 && bounds[1] == 100; }
        /// <summary>
        /// The upper native bound may exceed 100, but the effective limit must lie between 100 and
        /// that bound. [0,120] with a limit of 110 passes, while a limit of 90 fails.
        /// </summary>
        public static bool MotivationBounds(int[] bounds, int effectiveLimit)
        {
            return bounds != null && bounds.Length == 2 && bounds[0] == 0 && bounds[1] >= 100
                && effectiveLimit >= 100 && effectiveLimit <= bounds[1];
        }
        public static bool Value(int value) { return value >= 0 && value <= 100; }
        /// <summary>
        /// Each row is [first level, last level, cost of each level in that range]. The result is
        /// the highest level whose cumulative cost the experience covers.
        /// </summary>
        public static int ExperienceLevel(int experience, int hardCap, int[][] rows)
        {
            if (experience < 0 || hardCap < 1 || hardCap > 1000 || rows == null || rows.Length < 1 || rows.Length > 100) throw new InvalidOperationException("Manager-XP oder Leveltabelle nicht bestätigt.");
            // Each row is checked for shape and sign. It is then compared with every earlier row,
            // and any two ranges sharing a level are rejected.
            for (int i = 0; i < rows.Length; i++) { int[] row = rows[i]; if (row == null || row.Length != 3 || row[0] < 1 || row[1] < row[0] || row[2] < 0) throw new InvalidOperationException("Ungültige Manager-Leveltabelle."); for (int j = 0; j < i; j++) if (row[0] <= rows[j][1] && rows[j][0] <= row[1]) throw new InvalidOperationException("Mehrdeutige Manager-Leveltabelle."); }
            // Costs are filled for levels 1 through hardCap+1. Level 1 must cost 0, and every
            // higher level must be covered by some row with a positive cost. The extra level lets
            // experience beyond the cap be detected.
            int[] costs = new int[hardCap + 2]; for (int level = 1; level <= hardCap + 1; level++) { bool found = false; foreach (int[] row in rows) if (level >= row[0] && level <= row[1]) { costs[level] = row[2]; found = true; } if (level == 1 ? costs[level] != 0 : !found || costs[level] <= 0) throw new InvalidOperationException("Lücke oder Nullkosten in Manager-Leveltabelle."); }
            // Because every cost is positive, the running total rises strictly. With rows
            // [[1,1,0],[2,3,100]] and hardCap 2, the totals are 100 at level 2 and 200 at level 3.
            // Experience 150 yields level 2.
            long total = 0; int confirmed = 1; for (int level = 2; level <= hardCap + 1; level++) { total += costs[level]; if (total > int.MaxValue) throw new InvalidOperationException("Manager-Leveltabelle würde überlaufen."); if (experience >= total) confirmed = level; }
            // Experience of 200 in that example reaches level 3, which is past the cap, so the
            // call throws instead of clamping.
            if (confirmed > hardCap) throw new InvalidOperationException("Manager-XP außerhalb sicherer Leveltabelle.");
            return confirmed;
        }
        public static int ReadManagerLevel(int experience, int hardCap, int[][] rows, Func<int> nativeLevel)
        {
            // The table is validated before the native delegate runs, so a bad table throws
            // without calling it.
            int expected = ExperienceLevel(experience, hardCap, rows);
            if (nativeLevel == null) throw new ArgumentNullException(nameof(nativeLevel));
            int actual = nativeLevel();
            if (actual != expected) throw new InvalidOperationException("Native Levelberechnung weicht ab.");
            return actual;
        }
        /// <summary>
        /// transfer stages 100 XP as pending and apply commits it. Each step is followed by a
        /// read-back of XP, the pending amount and ownership.
        /// </summary>
        public static int AddExperience100(Func<int> read, Func<int> pending, Action<int> transfer, Action apply, Func<decimal[]> protectedValues, Func<bool> stillOwn, Func<int, int> level)
        {
            if (!stillOwn() || pending() != 0) throw new InvalidOperationException("Eigener Manager oder leere XP-Buchung nicht bestätigt.");
            // The level results are discarded, so these calls matter only if level throws for an
            // out-of-table value. The limit equals int.MaxValue minus 100, which keeps before +
            // 100 from overflowing.
            int before = read(); _ = level(before); if (before > 2147483547) throw new InvalidOperationException("Manager-XP würden überlaufen."); int expected = before + 100; _ = level(expected);
            // Cloning keeps the baseline fixed even if the delegate later reuses or alters the
            // returned array.
            decimal[] protectedBefore = protectedValues(); if (protectedBefore == null || protectedBefore.Length < 1) throw new InvalidOperationException("Geschützte Managerwerte fehlen."); decimal[] known = (decimal[])protectedBefore.Clone();
            if (!stillOwn() || read() != before || pending() != 0) throw new InvalidOperationException("Manager vor XP-Buchung gewechselt.");
            // After staging, the XP must still be unchanged and exactly 100 must be pending.
            transfer(100); if (!stillOwn() || read() != before || pending() != 100) throw new InvalidOperationException("XP-Vorbuchung unbestätigt; nicht wiederholen.");
            // After committing, the XP must equal before + 100 and nothing may remain pending.
            apply(); if (!stillOwn() || read() != expected || pending() != 0) throw new InvalidOperationException("XP-Abschluss unbestätigt; kein Replay/Rollback.");
            _ = level(expected); decimal[] result = protectedValues(); if (result == null || result.Length != known.Length) throw new InvalidOperationException("Manager-/Kaderbestand wechselte."); for (int i = 0; i < known.Length; i++) if (result[i] != known[i]) throw new InvalidOperationException("Geschützter Manager-/Kaderwert verändert; nicht wiederholen.");
            return expected;
        }
        public static decimal ManagerMoneyTarget(string type, string id, string operation, double amount, decimal current)
        {
            // The amount must be a whole number from 0 to 1,000,000; NaN, infinities and fractions
            // are rejected.
            if (type != "change" || id != "manager-money" || double.IsNaN(amount) || double.IsInfinity(amount) || amount != Math.Truncate(amount) || amount < 0d || amount > 1000000d) throw new InvalidOperationException("Managergeld nur mit ganzen Beträgen von 0 bis 1.000.000 ändern.");
            // The balance must lie within ±200,000,000 before and after the change. With a current
            // balance of 199,500,000, Add 600,000 gives 200,100,000 and throws.
            if (current < -200000000m || current > 200000000m) throw new InvalidOperationException("Managerkonto außerhalb der bestätigten Grenze.");
            // The conversion is exact because the amount is a whole number no larger than
            // 1,000,000.
            decimal value = (decimal)amount;
            // Set ignores the current balance. Subtract may take the balance below zero, down to
            // the lower limit.
            decimal result; switch (operation) { case "Add": result = current + value; break; case "Subtract": result = current - value; break; case "Set": result = value; break; default: throw new InvalidOperationException("Unbekannte Rechenart für Managergeld."); }
            if (result < -200000000m || result > 200000000m) throw new InvalidOperationException("Managergeld-Ergebnis außerhalb der sicheren Grenze.");
            return result;
        }
        public static decimal ChangeManagerMoney(Func<decimal> read, Action<decimal> write, Func<decimal[]> protectedValues, Func<bool> stillOwn, string type, string id, string operation, double amount)
        {
            if (!stillOwn()) throw new InvalidOperationException("Eigener Manager nicht bestätigt.");
            decimal before = read(); decimal target = ManagerMoneyTarget(type, id, operation, amount, before);
            decimal[] protectedBefore = protectedValues(); if (protectedBefore == null || protectedBefore.Length < 1) throw new InvalidOperationException("Geschützte Manager-/Vereinswerte fehlen."); decimal[] known = (decimal[])protectedBefore.Clone();
            if (!stillOwn() || read() != before) throw new InvalidOperationException("Manager vor Geldänderung gewechselt.");
            // An unchanged target, such as Add 0, skips the write but is still verified by the
            // read-back below.
            if (target != before) write(target);
            if (!stillOwn() || read() != target) throw new InvalidOperationException("Managergeld-Rücklesung unbestätigt; kein Replay/Rollback.");
            decimal[] result = protectedValues(); if (result == null || result.Length != known.Length) throw new InvalidOperationException("Manager-/Vereinsbestand wechselte.");
            for (int i = 0; i < known.Length; i++) if (result[i] != known[i]) throw new InvalidOperationException("Geschützter Manager-/Vereinswert verändert; nicht wiederholen.");
            return target;
        }
        public static bool TalentBounds(int[] bounds) { return bounds != null && bounds.Length == 2 && bounds[0] == 1 && bounds[1] == 5; }
        public static int TalentTarget(string type, string id, string operation, double amount)
        {
            // Only Set with a whole level from 1 to 5 is accepted.
            if (type != "change" || id != "talent" || operation != "Set" || double.IsNaN(amount) || double.IsInfinity(amount) || amount != Math.Truncate(amount) || amount < 1 || amount > 5)
                throw new InvalidOperationException("Talent nur einmalig als ganze Stufe von 1 bis 5 setzen.");
            return (int)amount;
        }
        public static void SetTalent<T>(IReadOnlyList<T> squad, Func<T, int> read, Action<T, int> write, Func<T, decimal[]> protectedValues, Func<bool> stillOwn, Func<int[]> bounds, int target)
        {
            // The int target is re-checked through the same parser with fixed arguments, so an
            // out-of-range target throws before any squad check.
            TalentTarget("change", "talent", "Set", target);
            if (squad == null || squad.Count < 1 || squad.Count > 100 || !stillOwn() || !TalentBounds(bounds())) throw new InvalidOperationException("Eigener Profikader oder Talentgrenzen 1–5 nicht bestätigt.");
            // Every player's current talent is range-checked and their protected values are
            // snapshotted before the first write. One bad player therefore aborts the call with
            // nothing written.
            decimal[][] known = new decimal[squad.Count][]; for (int i=0;i<squad.Count;i++){if(read(squad[i])<1||read(squad[i])>5) throw new InvalidOperationException("Talent außerhalb bestätigter Grenzen."); decimal[] protectedBefore=protectedValues(squad[i]); if(protectedBefore==null||protectedBefore.Length<1) throw new InvalidOperationException("Geschützte Spielerwerte fehlen."); known[i]=(decimal[])protectedBefore.Clone();}
            // Players are written and verified one at a time, so a failure partway through leaves
            // the earlier players changed.
            for (int i=0;i<squad.Count;i++){if(!stillOwn()||!TalentBounds(bounds())) throw new InvalidOperationException("Partie oder Talentgrenzen wechselten; nicht wiederholen."); write(squad[i],target); VerifyTalent(squad[i],read,protectedValues,known[i],target); }
            if (!stillOwn()||!TalentBounds(bounds())) throw new InvalidOperationException("Partie nach Talentänderung unbestätigt.");
            // A final pass re-verifies every player, which catches a later write that disturbed an
            // earlier player.
            for (int i=0;i<squad.Count;i++) VerifyTalent(squad[i],read,protectedValues,known[i],target);
        }
        /// <summary>
        /// The talent must equal the target, and every protected value must match the snapshot
        /// element by element.
        /// </summary>
        private static void VerifyTalent<T>(T player,Func<T,int> read,Func<T,decimal[]> protectedValues,decimal[] before,int target){decimal[] after=protectedValues(player); if(read(player)!=target||after==null||before.Length!=after.Length) throw new InvalidOperationException("Talentrücklesung unbestätigt; kein Replay/Rollback."); for(int j=0;j<before.Length;j++) if(before[j]!=after[j]) throw new InvalidOperationException("Anderer Spielerwert verändert; kein Replay/Rollback.");}
        public static bool ClubBounds(int[] bounds) { return bounds != null && bounds.Length == 2 && bounds[0] == -10 && bounds[1] == 10; }
        public static bool ClubAction(string id) { return id == "teamtrust-max" || id == "willtowin-max"; }
        /// <summary>
        /// The value is always driven to the native maximum of 10. Which of the two ClubAction ids
        /// selected this call is not checked here.
        /// </summary>
        public static void SetClubMaximum(Func<int> read, Action<int> write, Func<int[]> protectedValues, Func<bool> stillOwn, Func<int[]> bounds)
        {
            // The current value is read twice and must fall within -10 to 10 both times.
            if (!stillOwn() || !ClubBounds(bounds()) || read() < -10 || read() > 10) throw new InvalidOperationException("Vereinswert oder native Grenzen -10 bis +10 nicht bestätigt.");
            int[] before=protectedValues(); if(before==null) throw new InvalidOperationException("Geschützte Vereins-/Kaderwerte fehlen.");
            if (!stillOwn() || !ClubBounds(bounds())) throw new InvalidOperationException("Partie vor Vereinsänderung unbestätigt.");
            // Ownership, the bounds and the read-back of 10 must all hold right after the write.
            write(10); if (!stillOwn() || !ClubBounds(bounds()) || read()!=10) throw new InvalidOperationException("Vereinsänderung nicht bestätigt; nicht automatisch wiederholen.");
            int[] after=protectedValues(); if(after==null||before.Length!=after.Length) throw new InvalidOperationException("Vereins-/Kaderbestand wechselte.");
            for(int i=0;i<before.Length;i++) if(before[i]!=after[i]) throw new InvalidOperationException("Anderer Vereins-/Kaderwert verändert; nicht wiederholen.");
        }
        /// <summary>
        /// The plain and "100" ids map to the same resource name. Unknown ids map to an empty
        /// string, which Target rejects.
        /// </summary>
        public static string Resource(string id) { switch(id){case "stamina":case "stamina100":return "stamina";case "freshness":case "freshness100":return "freshness";case "motivation":case "motivation100":return "motivation";default:return "";} }
        /// <summary>
        /// An action with a "…100" id returns 100 and ignores the amount; ("action","stamina100")
        /// gives 100. Otherwise only change/Set with a whole value from 0 to 100 passes:
        /// ("change","stamina","Set",42) gives 42, and ("action","stamina") throws.
        /// </summary>
        public static int Target(string type,string id,string operation,double amount){string resource=Resource(id);if(resource.Length==0)throw new InvalidOperationException("Unbekannter Mannschaftswert.");if(type=="action"&&id==resource+"100")return 100;if(type!="change"||id!=resource||operation!="Set"||double.IsNaN(amount)||double.IsInfinity(amount)||amount!=Math.Truncate(amount)||amount<0||amount>100)throw new InvalidOperationException("Nur einmaliges Setzen ganzer Mannschaftswerte von 0 bis 100 ist erlaubt.");return(int)amount;}
        /// <summary>
        /// Valid rosters hold 1 to 100 ids with no negatives and no duplicates.
        /// </summary>
        public static bool Roster(int[] ids) { if(ids==null||ids.Length<1||ids.Length>100)return false; var seen=new System.Collections.Generic.HashSet<int>(); foreach(int id in ids) if(id<0||!seen.Add(id))return false; return true; }
        /// <summary>
        /// read is the value being written, while other and the optional another must stay
        /// unchanged. An absent another is recorded as 0. maximum and anotherMaximum let current
        /// values above 100 pass the pre-check. All players are checked before any write, but a
        /// failed read-back later may leave the squad partly filled.
        /// </summary>
        public static void Fill<T>(IReadOnlyList<T> squad,Func<T,int> read,Func<T,int> other,Action<T,int> write,Func<bool> stillOwn,int maximum=100,Func<T,int> another=null,int target=100,int anotherMaximum=100){if(maximum<100||anotherMaximum<100||!Value(target)||squad==null||squad.Count<1||squad.Count>100||!stillOwn())throw new InvalidOperationException("Eigener Profikader oder Zielwert nicht bestätigt.");var known=new int[squad.Count]; var knownAnother=new int[squad.Count]; for(int i=0;i<squad.Count;i++){known[i]=other(squad[i]);knownAnother[i]=another==null?0:another(squad[i]);int v=read(squad[i]);if(v<0||v>maximum||!Value(known[i])||knownAnother[i]<0||knownAnother[i]>anotherMaximum)throw new InvalidOperationException("Spielerwert außerhalb der bestätigten nativen Grenzen.");}for(int i=0;i<squad.Count;i++){if(!stillOwn())throw new InvalidOperationException("Partie wechselte; Aktion nicht wiederholen.");write(squad[i],target);if(read(squad[i])!=target||other(squad[i])!=known[i]||(another!=null&&another(squad[i])!=knownAnother[i]))throw new InvalidOperationException("Rücklesung unbestätigt; möglicherweise teilweise angewendet. Nicht automatisch wiederholen.");}
            // After ownership is confirmed again, every player is re-read to confirm the target
            // and both guarded values.
            if(!stillOwn())throw new InvalidOperationException("Partie nach Änderung unbestätigt.");for(int i=0;i<squad.Count;i++)if(read(squad[i])!=target||other(squad[i])!=known[i]||(another!=null&&another(squad[i])!=knownAnother[i]))throw new InvalidOperationException("Abschlussprüfung des Kaders fehlgeschlagen; nicht wiederholen.");}
    }
}
