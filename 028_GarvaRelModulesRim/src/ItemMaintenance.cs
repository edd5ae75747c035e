/*
 * Restores a plain ThingWithComps's hit points to its maximum, and clears the WornByCorpse flag on
 * a worn Apparel, but only after reflection checks confirm that the game members involved still
 * look as expected. ItemMaintenance supplies accessor lookups, a Harmony patch probe, digest
 * checks through DamageProtection.Match, and the generic Repair and Clean step sequences, which
 * re-test a caller-supplied still() guard between steps. ItemMaintenanceNative extends the apparel
 * path. It resolves methods of the Apparel assembly by metadata token and checks each one against
 * the Bindings table. It then captures a Context of the wearer's renderer, thought and age objects
 * and re-verifies that capture before each step. Both entry points hand their work to
 * ItemMaintenanceLease.Run with the shared EffectGate object.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;

namespace GarvaRel.Modules.Rim
{
    public static class ItemMaintenance
    {
        /// <summary>
        /// Passed as the first argument to lease.Run by both RepairWeapon and CleanApparel, so the
        /// two effects share one gate object.
        /// </summary>
        public static object EffectGate = new object();
        public const string WeaponId = "primary-weapon-maintain";
        public const string ApparelId = "worn-apparel-clean";
        /// <summary>
        /// Covers instance and static, public and non-public members, so accessors are found
        /// whatever their visibility.
        /// </summary>
        const BindingFlags Any =
            BindingFlags.Instance | BindingFlags.Static |
            BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Looks up the compiler-named property getter "get_" + name taking no parameters; returns
        /// null when there is no match.
        /// </summary>
        static MethodInfo Getter(Type type, string name)
        {
            return type.GetMethod("get_" + name, Any, null, Type.EmptyTypes, null);
        }
        /// <summary>
        /// Looks up "set_" + name taking exactly one parameter of the given type, so a setter of
        /// another value type does not match.
        /// </summary>
        static MethodInfo Setter(Type type, string name, Type value)
        {
            return type.GetMethod("set_" + name, Any, null, new[] { value }, null);
        }
        /// <summary>
        /// Treats two MethodInfo objects as one definition when module, metadata token and
        /// declaring type all agree. A lookup made through a derived type therefore matches the
        /// inherited base method even though the objects differ, while an override has its own
        /// token and fails. Returns false if either side is null.
        /// </summary>
        public static bool SameDefinition(MethodInfo left, MethodInfo right)
        {
            return left != null && right != null &&
                left.Module == right.Module &&
                left.MetadataToken == right.MetadataToken &&
                left.DeclaringType == right.DeclaringType;
        }
        /// <summary>
        /// True when Harmony reports no patch info at all, or when every one of the five patch
        /// lists is empty; a null method counts as not unpatched.
        /// </summary>
        public static bool Unpatched(MethodBase method)
        {
            Patches patches;
            return method != null &&
                ((patches = Harmony.GetPatchInfo(method)) == null ||
                    patches.Prefixes.Count == 0 && patches.Postfixes.Count == 0 &&
                    patches.Transpilers.Count == 0 && patches.Finalizers.Count == 0 &&
                    patches.ILManipulators.Count == 0);
        }
        /// <summary>
        /// These properties run the reflection lookup again on every access; nothing is cached.
        /// </summary>
        public static MethodInfo HpGetter { get { return Getter(typeof(Thing), "HitPoints"); } }
        public static MethodInfo HpSetter
        { get { return Setter(typeof(Thing), "HitPoints", typeof(int)); } }
        public static MethodInfo MaxGetter
        { get { return Getter(typeof(Thing), "MaxHitPoints"); } }
        public static MethodInfo TaintGetter
        { get { return Getter(typeof(Apparel), "WornByCorpse"); } }
        public static MethodInfo TaintSetter
        { get { return Setter(typeof(Apparel), "WornByCorpse", typeof(bool)); } }
        /// <summary>
        /// Requires all three accessors to pass Match against fixed digests. It also requires the
        /// HitPoints getter and setter to be declared virtual on Thing, with lookups through
        /// ThingWithComps resolving to those same definitions, so ThingWithComps adds no override
        /// of them. MaxHitPoints must be non-virtual on Thing.
        /// </summary>
        public static bool WeaponContract()
        {
            return DamageProtection.Match(HpGetter,
                    "AADA70068C50063474E3A7537144A88C13A727F447970AAF171F23F72EA94894") &&
                DamageProtection.Match(HpSetter,
                    "EFC96B48FED04147191D9805EE8C7E0D705B8D6940E168C67D3A36071B86E112") &&
                DamageProtection.Match(MaxGetter,
                    "A6042574261DD48D740ED9F305BD29C8D7133AC8F6CDF2CCB7FEBCC439DAB78B") &&
                HpGetter.DeclaringType == typeof(Thing) && HpGetter.IsVirtual &&
                HpSetter.DeclaringType == typeof(Thing) && HpSetter.IsVirtual &&
                SameDefinition(Getter(typeof(ThingWithComps), "HitPoints"), HpGetter) &&
                SameDefinition(Setter(typeof(ThingWithComps), "HitPoints", typeof(int)), HpSetter) &&
                MaxGetter.DeclaringType == typeof(Thing) && !MaxGetter.IsVirtual;
        }
        /// <summary>
        /// Checked live at each call, so Harmony patches applied after startup are still noticed.
        /// </summary>
        public static bool WeaponIntact()
        {
            return Unpatched(HpGetter) && Unpatched(HpSetter) && Unpatched(MaxGetter);
        }
        /// <summary>
        /// Same pattern for the WornByCorpse accessors on Apparel; both must pass their digest
        /// check and be non-virtual.
        /// </summary>
        public static bool TaintContract()
        {
            return DamageProtection.Match(TaintGetter,
                    "F4478190D7E6D6D7B4F386D47DA110E671DF57F495138DE67304471D63884F0C") &&
                DamageProtection.Match(TaintSetter,
                    "EA2ED9DC0D89787B224D6ED0F849F6D9BF65169DCFF96E0AC0984AB9290DF67A") &&
                !TaintGetter.IsVirtual && !TaintSetter.IsVirtual;
        }
        public static bool TaintIntact() { return Unpatched(TaintGetter) && Unpatched(TaintSetter); }
        /// <summary>
        /// Idle means no current event, not executing completion actions, and both collections
        /// present and empty; a null collection counts as busy, not idle.
        /// </summary>
        public static bool QueueIdle(object currentEvent, ICollection eventQueue,
            ICollection completionActions, bool executing)
        {
            return currentEvent == null && !executing && eventQueue != null &&
                completionActions != null && eventQueue.Count == 0 &&
                completionActions.Count == 0;
        }
        /// <summary>
        /// rawOwner is optional; when null, only owner() takes part in the ownership checks.
        /// </summary>
        public static bool RepairWeapon(ItemMaintenanceLease lease, Func<AdmissionTicket, bool> current,
            Func<bool> owner, ThingWithComps item, Func<bool> rawOwner = null)
        {
            // The exact-type test rejects every subclass of ThingWithComps, so HitPoints and
            // MaxHitPoints resolve only to the definitions WeaponContract inspects.
            if (item == null || item.GetType() != typeof(ThingWithComps)) return false;
            // The third argument to Run combines the patch check with owner(); the callback
            // receives still and pure from Run and forwards still as Repair's guard.
            return lease.Run(EffectGate, current, delegate { return WeaponIntact() && owner(); }, delegate(Func<bool> still, Func<bool> pure)
            {
                // Each delegate reads item live when called, so Repair sees the current values
                // rather than values taken when the closure was made.
                return Repair(still,
                    delegate { return item.HitPoints; }, delegate { return item.MaxHitPoints; },
                    delegate(int max) { item.HitPoints = max; },
                    delegate { return WeaponIntact() && (rawOwner == null || rawOwner()) && pure(); });
            });
        }
        /// <summary>
        /// Example: read() gives 40 and maximum() gives 100. All guards pass, read() still gives
        /// 40, so write(100) runs and the method returns true.
        /// </summary>
        public static bool Repair(Func<bool> still, Func<int> read, Func<int> maximum,
            Action<int> write, Func<bool> final = null)
        {
            if (!still()) return false;
            var current = read();
            // A current value of zero or less is never repaired.
            if (current <= 0 || !still()) return false;
            var target = maximum();
            // Returns false without writing when the item is already at or above maximum, for
            // instance 100 of 100. The second read() catches a change since the first read, and
            // final runs last so that nothing is checked after it before the write.
            if (!still() || !still() || target <= current || read() != current ||
                (final != null && !final())) return false;
            write(target);
            return true;
        }
        /// <summary>
        /// Runs three side-effect callbacks in a fixed order, then clears the taint with write().
        /// Nothing is rolled back if a later guard fails, so earlier callbacks may have run while
        /// write() never does.
        /// </summary>
        public static bool Clean(Func<bool> still, Func<bool> ready, Func<bool> tainted,
            Action graphics, Action apparel, Action thoughts, Action write, Func<bool> final = null)
        {
            // Cleaning starts only when the item is ready, still tainted and every guard holds.
            if (!still() || !still() || !ready() || !tainted() ||
                (final != null && !final())) return false;
            graphics();
            // ready() is re-tested after each side effect because the callbacks can change the
            // objects it inspects.
            if (!still() || !ready()) return false;
            apparel();
            if (!still() || !ready()) return false;
            thoughts();
            // The full entry check is repeated, including that the taint is still present, before
            // the flag is written.
            if (!still() || !still() || !ready() || !tainted() ||
                (final != null && !final())) return false;
            write();
            return true;
        }
    }
    public static class ItemMaintenanceNative
    {
        const BindingFlags Any =
            BindingFlags.Instance | BindingFlags.Static |
            BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Every token in this class is resolved against this one module, so the tokens refer only
        /// to the assembly that defines Apparel.
        /// </summary>
        static readonly Module NativeModule = typeof(Apparel).Module;

        /// <summary>
        /// Each line holds an 8-hex-digit method token, a space, a 64-character digest, a space,
        /// and the expected full name of the declaring type starting at character 74 (8 + 1 + 64 +
        /// 1).
        /// </summary>
        const string Bindings =
"06000650 B633B26FE82DCA7EE20CC4BDD0A6C79ADEA202EF36CC866A6AE659F2EDFDD033 Verse.Gen\n" +
"06000722 13E90A6046C6B7BD3773465FFF2D66557F7018F41553CE96B93A8C0FD67E63FD Verse.GenCollection\n" +
"060009CA DF4AF3C8560367478D50498D0D668BAB33C663555A1504D02EC6DBB632A4D2AC Verse.LongEventHandler\n" +
"060009D4 AC161D95809CBD9885B588407C5AE0EEC9ACAA6AED1FEB88927A8820443BD980 Verse.LongEventHandler\n" +
"060009DB DA0188F6370B8ACA1CB96F5AEFEC640531DDDBEE839BC109CA23759DBDCCB28C Verse.LongEventHandler\n" +
"06000A44 66AFABDEB1A32AD75FD5BCF561A6B1D12B7BB38ED42DB9AD30AD812AB80E06AB Verse.Rand\n" +
"06000A4F FD2D9F795C48EC41AB43B46B5DF125A264D625F87C2A32C01919722C34BC06C0 Verse.Rand\n" +
"06000A50 BECF9BDD60C8CBAEFD6E8798C698D2D6968215859E10F06152B51F82FBE7D244 Verse.Rand\n" +
"06000A5B 39E5C006B1FB1CB0B130FC875D076E3E60D4018EB75AEA28481FD2F2AA9911E8 Verse.Rand\n" +
"06000A6D D9270E7CA836237EDFC74C0C171D58976534D6517718F2770E9974CB703CB630 Verse.Rand\n" +
"06000A6E 5977144B6CE5B49F2F69991E4AE80A9335B70A10749DD01B8DE8974430D71A43 Verse.Rand\n" +
"06000A6F A93C11685D74704AB2ED45C0F25F6AFD0C9D1F5465200CDA6C4D0A9A3D36FC16 Verse.Rand\n" +
"06000D95 70361DA34090607874681B12BA898A477E47BAAD969CD3DCDA23BD89E041E595 Verse.Def\n" +
"06002536 F8334E1A9B17C54A84D179A4C485D917FD0D0DC9D096BA11AFC2719BE101E672 Verse.ModsConfig\n" +
"06002716 957EDE21E9749551E64108667E6C66C407E2EC2BCB097C5406E59608F51B101E Verse.PawnGraphicUtils\n" +
"06002717 87001F300B7E94859BE11BD37F1D89135ACCC71C32B611C64E7697F722ECDAAB Verse.PawnGraphicUtils\n" +
"0600271E 5D496491E8EAD1B46C670F58128B0804E4EB04A6F087B8444AD743B37BDC1B26 Verse.PawnRenderer\n" +
"06002741 44CDE3F6C279E2D768B5B815E751543112C4D6D0BB687848E7F79DCA6B578FEF Verse.PawnRenderer\n" +
"06002746 1A3300F3D9D22E59681F8677A09F94962C181FB877B60CC59F2A30DFEA9DBC21 Verse.PawnRenderer\n" +
"06002749 E7C762C35E7CB2301ED51D019B24B826E1204431EFFB95937A3C3F18D3D984BA Verse.PawnRenderTree\n" +
"06002760 DA698EB78DB2BE79B9BD809A7B34A9A65C6306A5B4B124D58005044D80F19071 Verse.PawnRenderTree\n" +
"060028E6 E9477C7D3819FDEC5B8F26C34F14D1E96B986DEF332F32FC14736057AF5DEA24 Verse.SilhouetteUtility\n" +
"060028E7 9CD00C36A5FC173BD81AABD86A08D2AD26E5568190A8337554512040A9DD4FD7 Verse.SilhouetteUtility\n" +
"060028F8 9E2D9BEFAE706715E6CA93E35353C5EC65B71DBFCBAFBFC87765D96117F02D6F Verse.SilhouetteUtility+SilhouetteCacheKey\n" +
"060028FA CE7FFA06BE8F7DCE18F96B116B548899D1FAD048992266033933F22ED4C9AF02 Verse.SilhouetteUtility+SilhouetteCacheKey\n" +
"0600307E F6533E525C9847C6711C2B7A9B28A24476569B69211F6456FEDE9EEFEE31E08F Verse.Pawn\n" +
"060032A6 9536A67D176753C6777098A79A3FBD5478CC0308F63646BAF85A8584A51FF760 Verse.Pawn_AgeTracker\n" +
"060032A7 AF191FE4ABDE3AB584FCFB551A0E8221D7193045559CDC2747BD581566A2E82C Verse.Pawn_AgeTracker\n" +
"060032A8 AC1567D85C9886492DC8ACED30A7F9ECF97042AAFDFF6B115B1D5159070A4BF6 Verse.Pawn_AgeTracker\n" +
"060032D3 49277E3D8CC566017C56D748E8E51659FB4E2E5AD41B87AD2B675BBE901B6908 Verse.Pawn_AgeTracker\n" +
"06003446 F898741000D979846AC3CF8EA1172748882C42DB187BB650D73CBD95974AFBE2 Verse.GlobalTextureAtlasManager\n" +
"06003447 905C29600729D89034BEB5BFD9A38E07C4A8307700E3BAB4B789182C70A97367 Verse.GlobalTextureAtlasManager\n" +
"06003456 C84AF085FB0973681DF87E8D8A65A29DED96E6A98861DA17D01D47C65644E57B Verse.PawnTextureAtlas\n" +
"06003459 DDBD90E018D9CBE55CF5D6417DA547C33A45B6905939F3512197A16F716791F1 Verse.PawnTextureAtlas\n" +
"06003994 A6EF8EF76F1CD6BAC3C2A04D6AE4EABF469358F018B45E064028D27024BEF6D2 Verse.Thing\n" +
"060039A5 D5329EDE9FDD3974D29E80F0A76A6E008E92F3E93075095D56F0EB98391857B3 Verse.Thing\n" +
"060039BB 7CA2A7CA942D414B9FD1DC4402782E1DC6DC6F356FFF542AB0934598A1FF0CE4 Verse.Thing\n" +
"060039BC 742B6E66F626D933AFE30CBDBE037B99659B0F946C21A91E17C923E7FF51CB7B Verse.Thing\n" +
"06003AED 34F00D87D9073A4F1DBBF4DDFFD6E6D2DFCBD96C51DEEF53C38A6D4DFBCBF1B7 Verse.ThingWithComps\n" +
"06003C18 684888C0EBB17F374298B65EE2807526C066094C701BCC7EBBE1C1095F494FC1 Verse.ThingComp\n" +
"06005350 0CA823F36EDD4D287ABCEB092EDDA28815B5FE76B195AEA7DDA7959EF9401EF0 Verse.DeepProfiler\n" +
"06005351 DF833EFD955BFC6ADA1D6C8D83AE9877518053445AB5B011BEB8217A54C8CEB0 Verse.DeepProfiler\n" +
"0600C2C2 5BD05251F3C000A66CC362876D12B39DC6A75EF8D00ADC0A61175166D91088CC RimWorld.PawnOverlayDrawer\n" +
"0600C2C3 23F7E356F6047E45BAF014E70CF8656E83BA5E387CDC1F2D74421B1DB2B76514 RimWorld.PawnOverlayDrawer\n" +
"0600CBFD 91C3025A839FF3825CF2E7ADF8E571D5F572E9A7F56F987A40E74F59BD1DA2CC RimWorld.Pawn_AbilityTracker\n" +
"0600CC49 26D518EC4D23C5419B4C1268B9C9F67EB69C24F7EA6F0895542B3FBEF8BF68BA RimWorld.Pawn_ApparelTracker\n" +
"0600D0FD 1E7582A1B43C4B01E0C65E6499C335A2B1697B8F44984E203C104ACC1D8C22AE RimWorld.SituationalThoughtHandler\n" +
"0600F637 EA2ED9DC0D89787B224D6ED0F849F6D9BF65169DCFF96E0AC0984AB9290DF67A RimWorld.Apparel\n" +
"0600F643 49434740CFCBF3136016B353015C5CE3CD9DF874A6D9C9DCD8DC007170304B4F RimWorld.Apparel\n" +
"060117B4 591381131C6695525F5A969AFD6C93687ED84A7DAA748AEC455DCC2FD6827CCB RimWorld.PortraitsCache\n" +
"060117BE 28521B65BAFA66FEF30C83F3870BD8BCB8F29BC2326ECF63CE89FA54FB2D5099 RimWorld.PortraitsCache+CachedPortrait\n" +
"060117BF DA14DDB322018B8F449B6757ACE28C1FB71E3DE7FB6180F3A9FDBDB0BA66F31A RimWorld.PortraitsCache+CachedPortrait\n" +
"060117C0 BC4495CBDA789A815D9853AE775520571D40BC339749822C562FC725489DDB6E RimWorld.PortraitsCache+CachedPortrait\n" +
"060117C1 6C1D9D48DB7D58B8A258EDD939A9766FDD6D14BCDCCA3B3B984D1079725928C1 RimWorld.PortraitsCache+CachedPortrait\n" +
"060117C2 4E48DA9B64A515FB65673DD069F6EABE6E11894F95A693E65DA01129E3C98F0D RimWorld.PortraitsCache+CachedPortrait\n" +
"060117C3 8157DAE618038D9909DE4DEB839011669454855180E75045D2BEEDAA0948AB90 RimWorld.PortraitsCache+CachedPortrait\n" +
"060117C5 B1F928774A8060CA8BCF8B04C19670028E02197AA6611E999B8ADBEDA83DADF2 RimWorld.PortraitsCache+CachedPortrait";
        // Code and metadata IDs are full persistent metadata tokens. A new
        // game/mod graph requires regenerating these values intentionally.
        static readonly string[] CacheBindings = Bindings.Split('\n');

        /// <summary>
        /// Walks from the given type up the base chain using DeclaredOnly at each level, so private
        /// fields of base classes are found too. The most derived match wins, and null means no
        /// type in the chain declares the field.
        /// </summary>
        public static FieldInfo Field(Type type, string name)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                var field = current.GetField(name,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field != null) return field;
            }
            return null;
        }
        /// <summary>
        /// Yields null for a null instance or a missing field, so chained lookups such as renderer
        /// from drawer propagate null instead of throwing.
        /// </summary>
        static object Value(object instance, string name)
        {
            var field = instance == null ? null : Field(instance.GetType(), name);
            return field == null ? null : field.GetValue(instance);
        }

        static object StaticValue(Type type, string name)
        {
            var field = Field(type, name);
            return field == null ? null : field.GetValue(null);
        }

        /// <summary>
        /// Module.ResolveMethod throws for a token it cannot resolve; the public checks that use
        /// this wrap it in try/catch.
        /// </summary>
        public static MethodBase Resolve(int token)
        {
            return NativeModule.ResolveMethod(token);
        }

        /// <summary>
        /// TaintContract checks that this resolves to a parameterless void method on PawnRenderer,
        /// which Capture needs to bind it as an Action.
        /// </summary>
        public static MethodInfo GraphicsCallback
        {
            get { return (MethodInfo)Resolve(0x06002746); }
        }

        public static MethodInfo ThoughtsCallback
        {
            get { return (MethodInfo)Resolve(0x0600D0FD); }
        }

        /// <summary>
        /// Lazily yields every method named by the Bindings table.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<MethodBase> Dependencies()
        {
            foreach (var binding in CacheBindings)
            {
                // The first 8 characters of each line are parsed as hexadecimal.
                var token = Convert.ToInt32(binding.Substring(0, 8), 16);
                var method = Resolve(token);
                yield return method;
                // This entry also yields its instantiation with PawnTextureAtlasFrameSet, so the
                // patch check covers that specific generic method as well.
                if (token == 0x06000722)
                    yield return ((MethodInfo)method).MakeGenericMethod(typeof(PawnTextureAtlasFrameSet));
            }
        }

        /// <summary>
        /// Any exception, such as an unresolvable token or a failed cast, turns into false rather
        /// than propagating.
        /// </summary>
        public static bool TaintContract()
        {
            try
            {
                return ItemMaintenance.TaintContract() &&
                    System.Linq.Enumerable.All(CacheBindings, delegate(string binding)
                    {
                        // Each binding's method must be declared on the named type and must pass
                        // Match against the digest taken from characters 9 to 72.
                        var method = Resolve(Convert.ToInt32(binding.Substring(0, 8), 16));
                        return method.DeclaringType.FullName == binding.Substring(74) &&
                            DamageProtection.Match(method, binding.Substring(9, 64));
                    }) && GraphicsCallback.DeclaringType == typeof(PawnRenderer) &&
                    GraphicsCallback.ReturnType == typeof(void) &&
                    GraphicsCallback.GetParameters().Length == 0 && QueueMetadata() &&
                    Field(typeof(Pawn), "drawer") != null;
            }
            catch { return false; }
        }
        /// <summary>
        /// Extends the accessor patch check to every dependency, including the generic
        /// instantiation; an exception gives false.
        /// </summary>
        public static bool TaintIntact()
        {
            try
            {
                return ItemMaintenance.TaintIntact() &&
                    System.Linq.Enumerable.All(Dependencies(), ItemMaintenance.Unpatched);
            }
            catch { return false; }
        }

        /// <summary>
        /// The bool type check on the last field lets QueueIdle unbox its value without a cast
        /// failure.
        /// </summary>
        static bool QueueMetadata()
        {
            return Field(typeof(LongEventHandler), "currentEvent") != null &&
                Field(typeof(LongEventHandler), "eventQueue") != null &&
                Field(typeof(LongEventHandler), "toExecuteWhenFinished") != null &&
                Field(typeof(LongEventHandler), "executingToExecuteWhenFinished") != null &&
                Field(typeof(LongEventHandler), "executingToExecuteWhenFinished").FieldType == typeof(bool);
        }

        /// <summary>
        /// Reads the four static fields live; a value that is not an ICollection becomes null
        /// through the as cast and is treated as busy.
        /// </summary>
        public static bool QueueIdle()
        {
            if (!QueueMetadata()) return false;
            return ItemMaintenance.QueueIdle(StaticValue(typeof(LongEventHandler), "currentEvent"),
                StaticValue(typeof(LongEventHandler), "eventQueue") as ICollection,
                StaticValue(typeof(LongEventHandler), "toExecuteWhenFinished") as ICollection,
                (bool)StaticValue(typeof(LongEventHandler), "executingToExecuteWhenFinished"));
        }

        /// <summary>
        /// Requires that no comp changes or patches the base Notify_ColorChanged that CleanApparel
        /// triggers.
        /// </summary>
        public static bool BaseColorComps(ThingWithComps item)
        {
            var list = Value(item, "comps") as IList;
            // When comps is not an IList, the result is true only if the field is null, meaning
            // the item has no comps.
            if (list == null) return Value(item, "comps") == null;
            var expected = (MethodInfo)Resolve(0x06003C18);
            foreach (var value in list)
            {
                var comp = value as ThingComp;
                // Each entry must be a ThingComp whose parent is this item.
                if (comp == null || comp.parent != item) return false;
                // Looked up on the comp's runtime type; an override yields a different definition
                // and fails the comparison with the base method.
                var actual = comp.GetType().GetMethod("Notify_ColorChanged", Any, null, Type.EmptyTypes, null);
                if (!ItemMaintenance.SameDefinition(actual, expected) ||
                    !ItemMaintenance.Unpatched(actual)) return false;
            }
            // An empty list reaches this line directly, so only the base method's patch state is
            // checked.
            return ItemMaintenance.Unpatched(expected);
        }

        /// <summary>
        /// Holds the object graph as captured once; CacheReady compares the live fields against
        /// these references to detect replacement.
        /// </summary>
        sealed class Context
        {
            public Pawn Pawn; public Apparel Item; public Pawn_ApparelTracker Tracker;
            public object Drawer, Tree, Overlay, Needs, Mood, Thoughts, Situational;
            public PawnRenderer Renderer; public Pawn_AbilityTracker Abilities;
            public Action Graphics, DirtyThoughts;
            public ColonyOwnerBindings.Snapshot Raw;
        }
        /// <summary>
        /// Returns null as soon as any link in the pawn, renderer, needs, apparel, comps or
        /// life-stage chain is missing. Otherwise the returned Context carries both bound callbacks
        /// and a Snapshot of the recorded fields and lists.
        /// </summary>
        static Context Capture(Pawn pawn, Apparel item)
        {
            var drawer = Value(pawn, "drawer");
            var renderer = Value(drawer, "renderer") as PawnRenderer;
            var tree = Value(renderer, "renderTree");
            var overlay = Value(renderer, "woundOverlays");
            var needs = pawn == null ? null : pawn.needs;
            var mood = needs == null ? null : needs.mood;
            var thoughts = mood == null ? null : mood.thoughts;
            var situational = thoughts == null ? null : thoughts.situational;
            if (pawn == null || item == null || drawer == null || renderer == null ||
                tree == null || overlay == null || needs == null || mood == null ||
                thoughts == null || situational == null) return null;
            // Binds the resolved callbacks as instance delegates on the renderer and on the
            // situational thought handler.
            var graphics = (Action)Delegate.CreateDelegate(
                typeof(Action), renderer, GraphicsCallback);
            var dirty = (Action)Delegate.CreateDelegate(
                typeof(Action), situational, ThoughtsCallback);
            // Confirms that the delegates target exactly the captured objects and methods before
            // they are stored.
            if (graphics.Target != renderer ||
                !ItemMaintenance.SameDefinition(graphics.Method, GraphicsCallback) ||
                dirty.Target != situational ||
                !ItemMaintenance.SameDefinition(dirty.Method, ThoughtsCallback)) return null;
            // Raw records the listed fields and lists; CleanApparel's final guard later requires
            // Raw.Current() to hold.
            var raw = new ColonyOwnerBindings.Snapshot();
            raw.Fields(pawn, "apparel", "drawer", "needs", "abilities", "ageTracker",
                "def", "kindDef");
            raw.Fields(drawer, "renderer");
            raw.Fields(renderer, "pawn", "renderTree", "woundOverlays");
            raw.Fields(tree, "pawn");
            raw.Fields(needs, "mood");
            raw.Fields(mood, "thoughts");
            raw.Fields(thoughts, "situational");
            // These two are dereferenced just below, so the capture fails here when either is
            // null.
            if (pawn.ageTracker == null || pawn.apparel == null) return null;
            raw.Fields(pawn.ageTracker, "pawn", "cachedLifeStageIndex");
            raw.Fields(pawn.apparel, "pawn", "wornApparel");
            var apparel = Value(pawn.apparel, "wornApparel");
            if (apparel == null) return null;
            raw.Fields(apparel, "owner", "innerList");
            raw.List(Value(apparel, "innerList") as IList);
            raw.Fields(item, "comps", "mapIndexOrState", "def");
            var comps = Value(item, "comps") as IList;
            if (comps != null)
            {
                raw.List(comps);
                foreach (var value in comps)
                {
                    // A null entry in comps makes the capture fail.
                    if (value == null) return null;
                    raw.Fields(value, "parent");
                }
            }
            if (pawn.def == null || pawn.def.race == null || pawn.kindDef == null) return null;
            raw.Fields(pawn.def, "race");
            raw.Fields(pawn.kindDef, "alternateGraphicChance");
            raw.Fields(pawn.def.race, "lifeStageAges");
            var ages = pawn.def.race.lifeStageAges;
            // The life-stage list and each of its entries must exist, because CacheReady later
            // indexes into it.
            if (ages == null) return null;
            raw.List(ages);
            foreach (var age in ages)
            {
                if (age == null) return null;
                raw.Fields(age, "def");
            }
            return new Context { Raw = raw, Pawn = pawn, Item = item, Tracker = pawn.apparel,
                Drawer = drawer, Renderer = renderer, Tree = tree, Overlay = overlay,
                Needs = needs, Mood = mood, Thoughts = thoughts, Situational = situational,
                Abilities = pawn.abilities, Graphics = graphics, DirtyThoughts = dirty };
        }
        /// <summary>
        /// Fails on a null context, any patch, a busy event queue, non-base comps, any component of
        /// a type other than the exact expected one, a spawned or destroyed item, Biotech being
        /// active, a changed wearer, or any captured reference that no longer matches the live
        /// field.
        /// </summary>
        static bool CacheReady(Context c)
        {
            if (c == null || !TaintIntact() || !QueueIdle() ||
                !BaseColorComps(c.Item) ||
                c.Drawer.GetType() != typeof(Pawn_DrawTracker) ||
                c.Renderer.GetType() != typeof(PawnRenderer) ||
                c.Tree.GetType() != typeof(PawnRenderTree) ||
                c.Overlay.GetType() != typeof(PawnWoundDrawer) ||
                c.Situational.GetType() != typeof(SituationalThoughtHandler) ||
                c.Item.Spawned || c.Item.Destroyed || ModsConfig.BiotechActive ||
                c.Pawn.apparel != c.Tracker || c.Item.Wearer != c.Pawn ||
                Value(c.Pawn, "drawer") != c.Drawer ||
                Value(c.Drawer, "renderer") != c.Renderer ||
                Value(c.Renderer, "pawn") != c.Pawn ||
                Value(c.Renderer, "renderTree") != c.Tree ||
                Value(c.Tree, "pawn") != c.Pawn ||
                Value(c.Renderer, "woundOverlays") != c.Overlay ||
                c.Pawn.needs != c.Needs || c.Pawn.needs.mood != c.Mood ||
                c.Pawn.needs.mood.thoughts != c.Thoughts ||
                c.Pawn.needs.mood.thoughts.situational != c.Situational ||
                c.Pawn.abilities != c.Abilities) return false;
            // In this block, age being true means not ready.
            var tracker = c.Pawn.ageTracker;
            bool age;
            if (tracker == null || tracker.GetType() != typeof(Pawn_AgeTracker) ||
                Value(tracker, "pawn") != c.Pawn)
            {
                // A missing tracker, a tracker of another type, or a broken back-link to the pawn
                // counts as not ready.
                age = true;
            }
            else
            {
                object value = Value(tracker, "cachedLifeStageIndex");
                int index;
                // The cached index must be an int within lifeStageAges. For example, index 2 with
                // three stages passes, while index 3 or -1 fails. The stage def and kindDef must
                // be of their exact types, alternateGraphicChance must be finite and not above
                // zero, and DeepProfiler.enabled must be a bool set to false.
                age = !(value is int) || (index = (int)value) < 0 ||
                    c.Pawn.def == null || c.Pawn.def.GetType() != typeof(ThingDef) ||
                    c.Pawn.def.race == null || c.Pawn.def.race.lifeStageAges == null ||
                    index >= c.Pawn.def.race.lifeStageAges.Count ||
                    c.Pawn.def.race.lifeStageAges[index] == null ||
                    c.Pawn.def.race.lifeStageAges[index].def == null ||
                    c.Pawn.def.race.lifeStageAges[index].def.GetType() != typeof(LifeStageDef) ||
                    c.Pawn.kindDef == null ||
                    c.Pawn.kindDef.GetType() != typeof(PawnKindDef) ||
                    float.IsNaN(c.Pawn.kindDef.alternateGraphicChance) ||
                    float.IsInfinity(c.Pawn.kindDef.alternateGraphicChance) ||
                    c.Pawn.kindDef.alternateGraphicChance > 0F ||
                    !(StaticValue(typeof(DeepProfiler), "enabled") is bool) || (bool)StaticValue(typeof(DeepProfiler), "enabled");
            }
            return !age;
        }
        /// <summary>
        /// Wraps capture and check so that any exception reports false, letting callers test
        /// readiness without cleaning anything.
        /// </summary>
        public static bool ApparelReady(Pawn pawn, Apparel item)
        {
            try { return CacheReady(Capture(pawn, item)); } catch { return false; }
        }
        /// <summary>
        /// Only an exact Apparel worn by an exact Pawn is accepted.
        /// </summary>
        public static bool CleanApparel(ItemMaintenanceLease lease,
            Func<AdmissionTicket, bool> current, Func<bool> owner, Pawn pawn, Apparel item,
            Func<bool> rawOwner = null)
        {
            if (item == null || item.GetType() != typeof(Apparel) ||
                pawn == null || pawn.GetType() != typeof(Pawn)) return false;
            return lease.Run(ItemMaintenance.EffectGate, current, owner,
                delegate(Func<bool> still, Func<bool> pure)
                {
                    // Capture happens inside the Run callback, so the checked references reflect
                    // the state at the moment the effect runs.
                    var c = Capture(pawn, item);
                    // The three side effects are, in order: the renderer callback, the item's
                    // Notify_ColorChanged, and the thought callback. The final guard adds an
                    // unchanged snapshot, an idle queue, no patches, rawOwner and pure.
                    return c != null && ItemMaintenance.Clean(still,
                        delegate { return CacheReady(c); },
                        delegate { return item.WornByCorpse; },
                        c.Graphics,
                        delegate { item.Notify_ColorChanged(); },
                        c.DirtyThoughts,
                        delegate { item.WornByCorpse = false; },
                        delegate { return c.Raw.Current() && QueueIdle() &&
                            TaintIntact() && (rawOwner == null || rawOwner()) && pure(); });
                });
        }
    }
}
