namespace GarvaRel.Modules.Rim {
    public static class RimRules {
        /// <summary>
        /// The only patch RestGain tolerates on its targets is its own transpiler, under its owner,
        /// on the rest interval method. Anything else counts as foreign.
        /// </summary>
        public static bool KnownRestPatch(bool isInterval, bool isOwnTransform, string kind, string owner) { return isInterval && isOwnTransform && kind == "transpiler" && owner == RestGain.Owner; }
    }
}
