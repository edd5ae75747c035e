/*
 * Tracks a chain of instrumented method entries and exits, each named by an integer token, to
 * decide when a loaded or saved game state may be published as Ready. Enter checks each token's
 * preconditions against the shared Attempt in Source and pushes a Scope onto a per-thread stack
 * headed by Head. Mark records the offsets reached inside the innermost scope, and Leave pops that
 * scope and sets completion flags on its Attempt. Frame runs only with an empty stack and takes a
 * World snapshot once the required flags are set and a later frame has begun. Failed checks mark
 * the Attempt failed and clear Ready through Retire, while InstructionVerification separately
 * checks that an IL generator's arguments and locals match the reflected original method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace GarvaRel.DealersLife
{
    /// <summary>
    /// Confirms that an ILGenerator handed to a patch describes the same method as the reflected
    /// original, then checks single argument or local operands against that method's layout; every
    /// mismatch throws InvalidOperationException rather than returning a flag.
    /// </summary>
    internal sealed class InstructionVerification
    {
        private readonly MethodBase original;
        /// <summary>
        /// The generator's method body object; it stays null for the plain DynamicMethod generator,
        /// and Variable uses that null to skip the body-level local checks.
        /// </summary>
        private readonly object body;
        /// <summary>
        /// Maps each LocalBuilder handed out by the generator to its body-level variable
        /// definition; it is only read when body is set.
        /// </summary>
        private readonly IDictionary locals;
        /// <summary>
        /// Static resolver that turns a body-level type reference into a runtime Type so the two
        /// can be compared with !=.
        /// </summary>
        private readonly MethodInfo resolveType;
        /// <summary>
        /// True when the generator's method declares HasThis; argument indexes in Variable are then
        /// shifted down by one.
        /// </summary>
        private readonly bool implicitThis;

        /// <summary>
        /// Reads a public instance property by name through reflection; if no such property exists,
        /// GetProperty returns null and the call throws NullReferenceException.
        /// </summary>
        private static object Property(object value, string name)
        {
            return value.GetType().GetProperty(name,
                BindingFlags.Public | BindingFlags.Instance).GetValue(value, null);
        }

        /// <summary>
        /// The assembly defining type must carry the given simple name, must be loaded from
        /// name.dll in the same directory as the Harmony assembly, and the SHA-256 of that file
        /// must equal hash, or InvalidOperationException is thrown.
        /// </summary>
        private static Assembly Library(Type type, string name, string hash)
        {
            Assembly assembly = type.Assembly;
            // Both paths are made absolute and compared without regard to case, so different
            // relative spellings or casing of the same file still match.
            string expected = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(
                typeof(Harmony).Assembly.Location), name + ".dll"));
            if (assembly.GetName().Name != name || !string.Equals(
                Path.GetFullPath(assembly.Location), expected,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Original generator library location changed.");
            }
            using (System.Security.Cryptography.SHA256 sha =
                System.Security.Cryptography.SHA256.Create())
            {
                // BitConverter.ToString yields uppercase hex pairs separated by dashes, so
                // removing the dashes gives the 64-character uppercase form that the hash
                // constants use.
                if (BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(expected))).Replace("-", "") != hash) {
                    throw new InvalidOperationException("Original generator library changed.");
                }
            }
            return assembly;
        }

        /// <summary>
        /// Invokes the static resolver with the reference as its only argument and casts the result
        /// to Type.
        /// </summary>
        private Type Resolve(object reference)
        {
            return (Type)resolveType.Invoke(null, new object[] { reference });
        }

        /// <summary>
        /// Two generator kinds are accepted: one with a public Target field that holds a MonoMod
        /// CecilILGenerator wrapped in the shim's proxy type, and the runtime's own DynamicMethod
        /// generator type; any other kind throws.
        /// </summary>
        internal InstructionVerification(MethodBase method, ILGenerator generator)
        {
            original = method;
            if (generator == null) throw new InvalidOperationException("Original generator absent.");
            Type generatorType = generator.GetType();
            FieldInfo target = generatorType.GetField("Target", BindingFlags.Instance | BindingFlags.Public);
            // Target is only present on the proxy path; the fallthrough below handles generators
            // without it.
            if (target != null)
            {
                object host = target.GetValue(generator);
                Type hostType = host == null ? null : host.GetType();
                if (hostType == null || hostType.FullName != "MonoMod.Utils.Cil.CecilILGenerator") {
                    throw new InvalidOperationException("Unsupported original generator shim.");
                }
                Assembly shim = Library(hostType, "MonoMod.Utils",
                    "9D1495F147AC93C4F81F84538C1A326E8F8A6AEFC78D6289D798F3CE1162C5E9");
                Type proxy = shim.GetType("MonoMod.Utils.Cil.ILGeneratorShim", true);
                // The generator type must be a generic instance of the shim's ProxyType whose
                // first type argument is exactly the host type, which binds this proxy to this
                // host.
                if (!generatorType.IsGenericType || generatorType.GetGenericTypeDefinition() != (Type)proxy.GetProperty("ProxyType", BindingFlags.Public | BindingFlags.Static).GetValue(null, null) || generatorType.GetGenericArguments()[0] != hostType) {
                    throw new InvalidOperationException("Unbound original generator proxy.");
                }
                object processor = hostType.GetField("IL", BindingFlags.Public | BindingFlags.Instance).GetValue(host);
                Assembly cecil = Library(processor.GetType(), "Mono.Cecil",
                    "7AE470288FFF4A402899C254D0A76CEFEF55877F5C54F96E83C797CC5BB6E2F6");
                // Selects the ResolveReflection overload that takes a TypeReference, found in the
                // shim assembly checked above.
                resolveType = shim.GetType("MonoMod.Utils.ReflectionHelper", true).GetMethod(
                    "ResolveReflection", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { cecil.GetType("Mono.Cecil.TypeReference", true) }, null);
                if (resolveType == null) throw new InvalidOperationException("Original generator type resolver absent.");
                body = Property(processor, "Body");
                object generatorMethod = Property(body, "Method");
                implicitThis = (bool)Property(generatorMethod, "HasThis");
                IList generatorParameters = (IList)Property(generatorMethod, "Parameters");
                ParameterInfo[] parameters = method.GetParameters();
                // An instance original whose generator method lacks HasThis must list its receiver
                // as an explicit first parameter; for example, an instance method with two
                // parameters and HasThis false needs three generator parameters, and with HasThis
                // true it needs two.
                int receiverCount = method.IsStatic || implicitThis ? 0 : 1;
                // A static original paired with a HasThis generator method is rejected, as is any
                // parameter count that differs from the count worked out above.
                if (implicitThis && method.IsStatic || generatorParameters.Count != parameters.Length + receiverCount) {
                    throw new InvalidOperationException("Original generator arguments changed.");
                }
                if (receiverCount != 0)
                {
                    Type receiver = method.DeclaringType;
                    // A value-type receiver is passed by reference, so the expected receiver type
                    // becomes T& rather than T.
                    if (receiver.IsValueType) receiver = receiver.MakeByRefType();
                    if (Resolve(Property(generatorParameters[0], "ParameterType")) != receiver)
                        throw new InvalidOperationException("Original generator receiver changed.");
                }
                for (int index = 0; index < parameters.Length; index++)
                    if (Resolve(Property(generatorParameters[index + receiverCount], "ParameterType")) !=
                        parameters[index].ParameterType)
                        throw new InvalidOperationException("Original generator parameter type changed.");
                // The host's non-public _Variables field supplies the LocalBuilder-to-definition
                // map used by Variable.
                locals = (IDictionary)hostType.GetField("_Variables",
                    BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
                return;
            }
            // A throwaway DynamicMethod provides the runtime's generator type to compare against;
            // in this path body and locals stay null.
            ILGenerator dynamic = new DynamicMethod("AogGeneratorIdentity", typeof(void), Type.EmptyTypes).GetILGenerator();
            if (generatorType != dynamic.GetType()) throw new InvalidOperationException("Unsupported original generator.");
            implicitThis = false;
        }

        /// <summary>
        /// For arguments, the operand must be short for InlineVar opcodes and byte otherwise, and
        /// it must equal expectedIndex, shifted down by one under implicitThis. For locals, the
        /// operand must be a LocalBuilder whose index, type and pinning match the original's local
        /// at expectedIndex.
        /// </summary>
        internal void Variable(OpCode opcode, object operand, int expectedIndex, bool argument)
        {
            if (argument)
            {
                bool longForm = opcode.OperandType == OperandType.InlineVar;
                if (longForm ? !(operand is short) : !(operand is byte))
                    throw new InvalidOperationException("Original variable operand kind changed.");
                // Example: expectedIndex 2 with implicitThis set becomes 1, so an operand of 1
                // passes and an operand of 2 throws.
                if (implicitThis) expectedIndex = longForm ? (short)(expectedIndex - 1) : (byte)(expectedIndex - 1);
                if (Convert.ToInt32(operand) != expectedIndex) throw new InvalidOperationException("Original variable correspondence changed.");
                return;
            }
            LocalBuilder local = operand as LocalBuilder;
            MethodBody methodBody = original.GetMethodBody();
            // expectedIndex must lie inside the original method's local list before that list is
            // indexed.
            if (local == null || expectedIndex < 0 || expectedIndex >= methodBody.LocalVariables.Count)
                throw new InvalidOperationException("Original variable operand kind changed.");
            LocalVariableInfo expected = methodBody.LocalVariables[expectedIndex];
            int actualIndex = local.LocalIndex;
            // On the proxy path the index comes from the mapped variable definition, which must
            // sit at that same position in Body.Variables; pinned types are unwrapped to their
            // element type before resolving, and pinning is compared separately.
            if (body != null)
            {
                if (!locals.Contains(local)) throw new InvalidOperationException("Unbound original local.");
                object definition = locals[local];
                actualIndex = (int)Property(definition, "Index");
                IList variables = (IList)Property(body, "Variables");
                if (actualIndex < 0 || actualIndex >= variables.Count || variables[actualIndex] != definition)
                    throw new InvalidOperationException("Unbound original local.");
                object type = Property(definition, "VariableType");
                bool pinned = (bool)Property(type, "IsPinned");
                if (pinned) type = Property(type, "ElementType");
                if (Resolve(type) != expected.LocalType || pinned != expected.IsPinned)
                    throw new InvalidOperationException("Original generator local type changed.");
            }
            // This check runs on both paths; on the proxy path actualIndex has already been
            // replaced by the definition's index.
            if (actualIndex != expectedIndex || local.LocalType != expected.LocalType || local.IsPinned != expected.IsPinned) throw new InvalidOperationException("Original local correspondence changed.");
        }
    }

    /// <summary>
    /// One frame of the per-thread stack. Parent links outward, Source is the Attempt current at
    /// entry, Marks collects the offsets reported by Mark, and Closed makes Leave act only once.
    /// </summary>
    internal sealed class Scope
    {
        internal Scope Parent;
        internal Attempt Source;
        internal int Token;
        internal object Owner;
        internal object[] Args;
        /// <summary>
        /// Holds the most recent marked offset, or -1 until Mark is first called.
        /// </summary>
        internal int Offset = -1;
        internal readonly HashSet<int> Marks = new HashSet<int>();
        internal bool Closed;
        /// <summary>
        /// Returns true only when every listed offset has been marked; called with no offsets, it
        /// returns true.
        /// </summary>
        internal bool Has(params int[] offsets)
        {
            foreach (int offset in offsets) if (!Marks.Contains(offset)) return false;
            return true;
        }
    }

    /// <summary>
    /// Shared record of one load or save run. It holds the objects captured along the way and the
    /// flags that Leave sets as each step completes. Failed makes later checks ignore it, and Nonce
    /// comes from an increasing serial.
    /// </summary>
    internal sealed class Attempt
    {
        internal long Nonce;
        internal object Menu, Game, Manager, Level, Service, FaderObject, Fader;
        internal object Iterator, Director, Animator, Behaviour, Dictionary;
        internal string ReadPath;
        internal World Neutral;
        internal int SceneHandle, IteratorStage, ReadyFrame, AnimationLayer, AnimationState;
        internal bool Failed, MenuEnd, File, ContinueEnd, LevelEnd, IntentEnd, StartEnd;
        internal bool Yield, Predicate, SceneEnd, MoveEnd, FaderEnd, DirectorEnd;
        internal bool ManagementEnd, ReadEnd, DeserializeEnd, LoadEnd, BackupCopy;
        internal bool Save, SerializeEnd, WriteEnd, SaveInnerEnd, SaveOuterEnd;
    }

    internal static class Lifecycle
    {
        /// <summary>
        /// Thread-static, so each thread keeps its own scope stack, while Source, Ready and the
        /// service fields are shared across threads.
        /// </summary>
        [ThreadStatic] internal static Scope Head;
        internal static Attempt Source;
        internal static World Ready;
        internal static object ProvenService;
        internal static Type SteamType;
        /// <summary>
        /// provider and createdService are stepping stones toward ProvenService: each is kept only
        /// when it is the same object that the previous step produced.
        /// </summary>
        private static object provider, createdService;
        private static long serial;

        internal static bool Admitted { get { return Ready != null; } }

        /// <summary>
        /// Always withdraws Ready and calls Plugin.Suspend; with clear set, it also fails and drops
        /// Source, so only a new Attempt can make progress.
        /// </summary>
        internal static void Retire(bool clear)
        {
            Ready = null;
            Plugin.Suspend();
            if (clear) { if (Source != null) Source.Failed = true; Source = null; }
        }

        /// <summary>
        /// Walks the whole stack including Head itself. Enter calls it before pushing, so it sees
        /// the enclosing scopes; Leave calls it after popping, so the scope being left is excluded.
        /// </summary>
        private static bool HasParent(int token)
        {
            for (Scope scope = Head; scope != null; scope = scope.Parent)
                if (scope.Token == token) return true;
            return false;
        }

        private static Scope Find(int token)
        {
            for (Scope scope = Head; scope != null; scope = scope.Parent)
                if (scope.Token == token) return scope;
            return null;
        }

        /// <summary>
        /// True only on the plugin's thread with a current, unfailed Attempt; most checks below
        /// begin with it.
        /// </summary>
        private static bool Fresh()
        {
            return Plugin.OnThread && Source != null && !Source.Failed;
        }

        /// <summary>
        /// Marks the current Attempt failed but keeps it in Source, so Fresh stays false until a
        /// new Attempt is created.
        /// </summary>
        private static void Fail()
        {
            if (Source != null) Source.Failed = true;
            Retire(false);
        }

        private static void Require(bool condition)
        {
            if (!condition) Fail();
        }
        /// <summary>
        /// Every token has its own precondition. A failing branch either calls Fail, which keeps a
        /// failed Source, or Retire(true), which drops it. The scope is pushed even after a
        /// failure, so the caller must still pass it to Leave; only off the plugin's thread is null
        /// returned.
        /// </summary>
        internal static Scope Enter(int token, object owner, object[] args)
        {
            if (!Plugin.OnThread) { Fail(); return null; }
            if (token == 100663901)
            {
                // Starts a fresh load Attempt with a new nonce, recording the owner as Menu and
                // the current frame as ReadyFrame.
                Retire(true);
                Source = new Attempt { Nonce = ++serial, Menu = owner,
                    ReadyFrame = UnityEngine.Time.frameCount };
            }
            else if (token == 100663818 || token == 100663910 || token == 100663461)
            {
                Retire(true);
            }
            else if (token == 100663847)
            {
                Retire(true);
            }
            else if (token == 100665614)
            {
                // Within a live attempt under 100663901, the read, deserialize and load flags are
                // cleared so that each repeated pass must complete them again.
                if (!Fresh() || !HasParent(100663901)) Retire(true);
                else { Source.ReadEnd = false; Source.DeserializeEnd = false;
                    Source.LoadEnd = false; Source.File = false; Source.Dictionary = null; }
            }
            else if (token == 100663819)
            {
                if (!Fresh() || !HasParent(100663898) || !HasParent(100663911)) Retire(true);
            }
            else if (token == 100663820)
            {
                // A save can start from the published world or, if the current Attempt is a save
                // whose Neutral world is still current, from that Neutral world.
                World destination = Current();
                if (destination == null && Source != null && Source.Save && Source.Neutral != null && Source.Neutral.Current(true)) destination = Source.Neutral;
                // Worked out before Retire(false), because Retire clears Ready and Current would
                // then return null.
                bool save = Head == null && destination != null;
                Retire(false);
                if (save)
                    Source = new Attempt { Nonce = ++serial, Game = destination.Game,
                        Manager = destination.Manager, Level = destination.Level,
                        Service = destination.Service, Director = destination.Director,
                        Animator = destination.Animator, Behaviour = destination.Behaviour,
                        SceneHandle = destination.SceneHandle, ReadPath = Source.ReadPath,
                        File = true, MenuEnd = true, Save = true, Neutral = destination };
                else Fail();
            }
            else if (token == 100663911)
            {
                // Continuing requires a completed file load from the same menu, the menu's
                // loadedGame matching the loaded Game, an empty stack and a proven service.
                if (!Fresh() || Head != null || !Source.File || !Source.MenuEnd ||
                    Source.Menu != owner || Source.Game != Raw.Get(owner, "loadedGame") ||
                    ProvenService == null) Fail();
                else
                {
                    // Withdraws any published world but keeps Source, then attaches the proven
                    // service and restarts the frame wait.
                    Retire(false);
                    Source.Service = ProvenService;
                    Source.ContinueEnd = false;
                    Source.ReadyFrame = UnityEngine.Time.frameCount;
                }
            }
            else if (token == 100663886)
            {
                // Besides the parent scopes, the first argument must equal 4 and the second must
                // be true, or the Attempt is dropped.
                if (!Fresh() || !HasParent(100663898) || !HasParent(100663911) || Convert.ToInt32(args[0]) != 4 || !(bool)args[1]) Retire(true);
                else { Retire(false); Source.Level = owner; Source.IntentEnd = false;
                    Source.FaderObject = null; Source.Fader = null; Source.Iterator = null; }
            }
            else if (token == 100663498)
            {
                // Only the first fader per attempt is accepted. If FaderBorn already recorded a
                // GameObject, the owner must live on it; otherwise the call must be nested inside
                // 100663886.
                if (!Fresh() || Source.Fader != null || Source.Level == null) Fail();
                else
                {
                    UnityEngine.GameObject go = ((UnityEngine.Component)owner).gameObject;
                    if (Source.FaderObject != null && Source.FaderObject != (object)go) Fail();
                    else if (Source.FaderObject == null && !HasParent(100663886)) Fail();
                    else Source.Fader = owner;
                }
            }
            else if (token == 100665688)
            {
                // The owner must be the iterator captured when 100663500 was left and must point
                // back at the captured fader; if any scope is open, 100663498 must be among them.
                if (!Fresh() || Source.Iterator != owner || Raw.Get(owner, "<>4__this") != Source.Fader ||
                    (Head != null && !HasParent(100663498))) Fail();
                else
                {
                    int state = (int)Raw.Get(owner, "<>1__state");
                    // State 0 is accepted only before the first yield, and state 1 only after a
                    // yield and a true predicate with the move not yet finished; for example, a
                    // second entry at state 1 with Predicate still false fails.
                    Require((state == 0 && !Source.Yield) || (state == 1 && Source.Yield && Source.Predicate && !Source.MoveEnd));
                    Source.IteratorStage = state;
                }
            }
            else if (token == 100663887)
                Require(Fresh() && HasParent(100665688) && owner == Source.Level && Source.IteratorStage == 1 && (string)Raw.Static("LevelManager", "sceneToLoadName") == "CB_MainGame");
            else if (token == 100663505)
                Require(Fresh() && Source.Yield && owner == Source.Fader);
            else if (token == 100665687) { if (Fresh() && owner == Source.Iterator && !Source.MoveEnd) Fail(); }
            else if (token == 100663499) { if (Fresh() && owner == Source.Fader && !Source.MoveEnd) Fail(); }
            else if (token == 100663501)
                Require(Fresh() && owner == Source.Fader && Source.IteratorStage == 1);
            else if (token == 100663642)
            {
                // Withdraws Ready before checking, so no world stays published while the director
                // step is re-run.
                Retire(false);
                if (!Fresh() || Head != null || Source.Level == null || Source.Game == null ||
                    !Raw.Typed(owner, "MGD_GameStart") || args.Length != 3 ||
                    !(args[1] is UnityEngine.AnimatorStateInfo) || !(args[2] is int)) Fail();
                else
                {
                    object director = Raw.Static("MainGameDirector", "instance");
                    object animatorValue = args[0];
                    UnityEngine.SceneManagement.Scene active = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                    // The animator must be on the director's own GameObject, in the active, loaded
                    // scene named CB_MainGame.
                    Require(Raw.Alive(director) && animatorValue is UnityEngine.Animator &&
                        active.name == "CB_MainGame" && active.isLoaded &&
                        ((UnityEngine.Component)(UnityEngine.Animator)animatorValue).gameObject.scene.handle == active.handle &&
                        (object)((UnityEngine.Component)(UnityEngine.Animator)animatorValue).gameObject == (object)((UnityEngine.Component)director).gameObject);
                    // Rechecked because the Require above may have just failed the Attempt; the
                    // nested checks below repeat this pattern.
                    if (Fresh())
                    {
                        UnityEngine.Animator animator = (UnityEngine.Animator)animatorValue;
                        int layer = (int)args[2];
                        int state = ((UnityEngine.AnimatorStateInfo)args[1]).fullPathHash;
                        Require(layer >= 0 && layer < animator.layerCount &&
                            animator.GetCurrentAnimatorStateInfo(layer).fullPathHash == state);
                        if (Fresh())
                        {
                            // The owner must occur exactly once among the behaviours for this
                            // state and layer, and no other behaviour of the same type may share
                            // that state.
                            UnityEngine.StateMachineBehaviour[] behaviours = animator.GetBehaviours(state, layer);
                            int exact = 0; bool sibling = false;
                            if (behaviours != null) foreach (UnityEngine.StateMachineBehaviour node in behaviours)
                            {
                                if ((object)node == owner) exact++;
                                else if ((UnityEngine.Object)node != null && node.GetType() == owner.GetType()) sibling = true;
                            }
                            Require(exact == 1 && !sibling);
                            if (Fresh())
                            {
                                Source.Director = director; Source.Animator = animatorValue;
                                Source.Behaviour = owner; Source.AnimationLayer = layer;
                                Source.AnimationState = state; Source.SceneHandle = (int)active.handle;
                                Source.ManagementEnd = false; Source.DirectorEnd = false;
                            }
                        }
                    }
                }
            }
            else if (token == 100663564)
            {
                // Requires every earlier load step and an owner in the captured scene.
                // Retire(false) then withdraws Ready, whether or not the Require above failed.
                Require(Fresh() && Source.File && Source.MoveEnd && Source.FaderEnd && Source.IntentEnd &&
                    Source.LevelEnd && Source.ContinueEnd && Raw.Alive(owner) &&
                    ((UnityEngine.Component)owner).gameObject.scene.handle == (UnityEngine.SceneManagement.SceneHandle)Source.SceneHandle);
                Retire(false);
            }
            else if (token == 100663655)
                Require(Fresh() && HasParent(100663642) && owner == Source.Director);
            else if (token == 100663650)
                Require(Fresh() && (HasParent(100663655) || HasParent(100663564)) && owner == Source.Director);
            // Records the Attempt current at entry so Leave can ignore scopes left over from a
            // replaced or failed Attempt.
            Scope scoped = new Scope { Parent = Head, Token = token, Owner = owner,
                Args = args, Source = Source };
            Head = scoped;
            return scoped;
        }

        internal static void ObserverFault() { Fail(); }

        /// <summary>
        /// Must target the innermost scope, or the Attempt fails. A few token and offset pairs then
        /// reset flags, fail the Attempt, or recheck the scene name.
        /// </summary>
        internal static void Mark(int token, int offset)
        {
            Scope scope = Head;
            if (scope == null || scope.Token != token) { Fail(); return; }
            scope.Offset = offset; scope.Marks.Add(offset);
            if (token == 100663901 && offset == 454) Fail();
            // Reaching offset 67 clears the load result, so only a later successful exit of
            // 100665614 sets it again.
            if (token == 100665614 && offset == 67 && Source != null)
            { Source.LoadEnd = false; Source.File = false; }
            if (token == 100665616 && offset == 23 && Source != null) Source.ReadEnd = false;
            if (token == 100665631 && offset == 71 && Source != null && Source.Save && !HasParent(100665611)) Fail();
            if (token == 100665615 && offset == 49) Fail();
            if (token == 100663886 && offset == 38 && Fresh())
                Require((string)Raw.Static("LevelManager", "sceneToLoadName") == "CB_MainGame");
        }

        /// <summary>
        /// Valid only directly inside 100663886 after offset 38 was marked. The object is recorded,
        /// and if a fader is already known, its GameObject must be this object.
        /// </summary>
        internal static void FaderBorn(object go)
        {
            if (!Fresh() || Head == null || Head.Token != 100663886 || !Head.Has(38) ||
                !(go is UnityEngine.GameObject)) Fail();
            else
            {
                Source.FaderObject = go;
                if (Source.Fader != null) Require((object)((UnityEngine.Component)Source.Fader).gameObject == go);
            }
        }

        /// <summary>
        /// The path must name savegame.dat and be reported inside 100665616, itself under
        /// 100665614; its full path is kept for WritePath.
        /// </summary>
        internal static void ReadPath(string path)
        {
            if (!Fresh() || !HasParent(100665614) || Head == null || Head.Token != 100665616 ||
                string.IsNullOrEmpty(path) || Path.GetFileName(path) != "savegame.dat") Fail();
            else Source.ReadPath = Path.GetFullPath(path);
        }

        /// <summary>
        /// Checked only for save attempts outside 100665611, where the write must come from
        /// 100665631 and target the same full path that was read, compared case-sensitively.
        /// </summary>
        internal static void WritePath(string path)
        {
            if (!Fresh() || !Source.Save || HasParent(100665611)) return;
            Require(Head != null && Head.Token == 100665631 && Path.GetFullPath(path) == Source.ReadPath);
        }

        /// <summary>
        /// The keys and values lists and the dictionary must have the same count. Each key must be
        /// a non-null GameStatType, each stat a GameStatValues, and the dictionary must map each
        /// key to that same stat object. For example, three keys and three values with a dictionary
        /// holding two entries return false.
        /// </summary>
        private static bool DictionaryValid(object dictionary)
        {
            if (!Raw.Typed(dictionary, "GameStatSerializableDictionary")) return false;
            IDictionary values = dictionary as IDictionary;
            IList keys = Raw.Get(dictionary, "keys") as IList;
            IList stats = Raw.Get(dictionary, "values") as IList;
            if (values == null || keys == null || stats == null || keys.Count != stats.Count || keys.Count != values.Count) return false;
            Type keyType = NativeContract.Game.GetType("GameStatType", true);
            for (int index = 0; index < keys.Count; index++)
            {
                if (keys[index] == null || keys[index].GetType() != keyType ||
                    !Raw.Typed(stats[index], "GameStatValues") || !values.Contains(keys[index]) ||
                    values[keys[index]] != stats[index]) return false;
                // Pairwise duplicate check, quadratic in the number of keys; any repeated key
                // rejects the dictionary.
                for (int previous = 0; previous < index; previous++)
                    if (object.Equals(keys[previous], keys[index])) return false;
            }
            return true;
        }

        /// <summary>
        /// Pops the scope, which must be Head, and applies its token's exit rule. Closed makes
        /// repeat calls do nothing. An abnormal exit is tolerated only for 100665611.
        /// </summary>
        internal static void Leave(Scope scope, bool normal, object result)
        {
            if (scope == null || scope.Closed) return;
            scope.Closed = true;
            if (!Plugin.OnThread || !ReferenceEquals(Head, scope)) { Fail(); return; }
            Head = scope.Parent;
            if (!normal)
            {
                if (scope.Token != 100665611) Fail();
                return;
            }
            int token = scope.Token; Attempt source = scope.Source;
            if (token == 100664435)
            {
                // Kept only when both offsets were reached and the result's runtime type is
                // exactly SteamType.
                provider = scope.Has(37, 86) && result != null && result.GetType() == SteamType ? result : null;
                return;
            }
            if (token == 100663852) { createdService = scope.Has(170) && ReferenceEquals(result, provider) ? result : null; return; }
            if (token == 100663847)
            {
                // The proven service must be the single argument passed in and also the value read
                // from GameServicesManager._service; otherwise it is cleared to null.
                ProvenService = scope.Has(46, 51) && scope.Args.Length == 1 && ReferenceEquals(scope.Args[0], createdService) &&
                    ReferenceEquals(Raw.Static("GameServicesManager", "_service"), createdService) ? createdService : null;
                return;
            }
            // Exits from scopes whose Attempt was replaced or has failed change nothing, including
            // ReadyFrame.
            if (source == null || source != Source || source.Failed) return;
            switch (token)
            {
                case 100664826:
                    if (HasParent(100665614) && scope.Has(103) && DictionaryValid(scope.Owner))
                    { source.Dictionary = scope.Owner; source.DeserializeEnd = true; }
                    else Fail();
                    break;
                case 100664825:
                    if (source.Save && HasParent(100665610) && HasParent(100663820) && scope.Has(100) && ReferenceEquals(scope.Owner, source.Neutral.Dictionary) && DictionaryValid(scope.Owner))
                        source.SerializeEnd = true;
                    else Fail();
                    break;
                case 100665616:
                    source.ReadEnd = scope.Has(21, 51) && result is string &&
                        !string.IsNullOrEmpty((string)result) && source.ReadPath != null;
                    break;
                case 100665614:
                    // The loaded game's gameStats.stats must be the very dictionary captured at
                    // deserialization; otherwise the load flags are cleared without failing the
                    // Attempt.
                    if (scope.Has(65, 95) && source.ReadEnd && source.DeserializeEnd &&
                        Raw.Typed(result, "Game") &&
                        ReferenceEquals(Raw.Get(Raw.Get(result, "gameStats"), "stats"), source.Dictionary))
                    { source.Game = result; source.File = true; source.LoadEnd = true; }
                    else { source.File = false; source.LoadEnd = false; }
                    break;
                case 100665615:
                    Require(scope.Has(47, 81) && source.LoadEnd && ReferenceEquals(result, source.Game));
                    source.BackupCopy = true;
                    break;
                case 100663901:
                    Require(scope.Has(452, 566) && source.File && source.LoadEnd && ReferenceEquals(Raw.Get(scope.Owner, "loadedGame"), source.Game));
                    source.MenuEnd = true;
                    break;
                case 100663911:
                    Require(scope.Has(117, 122) && source.IntentEnd && source.LevelEnd);
                    source.ContinueEnd = true;
                    break;
                case 100663819:
                    Require(scope.Has(2, 7) && HasParent(100663898) && ReferenceEquals(scope.Args[0], source.Game) && ReferenceEquals(Raw.Get(scope.Owner, "game"), source.Game));
                    source.Manager = scope.Owner;
                    break;
                case 100663898:
                    Require(scope.Has(20, 27, 32) && source.Manager != null && source.IntentEnd && ReferenceEquals(scope.Args[0], source.Game));
                    source.LevelEnd = true;
                    break;
                case 100663888:
                    Require(scope.Has(3, 8) && HasParent(100663898));
                    break;
                case 100663886:
                    Require(scope.Has(27, 38, 44) && source.FaderObject != null);
                    source.IntentEnd = true;
                    break;
                case 100663500:
                    // Captures the iterator only while its state is 0 and it points back at the
                    // fader; any other exit fails unless it happens inside 100663499.
                    if (HasParent(100663498) && scope.Has(13) && ReferenceEquals(scope.Owner, source.Fader) && result != null &&
                        Raw.Typed(result, "FaderCanvass+<LoadLevel>d__2") && (int)Raw.Get(result, "<>1__state") == 0 &&
                        ReferenceEquals(Raw.Get(result, "<>4__this"), source.Fader)) source.Iterator = result;
                    else if (!HasParent(100663499)) Fail();
                    break;
                case 100663498:
                    Require(scope.Has(13, 18, 24) && source.Iterator != null);
                    source.StartEnd = true;
                    break;
                case 100663505:
                    if (scope.Has(19) && result is bool && (bool)result) source.Predicate = true;
                    break;
                case 100665688:
                    // The stage recorded on entry chooses the rule: after stage 0 the move must
                    // return true with a pending yield, and after stage 1 it must return false
                    // once the scene step has ended.
                    if (source.IteratorStage == 0)
                    {
                        Require(scope.Has(43, 48, 55, 61) && result is bool && (bool)result &&
                            (int)Raw.Get(scope.Owner, "<>1__state") == 1 && Raw.Get(scope.Owner, "<>2__current") != null);
                        source.Yield = true;
                    }
                    else
                    {
                        Require(scope.Has(74, 79, 80) && result is bool && !(bool)result && source.SceneEnd);
                        source.MoveEnd = true;
                    }
                    break;
                case 100663887:
                    Require(scope.Has(5, 10));
                    source.SceneEnd = true;
                    break;
                case 100663501:
                    Require(scope.Has(12, 17));
                    source.FaderEnd = true;
                    break;
                case 100665687:
                    if (ReferenceEquals(scope.Owner, source.Iterator) && !source.MoveEnd) Fail();
                    break;
                case 100663499:
                    if (ReferenceEquals(scope.Owner, source.Fader) && !source.MoveEnd) Fail();
                    break;
                case 100663650:
                    Require(scope.Has(45, 50));
                    source.DirectorEnd = true;
                    break;
                case 100663655:
                    Require(scope.Has(1, 23, 28) && source.DirectorEnd);
                    break;
                case 100663642:
                    if (scope.Has(80, 85) && source.DirectorEnd && ReferenceEquals(scope.Owner, source.Behaviour) &&
                        ReferenceEquals(scope.Args[0], source.Animator) &&
                        ((UnityEngine.AnimatorStateInfo)scope.Args[1]).fullPathHash == source.AnimationState &&
                        (int)scope.Args[2] == source.AnimationLayer) source.ManagementEnd = true;
                    else Fail();
                    break;
                case 100663564:
                    Require(scope.Has(26, 31) && source.DirectorEnd);
                    source.ManagementEnd = true;
                    break;
                case 100665631:
                    // Checked only for save attempts outside 100665611; the first argument must be
                    // savegame.dat and the call must return true.
                    if (!HasParent(100665611) && source.Save)
                    {
                        Require(scope.Args.Length == 2 && (string)scope.Args[0] == "savegame.dat" && scope.Has(62, 67, 69, 136) && result is bool && (bool)result);
                        source.WriteEnd = true;
                    }
                    break;
                case 100665610:
                    if (source.Save)
                    {
                        Require(scope.Has(57, 101) && result is bool && (bool)result && ReferenceEquals(scope.Args[0], source.Game) && source.SerializeEnd && source.WriteEnd);
                        source.SaveInnerEnd = true;
                    }
                    break;
                case 100663820:
                    if (source.Save)
                    {
                        Require(scope.Has(62, 67) && result is bool && (bool)result && source.SaveInnerEnd);
                        source.SaveOuterEnd = true;
                    }
                    break;
            }
            // Every handled exit pushes ReadyFrame to the current frame, so Frame waits for a
            // later frame with no further tracked exits.
            source.ReadyFrame = UnityEngine.Time.frameCount;
        }

        /// <summary>
        /// Returns the published world only on the plugin's thread, with an empty stack and a live
        /// Attempt, and only while that world still reports itself current.
        /// </summary>
        internal static World Current()
        {
            return Plugin.OnThread && Head == null && Ready != null && Source != null && !Source.Failed &&
                Ready.Current(true) ? Ready : null;
        }

        /// <summary>
        /// Once a world is published, it is only revalidated. Otherwise a save needs SaveOuterEnd
        /// alone, while a load needs every step flag listed below before a snapshot is taken.
        /// </summary>
        internal static void Frame()
        {
            if (!Plugin.OnThread || Head != null) return;
            if (Ready != null) { if (!Ready.Current(true)) Retire(false); return; }
            if (!Fresh() || UnityEngine.Time.frameCount <= Source.ReadyFrame) return;
            Attempt source = Source;
            bool complete = source.Save ? source.SaveOuterEnd :
                (source.MenuEnd && source.File && source.ContinueEnd && source.LevelEnd &&
                 source.IntentEnd && source.StartEnd && source.Yield && source.Predicate &&
                 source.SceneEnd && source.MoveEnd && source.FaderEnd && source.DirectorEnd && source.ManagementEnd);
            if (!complete) return;
            try
            {
                // A missing service on the Attempt falls back to the proven service.
                World snapshot = World.Take(source.Game, source.Manager, source.Level,
                    source.Service ?? ProvenService, source.Director, true);
                if (source.Save)
                {
                    if (!source.Neutral.Current(true) || snapshot.SceneHandle != source.SceneHandle)
                        throw new InvalidOperationException("Saved source changed.");
                }
                else if (snapshot.SceneHandle != source.SceneHandle || !ReferenceEquals(snapshot.Dictionary, source.Dictionary))
                    throw new InvalidOperationException("Loaded source changed.");
                if (!NativeContract.Intact()) throw new InvalidOperationException("Native surface changed.");
                Ready = snapshot;
                // Ready is withdrawn again if Plugin.MarkReady refuses it; any exception in this
                // block fails the Attempt.
                if (!Plugin.MarkReady()) Ready = null;
            }
            catch { Fail(); }
        }
    }
}
