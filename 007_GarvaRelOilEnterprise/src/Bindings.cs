using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;

namespace GarvaRel.OilEnterprise
{
    /// <summary>
    /// One declared game method: the assembly file and its MethodDef row id, the method key, the
    /// IL-shape hash, the IL offset of each instruction, and the module MVID, signature and EH
    /// layout that InstructionContract.DemandMetadata compares.
    /// </summary>
    sealed class BoundMethod
    {
        internal string Assembly, Type, Key, Shape, Mvid, Signature, EH;
        internal int Id;
        internal int[] Offsets;
        internal BoundMethod(string a, string t, string k, string s, int id, int[] o, string mv, string sig, string eh) { Assembly = a; Type = t; Key = k; Shape = s; Id = id; Offsets = o; Mvid = mv; Signature = sig; EH = eh; }
    }

    /// <summary>
    /// Binds the declared game methods by row id after checking each against its declaration, and
    /// keeps which patches this plugin may hold on them.
    /// </summary>
    static class Bindings
    {
        internal const string Id = "lanrenix.oilenterprise.singleplayer";
        /// <summary>
        /// The game's assemblies that the part reaches, by file name.
        /// </summary>
        static readonly string[] Files = { "IndustryModel.dll", "Assembly-CSharp.dll", "Assembly-CSharp-firstpass.dll", "UnityEngine.Networking.dll" };
        internal static readonly Dictionary<string, Assembly> Assemblies = new Dictionary<string, Assembly>();
        internal static readonly Dictionary<MethodBase, BoundMethod> Specs = new Dictionary<MethodBase, BoundMethod>();
        internal static readonly Dictionary<string, MethodBase> Methods = new Dictionary<string, MethodBase>();
        internal static readonly Dictionary<MethodBase, MethodInfo[]> Allowed = new Dictionary<MethodBase, MethodInfo[]>();
        /// <summary>
        /// Nested type names written with '/' become the '+' form that reflection expects.
        /// </summary>
        internal static Type Type(string assembly, string type) { return Assemblies[assembly].GetType(type.Replace('/', '+'), true); }
        internal static MethodBase Get(string asm, int rid) { return Methods[asm + "/" + rid]; }
        internal static object Invoke(string asm, int rid, object owner, params object[] args) { return Get(asm, rid).Invoke(owner, args); }
        internal static void Initialize()
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) {
                var f = a.GetName().Name + ".dll"; if (Array.IndexOf(Files, f) < 0) continue;
                if (Assemblies.ContainsKey(f)) throw new InvalidOperationException("Duplicate native assembly");
                Assemblies.Add(f, a);
            }
            foreach (var s in Declarations.Methods) {
                // 0x06000000 is the MethodDef metadata table, so Id 5 resolves token 0x06000005.
                var m = Assemblies[s.Assembly].ManifestModule.ResolveMethod(0x06000000 + s.Id);
                InstructionContract.DemandMetadata(m, s);
                var oldc = PatchProcessor.GetOriginalInstructions(m);
                // Allowed is not yet filled for m here, so any existing patch makes binding fail.
                InstructionContract.Demand(m, oldc, s.Shape); if (!Clean(m)) throw new InvalidOperationException("Foreign patch");
                Specs.Add(m, s); Methods.Add(s.Assembly + "/" + s.Id, m);
            }
        }
        internal static bool Clean(MethodBase m)
        {
            var pi = Harmony.GetPatchInfo(m); MethodInfo[] owned; Allowed.TryGetValue(m, out owned);
            // Having no patch info is only consistent if nothing is expected to be installed.
            if (pi == null) return owned == null;
            if (pi.ILManipulators.Count != 0) return false;
            var groups = new[]{pi.Prefixes,pi.Postfixes,pi.Transpilers,pi.Finalizers};
            // Slots 0 to 3 are prefix, postfix, transpiler and finalizer; each holds at most the
            // one patch listed in Allowed under this Id.
            for (int k=0;k<4;k++){ var expected=owned==null||owned[k]==null?0:1; if(groups[k].Count!=expected)return false; foreach(var p in groups[k]) if(p.owner!=Id||!ReferenceEquals(p.PatchMethod,owned[k]))return false; }
            return true;
        }
        internal static bool Intact()
        {
            foreach (var kv in Specs) if (!Clean(kv.Key)) return false;
            return true;
        }
        internal static List<CodeInstruction> View(IEnumerable<CodeInstruction> source, MethodBase m)
        {
            var r = new List<CodeInstruction>(source);
            BoundMethod spec; if (!Specs.TryGetValue(m, out spec)) throw new InvalidOperationException("Unbound method");
            InstructionContract.DemandMetadata(m, spec);
            InstructionContract.Demand(m, r, spec.Shape);
            var old = PatchProcessor.GetOriginalInstructions(m);
            if (r.Count != old.Count) throw new InvalidOperationException("Instruction count");
            // The list must keep the original count and the same exception-block markers at every
            // index, so the try/catch layout cannot shift.
            for (int i=0;i<r.Count;i++){ if(r[i].blocks.Count!=old[i].blocks.Count) throw new InvalidOperationException("EH boundary"); for(int k=0;k<r[i].blocks.Count;k++) if(r[i].blocks[k].blockType!=old[i].blocks[k].blockType||!ReferenceEquals(r[i].blocks[k].catchType,old[i].blocks[k].catchType)) throw new InvalidOperationException("EH type"); }
            return r;
        }
        internal static void Transfer(CodeInstruction original, CodeInstruction first)
        {
            first.labels.AddRange(original.labels); original.labels.Clear();
            // Labels and block-begin markers move to the new first instruction; end markers stay
            // behind because the block still closes after the original.
            for (int i=original.blocks.Count-1;i>=0;i--) if (original.blocks[i].blockType!=ExceptionBlockType.EndExceptionBlock) { first.blocks.Insert(0, original.blocks[i]); original.blocks.RemoveAt(i); }
        }
    }

    /// <summary>
    /// The selected BepInEx.cfg: its preloader entrypoint and a hidden manager object.
    /// </summary>
    static class Bootstrap
    {
        /// <summary>
        /// "Section/Key" and the exact value the file must hold. The preloader entrypoint selected
        /// for Oil Enterprise (assembly, type, method) is pinned to that configuration and not known
        /// here: those values are null, which no file matches, so Verify refuses.
        /// </summary>
        internal static readonly Dictionary<string, string> Required = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "Preloader.Entrypoint/Assembly", null }, { "Preloader.Entrypoint/Type", null }, { "Preloader.Entrypoint/Method", null },
            { "Chainloader/HideManagerGameObject", "true" } };
        /// <summary>
        /// The strict decoder throws on invalid UTF-8, and any read or decode failure yields false.
        /// </summary>
        internal static bool Verify(string path) { try { return VerifyText(new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path))); } catch { return false; } }
        internal static bool VerifyText(string text)
        {
            if (text == null) return false;
            var sections = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var found = new Dictionary<string, string>(StringComparer.Ordinal);
            string current = null;
            foreach (var raw in text.Split(new[] {'\r','\n'}, StringSplitOptions.None)) {
                var line = raw.Trim().TrimStart('\uFEFF');
                if (line.Length == 0 || line[0]=='#' || line[0]==';') continue;
                if (line[0]=='[') {
                    if (line.Length<3 || line[line.Length-1]!=']') return false;
                    current = line.Substring(1,line.Length-2);
                    // Empty, padded or repeated section names reject the whole file.
                    if (current.Length==0 || current!=current.Trim() || sections.ContainsKey(current)) return false;
                    sections.Add(current,new HashSet<string>(StringComparer.Ordinal));
                    continue;
                }
                // A key line before any section, without a key, or repeated in its section rejects
                // the file.
                int eq=line.IndexOf('='); if(current==null || eq<=0) return false;
                var key=line.Substring(0,eq).Trim(); var value=line.Substring(eq+1).Trim(); if(key.Length==0 || !sections[current].Add(key)) return false;
                found[current+"/"+key]=value;
            }
            // Every required entry must match exactly, including case; other keys are ignored.
            foreach (var entry in Required) { string value; if (entry.Value == null || !found.TryGetValue(entry.Key, out value) || value != entry.Value) return false; }
            return true;
        }
    }
}
