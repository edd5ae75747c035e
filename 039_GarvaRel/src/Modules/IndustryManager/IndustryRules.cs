/*
 * Pure checks the Industry Manager module uses to decide whether the game may be changed and
 * whether a change took effect. Mode returns Unknown unless the session is recognized, unique, not
 * foreign and Steam is quiet. It reports SinglePlayer only for a loaded, paused, settled state,
 * and Loading otherwise. Target, ResearchEligible and BuildEligible gate an action before it runs.
 * The Confirmed methods then check the expected result, with achievements unchanged and the Steam
 * store quiet.
 */
using System;
using GarvaRel.Access;

namespace GarvaRel.Modules.IndustryManager;

public static class IndustryRules
{
    /// <summary>
    /// One trillion bounds both the current balance and the computed target, in either sign.
    /// </summary>
    public const double MaximumBalance = 1_000_000_000_000;
    /// <summary>
    /// Any pending stats or a server connection makes Steam count as not safe.
    /// </summary>
    public static bool SteamSafe(bool initialized, bool statsPending, bool serverConnected) => initialized && !statsPending && !serverConnected;
    /// <summary>
    /// proofAge must lie in 0..1000 and stableAge must be at least 1000. A paused, loaded game with
    /// proofAge 1200 is reported as Loading, not SinglePlayer.
    /// </summary>
    public static PlayMode Mode(bool schema, bool foreign, bool unique, bool loaded, bool paused, bool saving, bool modal, bool steamQuiet, long proofAge, long stableAge)
        => !schema || foreign || !unique || !steamQuiet ? PlayMode.Unknown
         : loaded && paused && !saving && !modal && proofAge >= 0 && proofAge <= 1000 && stableAge >= 1000 ? PlayMode.SinglePlayer : PlayMode.Loading;
    public static double Target(string id, double current, bool balanceVictory = false)
    {
        if (double.IsNaN(current) || double.IsInfinity(current) || current is < -MaximumBalance or > MaximumBalance)
            throw new ArgumentException("Firmenkonto liegt außerhalb der sicheren Grenzen.");
        // money-set-5m ignores current, while the add actions build on it.
        var value = id switch { "money-set-5m" => 5_000_000, "money-add-10m" => current + 10_000_000, "money-add-250m" => current + 250_000_000, _ => throw new ArgumentException("Unbekannte Geldaktion.") };
        if (double.IsNaN(value) || double.IsInfinity(value) || value is < -MaximumBalance or > MaximumBalance)
            throw new ArgumentException("Zielwert liegt außerhalb der sicheren Grenzen.");
        // With balanceVictory, current 995,000,000 plus money-add-10m gives 1,005,000,000, which
        // reaches the 1,000,000,000 limit and throws.
        if (balanceVictory && value >= 1_000_000_000)
            throw new ArgumentException("Aktion würde das Bilanz-Siegziel und dessen Analytics-Ereignis auslösen.");
        return value;
    }
    /// <summary>
    /// The balance must equal the target exactly. Company values only need to be finite before and
    /// after; they are not compared.
    /// </summary>
    public static bool Confirmed(double actual, double target, double companyValueBefore, double companyValueAfter, bool achievementsUnchanged, bool steamStoreQuiet)
        => !double.IsNaN(actual) && !double.IsInfinity(actual) && actual == target && !double.IsNaN(companyValueBefore) && !double.IsInfinity(companyValueBefore)
        && !double.IsNaN(companyValueAfter) && !double.IsInfinity(companyValueAfter) && achievementsUnchanged && steamStoreQuiet;
    /// <summary>
    /// Requires exactly one active and no queued research, at least one worker, progress in [0,
    /// required) and a current level below levels.
    /// </summary>
    public static bool ResearchEligible(int activeCount, int queuedCount, int workers, bool supportedKind, bool allResearchVictory, bool researchChallenge,
        bool achievementSafe, double progress, double required, int currentLevel, int levels)
        => activeCount == 1 && queuedCount == 0 && workers > 0 && supportedKind && !allResearchVictory && !researchChallenge && achievementSafe && !double.IsNaN(progress)
        && !double.IsInfinity(progress) && !double.IsNaN(required) && !double.IsInfinity(required) && progress >= 0 && required > 0 && progress < required
        && currentLevel >= 0 && currentLevel < levels;
    /// <summary>
    /// Success means the level rose by exactly one and progress reset to exactly 0.
    /// </summary>
    public static bool ResearchConfirmed(int beforeLevel, int afterLevel, double afterProgress, bool removedFromActive, bool storedAsSameResearch, bool achievementsUnchanged, bool steamStoreQuiet)
        => beforeLevel >= 0 && afterLevel == beforeLevel + 1 && afterProgress == 0 && removedFromActive && storedAsSameResearch && achievementsUnchanged && steamStoreQuiet;
    /// <summary>
    /// Requires exactly one owned building under construction, listed in both the company and scene
    /// lists, with a positive finite timer and total time.
    /// </summary>
    public static bool BuildEligible(int ownedConstructing, bool sameOwner, bool activeObject, bool inCompanyList, bool inSceneList, double timer, double totalTime)
        => ownedConstructing == 1 && sameOwner && activeObject && inCompanyList && inSceneList && !double.IsNaN(timer) && !double.IsInfinity(timer) && timer > 0
        && !double.IsNaN(totalTime) && !double.IsInfinity(totalTime) && totalTime > 0;
    /// <summary>
    /// Completion is confirmed when the building is still owned and listed but no longer under
    /// construction.
    /// </summary>
    public static bool BuildConfirmed(bool stillOwned, bool stillInCompanyList, bool stillInSceneList, bool underConstruction, bool achievementsUnchanged, bool steamStoreQuiet)
        => stillOwned && stillInCompanyList && stillInSceneList && !underConstruction && achievementsUnchanged && steamStoreQuiet;
    // BepInEx preloader runtime fixes are known load-order infrastructure, unlike mod-owned patches.
    public static bool KnownLoaderPatch(string assembly, string type)
        => assembly == "BepInEx.Preloader" && type is "BepInEx.Preloader.RuntimeFixes.UnityPatches" or "BepInEx.Preloader.RuntimeFixes.HarmonyInteropFix" or "BepInEx.Preloader.RuntimeFixes.ConsoleSetOutFix";
}
