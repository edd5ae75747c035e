/*
 * Tracks the first fault of one in-game action per thread, validates the mod loader's BepInEx
 * configuration, applies pure rules for play mode and stat zeroing, and holds Unity behaviours
 * whose lifetime and scene are rechecked. ActionFault is used in order: Begin, then any of Phase,
 * Progress, Consumed, GuardFailed, Capture or Retiring, then Finish with the object Begin
 * returned. A nested Begin on a thread that already has an owner returns null, so the inner
 * Finish(null) does nothing and only the outer run reports. Captured diagnostics reach the outside
 * only through Sink, once per owner.
 */
using BepInEx.Logging; using GarvaRel.Access; using HarmonyLib; using Newtonsoft.Json; using System; using System.Collections; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Diagnostics; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Reflection; using System.Reflection.Emit; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using System.Security; using System.Security.Cryptography; using System.Security.Principal; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Runtime.Serialization; using UnityEngine; using UnityEngine.SceneManagement;
namespace GarvaRel.Modules.CarTrader{
/// <summary>Ein einziger Aktionsfehler, die einzige gemeinsame Freigabe nach einem Inner-Owner-Durchlauf, und isolierte Textsenke.</summary>
internal sealed class ActionFault
{
    /// <summary>
    /// Each thread has its own owner; it is null when no action is running on that thread, and
    /// every static setter below then does nothing.
    /// </summary>
    [ThreadStatic] private static ActionFault current;
    /// <summary>
    /// Receives the finished diagnostic text from Finish; exceptions it throws are swallowed.
    /// </summary>
    internal static Action<string> Sink;
    /// <summary>
    /// Snapshots taken at construction, so Capture can report whether Lifecycle.Active or the epoch
    /// changed during the action.
    /// </summary>
    private readonly Lifecycle.Source source;
    private readonly long birthEpoch, sourceEpoch;
    private readonly string feature;
    private string first;
    /// <summary>
    /// Keeps only the first failed guard predicate; later failures are ignored.
    /// </summary>
    private string firstFalse;
    /// <summary>
    /// Zero means no method is bound; otherwise it holds 0x06000000 combined with the id passed to
    /// Capture.
    /// </summary>
    private int token;
    /// <summary>
    /// captured blocks any second Capture, so the first fault is never overwritten.
    /// </summary>
    private bool consumed, captured;
    private Effects progress;
    private string phase = "entry";
    private int offset = -1;
    private ActionFault(string id)
    {
        source = Lifecycle.Active; birthEpoch = Lifecycle.Epoch;
        sourceEpoch = source == null ? 0L : source.Epoch; feature = id;
    }
    internal static ActionFault Begin(string id)
    {
        // Returns null when an owner already exists on this thread or construction throws; callers
        // must still pass that null to Finish, which ignores it.
        try { if (current != null) return null; return current = new ActionFault(id); }
        catch { return null; }
    }
    internal static void Phase(string value)
    {
        try { if (current != null) current.phase = value; } catch { }
    }
    internal static void Progress(Effects value)
    {
        try { if (current != null) current.progress = value; } catch { }
    }
    internal static void Consumed()
    {
        try { if (current != null) current.consumed = true; } catch { }
    }
    internal static void GuardFailed(string predicate, Effects value)
    {
        try
        {
            // The first false predicate also replaces the progress snapshot, so the report shows
            // progress at the point of that guard.
            if (current != null && current.firstFalse == null)
            { current.firstFalse = predicate; current.progress = value; }
        }
        catch { }
    }
    /// <summary>
    /// The getter runs inside the try, so a throwing property gives "&lt;unavailable&gt;" and null
    /// gives "&lt;null&gt;"; text is cut to the limit, then control characters become spaces, e.g.
    /// "a\nb" becomes "a b", keeping the report on one line.
    /// </summary>
    private static string Safe(Func<string> getter, int limit)
    {
        try
        {
            string text = getter() ?? "<null>";
            if (text.Length > limit) text = text.Substring(0, limit);
            var safe = new StringBuilder(text.Length);
            foreach (char c in text) safe.Append(char.IsControl(c) ? ' ' : c);
            return safe.ToString();
        }
        catch { return "<unavailable>"; }
    }
    internal static void Capture(Exception error, int id = 0, string at = null, int position = -1)
    {
        try
        {
            ActionFault owner = current;
            // A null error is accepted only for the "unpaired" case; every other capture needs an
            // exception.
            if (owner == null || owner.captured || (error == null && at != "unpaired")) return;
            owner.captured = true;
            // An explicit location overrides the phase; id 0x12 gives token 06000012, while id 0
            // gives token 0 and therefore "<not-bound>".
            if (at != null) { owner.phase = at; owner.token = id == 0 ? 0 : 0x06000000 | id; owner.offset = position; }
            Lifecycle.Source currentSource = Lifecycle.Active;
            Effects p = owner.progress;
            var diagnostic = new StringBuilder();
            diagnostic.Append("CarTrader action first fault; Feature=")
                .Append(Safe(() => owner.feature, 64)).Append("; Phase=").Append(Safe(() => owner.phase, 40))
                .Append("; Token=").Append(owner.token.ToString("X8")).Append("; Offset=").Append(owner.offset);
            if (owner.token != 0 && NativeIdentity.Methods.TryGetValue(owner.token, out MethodBase method))
                diagnostic.Append("; Target=").Append(Safe(() => method.DeclaringType.FullName + "::" + method.Name, 192));
            else diagnostic.Append("; Target=<not-bound>");
            // Progress fields fall back to 0 or false when no Effects snapshot was recorded.
            diagnostic.Append("; BirthEpoch=").Append(owner.birthEpoch)
                .Append("; SourceEpoch=").Append(owner.sourceEpoch)
                .Append("; CurrentEpoch=").Append(Lifecycle.Epoch)
                .Append("; SameSource=").Append(ReferenceEquals(owner.source, currentSource))
                .Append("; CurrentSourceEpoch=").Append(currentSource == null ? 0L : currentSource.Epoch)
                .Append("; Bad=").Append(currentSource != null && currentSource.Bad)
                .Append("; PendingSave=").Append(currentSource != null && currentSource.PendingSave)
                .Append("; Consumed=").Append(owner.consumed)
                .Append("; ProgressKnown=").Append(p != null).Append("; MainCalls=").Append(p == null ? 0 : p.MainCalls)
                .Append("; StoreMarkers=").Append(p == null ? 0 : p.Stored)
                .Append("; FirstFalse=").Append(Safe(() => owner.firstFalse, 64))
                .Append("; PersonCalls=").Append(p == null ? 0 : p.PersonCalls)
                .Append("; MoneyAfter=").Append(p != null && p.MoneyAfter)
                .Append("; CallerCompleted=").Append(p == null ? 0 : p.MoneyCallsCompleted)
                .Append("; CallerPhase=").Append(p == null ? 0 : p.personPermit);
            Exception cause = error;
            // Follows at most four exceptions down the InnerException chain, trimming each message
            // and stack trace to 320 characters.
            for (int depth = 0; depth < 4 && cause != null; depth++)
            {
                Exception part = cause;
                diagnostic.Append("; Cause[").Append(depth).Append("]=").Append(Safe(() => part.GetType().FullName, 96))
                    .Append(": ").Append(Safe(() => part.Message, 320)).Append("; Stack[").Append(depth).Append("]=")
                    .Append(Safe(() => part.StackTrace, 320));
                cause = part.InnerException;
            }
            // Marks that a fifth or deeper inner exception was left out.
            if (cause != null) diagnostic.Append("; Cause=<depth-truncated>");
            string message = diagnostic.ToString();
            // The limit holds the total at 4096 characters: 4085 kept plus the 11-character
            // "<truncated>".
            owner.first = message.Length > 4096 ? message.Substring(0, 4085) + "<truncated>" : message;
        }
        catch
        {
            // Fallback text, so Finish still has something to emit if building the report failed
            // after captured was set.
            try { if (current != null && current.first == null) current.first = "CarTrader action first fault; diagnostic unavailable."; } catch { }
        }
    }
    internal static void Retiring(Lifecycle.Source value, bool bad)
    {
        try
        {
            // Reports only when the retiring source is the active one and nothing was captured
            // yet.
            if (current == null || current.captured || !ReferenceEquals(value, Lifecycle.Active)) return;
            // The synthetic exception records the retirement; the token comes from
            // Lifecycle.Head's id, or 0 when there is no head.
            Capture(new InvalidOperationException(bad ? "Source retired bad before later wrapper" : "Source suspended before later wrapper"),
                Lifecycle.Head == null ? 0 : Lifecycle.Head.Id, "source-retire", -1);
        }
        catch { }
    }
    internal static void Finish(ActionFault owner)
    {
        try
        {
            // Ignores null from a nested Begin and any owner that is not this thread's current
            // one.
            if (owner == null || !ReferenceEquals(current, owner)) return;
            // Cleared before the sink runs, so the next Begin on this thread succeeds even if the
            // sink throws.
            current = null;
            if (owner.captured && owner.first != null) { try { Sink?.Invoke(owner.first); } catch { } }
        }
        catch { }
    }
}
/// <summary>Prüft den festen lokalen BepInEx-Einstieg; ohne vollständige Schlüssel wird abgebrochen.</summary>
internal static class Bootstrap
{
    /// <summary>
    /// Throws on the first mismatch; returning normally means all four entries were found exactly
    /// once with the expected values.
    /// </summary>
    internal static void Verify(string root)
    {
        string cfg = Path.Combine(root, "BepInEx/config/BepInEx.cfg");
        if (!File.Exists(cfg)) throw new InvalidOperationException("Der Car-Trader-Modullader ist noch nicht vorbereitet.");
        var required = new Dictionary<string, string>{{"Preloader.Entrypoint|Assembly","Assembly-CSharp.dll"},{"Preloader.Entrypoint|Type","MainMenuController"},{"Preloader.Entrypoint|Method","Awake"},{"Chainloader|HideManagerGameObject","true"}};
        var seen = new HashSet<string>(); string section = "";
        foreach (string raw in File.ReadAllLines(cfg))
        {
            // Blank lines and lines starting with '#' or ';' are skipped.
            string line = raw.Trim(); if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
            // A header with inner padding, such as "[ Chainloader ]", is rejected rather than
            // trimmed.
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); if (section != section.Trim()) throw new InvalidOperationException("Ungültiger Modullader-Abschnitt."); continue; }
            // Entries in any other section are not examined.
            if (section != "Preloader.Entrypoint" && section != "Chainloader") continue;
            // Inside the two checked sections, a line without '=' or with an empty key is an
            // error.
            int at = line.IndexOf('='); if (at < 1) throw new InvalidOperationException("Ungültiger Modullader-Eintrag.");
            string key = section + "|" + line.Substring(0, at).Trim(), value = line.Substring(at + 1).Trim();
            // A repeated required key or a wrong value throws; other keys in these sections are
            // allowed.
            if (required.TryGetValue(key, out string expected) && (!seen.Add(key) || value != expected)) throw new InvalidOperationException("Anderer Modullader-Einstieg.");
        }
        // All four required keys must have been seen.
        if (seen.Count != 4) throw new InvalidOperationException("Unvollständiger Car-Trader-Modullader.");
    }
}
/// <summary>Reine, von Unity-Lebenszeiten entkoppelte Ausgangszustandsregeln.</summary>
public static class CarTraderRules
{
    /// <summary>
    /// For example, proofAge 500 and stableAge 1200 with every other input favourable give
    /// SinglePlayer, while stableAge 999 gives Loading.
    /// </summary>
    public static PlayMode Mode(bool schema, bool foreign, bool own, bool loaded, bool modal, int gameMode, long proofAge, long stableAge)
    {
        if (!schema || foreign || gameMode != 0) return PlayMode.Unknown;
        if (!own || !loaded || modal || proofAge < 0 || proofAge > 1000 || stableAge < 1000) return PlayMode.Loading;
        return PlayMode.SinglePlayer;
    }
    /// <summary>
    /// Only validates and always returns 0; for "reputation-zero", a current value of 100 passes
    /// and 101 throws.
    /// </summary>
    public static int TargetZero(string id, int current, bool paused)
    {
        int limit = id == "scrap-zero" ? 1000000 : (id == "lawfulness-zero" || id == "reputation-zero" ? 100 : -1);
        if (limit < 0) throw new ArgumentException("Unbekannte Nullsetz-Aktion.");
        if (!paused) throw new ArgumentException("Sandbox-Partie zuerst manuell pausieren.");
        if (current < 0 || current > limit) throw new ArgumentException("Ausgangswert unplausibel.");
        return 0;
    }
    /// <summary>
    /// Succeeds only if the result is 0, money and reserved are unchanged, and only the stat named
    /// by id changed; for "scrap-zero" the scrap difference is ignored, but lawfulness and
    /// reputation must match.
    /// </summary>
    public static bool Confirmed(int actual, int moneyBefore, int moneyAfter, int reservedBefore,
        int reservedAfter, int scrapBefore, int scrapAfter, int lawfulnessBefore, int lawfulnessAfter,
        int reputationBefore, int reputationAfter, string id)
    {
        return actual == 0 && moneyBefore == moneyAfter && reservedBefore == reservedAfter &&
            (id == "scrap-zero" || scrapBefore == scrapAfter) &&
            (id == "lawfulness-zero" || lawfulnessBefore == lawfulnessAfter) &&
            (id == "reputation-zero" || reputationBefore == reputationAfter);
    }
    /// <summary>
    /// Exact ordinal match on the BepInEx.Preloader assembly and three runtime-fix type names.
    /// </summary>
    public static bool KnownLoaderPatch(string assembly, string type)
    {
        return assembly == "BepInEx.Preloader" && (type == "BepInEx.Preloader.RuntimeFixes.UnityPatches" ||
                type == "BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix" ||
                type == "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix");
    }
}
/// <summary>Hält eine Verhaltensabhängigkeit und prüft ihre Lebenszeit und Szene.</summary>
internal sealed class EffectDependency
{
    private readonly Behaviour target;
    private readonly string role;
    private readonly int scene;
    private EffectDependency(Behaviour value, string kind, int currentScene)
    { target = value; role = kind; scene = currentScene; }
    internal static EffectDependency Capture(Behaviour target, string role, int worldScene)
    {
        if (target == null || !target) throw Failure(target, role, "destroyed");
        // Only SceneConsumer records the scene handle; other roles store 0.
        int scene = role == "SceneConsumer" ? target.gameObject.scene.handle : 0;
        var value = new EffectDependency(target, role, scene);
        // Checked at once, so a dependency that fails its first check is never returned.
        value.Check(worldScene);
        return value;
    }
    internal void Check(int worldScene)
    {
        if (!target) throw Failure(target, role, "destroyed");
        // These roles only need to be alive; their scene and active state are not checked.
        if (role == "RegisteredUiListener" || role == "PersistentListener" ||
            role == "PlayerInfoListener" || role == "Popup" || role == "Counter" || role == "Notifications")
            return;
        GameObject owner = target.gameObject; if (!owner) throw Failure(target, role, "destroyed-gameobject");
        Scene scene = owner.scene; if (!scene.IsValid() || !scene.isLoaded) throw Failure(target, role, "scene-not-loaded");
        // The object's scene must equal both the captured handle and the world scene passed in
        // now.
        if (scene.handle != this.scene || scene.handle != worldScene) throw Failure(target, role, "scene");
        if (!target.isActiveAndEnabled) throw Failure(target, role, "inactive");
    }
    /// <summary>
    /// The exception is returned, not thrown; a Type argument reports its own name, and the name is
    /// cut to 160 characters.
    /// </summary>
    internal static InvalidOperationException Failure(object target, string role, string reason)
    {
        string type = "<unavailable>";
        try
        {
            type = target == null ? "<null>" : target is Type owner ? owner.FullName : target.GetType().FullName;
            if (type == null) type = "<null-type>"; if (type.Length > 160) type = type.Substring(0, 160);
        }
        catch { }
        return new InvalidOperationException("Eigene Wirtschaftsabhängigkeit ungültig. Target=" + type + "; Role=" + role + "; Reason=" + reason);
    }
}
}
