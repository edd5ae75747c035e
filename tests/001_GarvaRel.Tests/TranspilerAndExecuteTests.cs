/*
 * Checks the IL rewrites that LifecycleHooks applies to Spinnortality methods, plus Plugin's
 * request handling. Each transform test feeds a hand-built CodeInstruction list and reads back
 * opcodes, labels, exception blocks and called method names. Each transform needs an exact count
 * of its anchor instructions and throws InvalidOperationException otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization.Formatters.Binary;
using GarvaRel.Modules;
using GarvaRel.Spinnortality;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class TranspilerAndExecuteTests
{
    /// <summary>
    /// BinaryFormatter.Deserialize(Stream) is the call the catch rewrite looks for.
    /// </summary>
    static readonly MethodInfo Deserialize = typeof(BinaryFormatter).GetMethod("Deserialize", new[] { typeof(Stream) });
    /// <summary>
    /// Casts the operand to MethodInfo, so it is used only on call instructions.
    /// </summary>
    static string Target(CodeInstruction i) { return ((MethodInfo)i.operand).Name; }

    [Fact]
    public void CallSiteRewrites_RefuseABodyWithoutTheNativeCall()
    {
        var body = new[] { new CodeInstruction(OpCodes.Ret) };
        Assert.Throws<InvalidOperationException>(() => LifecycleHooks.NewTransform(body));
        Assert.Throws<InvalidOperationException>(() => LifecycleHooks.LateTransform(body));
    }

    /// <summary>
    /// One loadThis store and one LoadLevel call pass. Two stores, or no LoadLevel, make the
    /// rewrite throw.
    /// </summary>
    [Theory, InlineData(1, 1, true), InlineData(2, 1, false), InlineData(1, 0, false)]
    public void PublishRewrite_NeedsExactlyOneStoreAndOneSceneLoad(int stores, int scenes, bool ok)
    {
        var label = new Label();
        var body = Enumerable.Range(0, stores).Select(_ => new CodeInstruction(OpCodes.Stsfld, typeof(globals).GetField("loadThis")) { labels = { label } })
            .Concat(Enumerable.Range(0, scenes).Select(_ => new CodeInstruction(OpCodes.Call, typeof(Application).GetMethod("LoadLevel")))).ToList();
        if (!ok) { Assert.Throws<InvalidOperationException>(() => LifecycleHooks.PublishTransform(body)); return; }
        var r = LifecycleHooks.PublishTransform(body).ToList();
        // The store becomes a call to Publish and keeps the store's label, so branches that
        // targeted the store still land on its replacement.
        Assert.Equal(OpCodes.Call, r[0].opcode); Assert.Equal("Publish", Target(r[0])); Assert.Equal(label, r[0].labels.Single());
        Assert.Equal("SceneLoad", Target(r[1]));
    }

    [Theory, InlineData(2, 1, true), InlineData(1, 1, false), InlineData(2, 0, false)]
    public void CatchRewrite_MarksTheCatchAndTheSecondDeserialize(int deserializes, int catches, bool ok)
    {
        var body = new[] { new CodeInstruction(OpCodes.Callvirt, Deserialize), new CodeInstruction(OpCodes.Pop) }.ToList();
        // The catch block starts on this pop, which lets the test see where the rewrite moves the
        // block marker.
        if (catches == 1) body.Add(new CodeInstruction(OpCodes.Pop) { blocks = { new ExceptionBlock(ExceptionBlockType.BeginCatchBlock) } });
        if (deserializes == 2) body.Add(new CodeInstruction(OpCodes.Callvirt, Deserialize));
        if (!ok) { Assert.Throws<InvalidOperationException>(() => LifecycleHooks.CatchTransform(body)); return; }
        var r = LifecycleHooks.CatchTransform(body).ToList();
        // Four instructions in, six out. CatchMarker is inserted before the catch pop and takes
        // over its block, and a second CatchMarker is inserted before the second Deserialize.
        Assert.Equal(new[] { "Deserialize", null, "CatchMarker", null, "CatchMarker", "Deserialize" }, r.Select(i => (i.operand as MethodInfo)?.Name));
        Assert.Equal(ExceptionBlockType.BeginCatchBlock, r[2].blocks.Single().blockType); Assert.Empty(r[3].blocks);
    }

    [Theory, InlineData("hello", true), InlineData("read", true), InlineData("toggle", false), InlineData("change", false)]
    public void Execute_AnswersHelloAndReadWithNoCapabilities_AndRefusesEveryEffect(string type, bool answered)
    {
        // toggle and change are refused with ArgumentException. hello and read answer Ok with no
        // capabilities and Plugin.Version.
        if (!answered) { Assert.Throws<ArgumentException>(() => Plugin.Execute(new Request { Type = type })); return; }
        Reply reply = Plugin.Execute(new Request { Type = type });
        Assert.True(reply.Ok); Assert.Empty(reply.Capabilities); Assert.Equal(Plugin.Version, reply.Version);
    }
}
