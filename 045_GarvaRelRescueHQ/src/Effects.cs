/*
 * Replaces three steps of the native simulation core by rewriting their IL: the clock setter call
 * in one method, and in another the resolution-time setter and the block that rolls an emergency's
 * outcome. Each replacement does exactly the native work when Plugin.Current is null. Otherwise it
 * runs under the plugin's EffectGate and changes the result only while the matching effect
 * ("time-freeze", "emergency-instant", "emergency-success") is selected for that simulation and
 * its ownership checks still pass. Both transpilers throw unless their anchor calls appear the
 * expected number of times, so a mismatched core fails to patch instead of being patched in the
 * wrong place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EMT.Core;
using EMT.Core.Events;
using HarmonyLib;

namespace GarvaRel.RescueHQ {
internal static class Effects{
/// <summary>
/// Private setters and helpers are bound once as typed delegates; if any lookup returns null, type
/// initialization throws and no method here can run.
/// </summary>
static readonly Action<Simulation,TickTime> ClockSetter=(Action<Simulation,TickTime>)Delegate.CreateDelegate(typeof(Action<Simulation,TickTime>),typeof(Simulation).GetProperty("Time").GetSetMethod(true));
static readonly Action<EMT.Core.Emergencies.Emergency,TickSpan> ResolutionSetter=(Action<EMT.Core.Emergencies.Emergency,TickSpan>)Delegate.CreateDelegate(typeof(Action<EMT.Core.Emergencies.Emergency,TickSpan>),typeof(EMT.Core.Emergencies.Emergency).GetProperty("TicksInResolution").GetSetMethod(true));
static readonly Action<EMT.Core.Emergencies.Emergency,EMT.Core.Emergencies.EmergencyState> StateSetter=(Action<EMT.Core.Emergencies.Emergency,EMT.Core.Emergencies.EmergencyState>)Delegate.CreateDelegate(typeof(Action<EMT.Core.Emergencies.Emergency,EMT.Core.Emergencies.EmergencyState>),typeof(EMT.Core.Emergencies.Emergency).GetProperty("State").GetSetMethod(true));
static readonly Func<int,int> Psychologize=(Func<int,int>)Delegate.CreateDelegate(typeof(Func<int,int>),typeof(EMT.Core.Emergencies.Emergency).GetMethod("PsychologizeSuccessChance",BindingFlags.Static|BindingFlags.NonPublic));
static readonly Action<EMT.Core.Emergencies.Emergency> SuccessAchievement=(Action<EMT.Core.Emergencies.Emergency>)Delegate.CreateDelegate(typeof(Action<EMT.Core.Emergencies.Emergency>),NativeContract.Core.GetType("EMT.Core.AchievementHelpers").GetMethod("OnEmergencySuccess",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic));
/// <summary>
/// Under time-freeze the current time and the day and shift lengths are read through a Raw.Capture
/// watching those fields. nativeNext is replaced by the unchanged current time only if SafeClock
/// accepts it, the capture is still current, World is the same object and the effect is still
/// selected. Otherwise the "time-freeze" lease is dropped and the native time goes through.
/// </summary>
internal static void ApplyClock(Simulation s,TickTime nativeNext){var p=Plugin.Current;if(p==null){ClockSetter(s,nativeNext);return;}lock(p.EffectGate){var v=nativeNext;if(p.Selected("time-freeze",s)){var h=p.World;var rs=new Raw.Capture().Watch(s,"<Time>k__BackingField","<Definitions>k__BackingField");var definitions=Raw.Get(s,"<Definitions>k__BackingField");rs.Watch(definitions,"<TicksPerDay>k__BackingField","<TicksPerShift>k__BackingField","<ShiftTickOffset>k__BackingField");var t=((TickTime)Raw.Get(s,"<Time>k__BackingField")).Ticks;var d=((TickSpan)Raw.Get(definitions,"<TicksPerDay>k__BackingField")).Ticks;var sh=((TickSpan)Raw.Get(definitions,"<TicksPerShift>k__BackingField")).Ticks;var off=((TickSpan)Raw.Get(definitions,"<ShiftTickOffset>k__BackingField")).Ticks;if(SafeClock(t,d,sh,off)&&rs.Current()&&h==p.World&&p.Selected("time-freeze",s))v=new TickTime(t);else p.Leases.Remove("time-freeze");}ClockSetter(s,v);}}
/// <summary>
/// Accepts t only if t-1, t and t+1 share a day index (x/day) and a shift index
/// ((x+shift-offset)/shift) that fits in an int. With day=100, shift=50, offset=10: t=55 gives
/// shift indices 94/50, 95/50 and 96/50, all 1, so it is accepted. t=60 gives 99/50=1 but 100/50=2,
/// so it is rejected. Overflow in the checked sums also returns false.
/// </summary>
internal static bool SafeClock(long t,long day,long shift,long offset){if(t<1|day<=0|shift<=0|offset<0|t==long.MaxValue)return false;try{long a=checked(t-1),b=checked(t+1),c=checked(a+shift-offset)/shift,e=checked(t+shift-offset)/shift,h=checked(b+shift-offset)/shift;if(c<int.MinValue|c>int.MaxValue|e<int.MinValue|e>int.MaxValue|h<int.MinValue|h>int.MaxValue)return false;return a/day==t/day&&t/day==b/day&&c==e&&e==h;}catch(OverflowException){return false;}}
/// <summary>
/// With emergency-instant selected and the emergency's owner record current, the resolution
/// progress is set straight to the definition's full ResolutionTime, but only if that time is
/// non-negative.
/// </summary>
internal static void ApplyResolution(EMT.Core.Emergencies.Emergency e,TickSpan nativeNext){var p=Plugin.Current;if(p==null){ResolutionSetter(e,nativeNext);return;}lock(p.EffectGate){var v=nativeNext;var s=(Simulation)Raw.Get(e,"<Simulation>k__BackingField");if(p.Selected("emergency-instant",s)){var rs=Owner.Emergency(s,e);var def=Raw.Get(e,"<Def>k__BackingField");var final=e.Def.ResolutionTime;if(final.Ticks>=0&&rs!=null&&rs.Current()&&p.Selected("emergency-instant",s))v=final;}ResolutionSetter(e,v);}}
/// <summary>
/// One Random.Next(100) draw is always taken, just as in NativeOutcome, whether or not success is
/// forced. Forcing also needs an owner record and a generator whose exact type is System.Random. A
/// chance of 70 succeeds on draws 0 to 69.
/// </summary>
internal static Event Outcome(EMT.Core.Emergencies.Emergency e){var p=Plugin.Current;if(p==null)return NativeOutcome(e,false);lock(p.EffectGate){var s=(Simulation)Raw.Get(e,"<Simulation>k__BackingField");if(!p.Selected("emergency-success",s))return NativeOutcome(e,false);var rs=Owner.Emergency(s,e);bool scope=rs!=null;int chance=Psychologize(e.SuccessChance);int random=s.Random.Next(100);var force=scope&&s.Random.GetType()==typeof(Random)&&rs.Current()&&p.Selected("emergency-success",s);return CompleteOutcome(e,force||chance>random);}}
static Event NativeOutcome(EMT.Core.Emergencies.Emergency e,bool force){int c=Psychologize(e.SuccessChance),r=((SimulationProvider)e).Simulation.Random.Next(100);return CompleteOutcome(e,force||c>r);}
/// <summary>
/// On success the state is set before the achievement hook runs; each branch returns the done event
/// that matches the state it set.
/// </summary>
static Event CompleteOutcome(EMT.Core.Emergencies.Emergency e,bool success){if(success){StateSetter(e,EMT.Core.Emergencies.EmergencyState.Success);var ev=EMT.Core.Emergencies.EmergencyDoneEvent.Success;SuccessAchievement(e);return ev;}StateSetter(e,EMT.Core.Emergencies.EmergencyState.Failed);return EMT.Core.Emergencies.EmergencyDoneEvent.Failure;}
/// <summary>
/// Matches a call or callvirt whose target is in the native core assembly and has the given
/// metadata token.
/// </summary>
static bool Call(CodeInstruction c,int token)=>(c.opcode==OpCodes.Call||c.opcode==OpCodes.Callvirt)&&c.operand is MethodBase m&&m.Module.Assembly==NativeContract.Core&&m.MetadataToken==token;
/// <summary>
/// The replacement is a static call taking (Simulation, TickTime), the same stack as the instance
/// setter it replaces. Exactly one match is required.
/// </summary>
internal static IEnumerable<CodeInstruction> ClockTranspiler(IEnumerable<CodeInstruction> input){var code=input.Select(x=>new CodeInstruction(x)).ToList();int n=0;foreach(var c in code)if(Call(c,0x6000232)){n++;c.opcode=OpCodes.Call;c.operand=typeof(Effects).GetMethod(nameof(ApplyClock),BindingFlags.Static|BindingFlags.NonPublic);}if(n!=1)throw new InvalidOperationException("Clock setter anchor changed.");return code;}
/// <summary>
/// Exactly two resolution setter calls must exist, and only the first is redirected. The outcome
/// block runs from the ldarg.0 two instructions before the first draw-anchor call up to the
/// ldarg.0/ldloc.3 pair two before the next end-anchor call. It is replaced by ldarg.0, call
/// Outcome, stloc.3, so the kept code after it reads the event from local 3. The labels and blocks
/// of the first removed instruction move to the new ldarg.0. Patching aborts if the range holds
/// exception-block markers or if any outside jump targets a label inside it.
/// </summary>
internal static IEnumerable<CodeInstruction> EmergencyTranspiler(IEnumerable<CodeInstruction> input){var code=input.Select(x=>new CodeInstruction(x)).ToList();int res=code.FindIndex(c=>Call(c,0x6000AA6));if(res<0||code.Count(c=>Call(c,0x6000AA6))!=2)throw new InvalidOperationException("Resolution anchors changed.");code[res].opcode=OpCodes.Call;code[res].operand=typeof(Effects).GetMethod(nameof(ApplyResolution),BindingFlags.Static|BindingFlags.NonPublic);int draw=code.FindIndex(c=>Call(c,0x6000AC8)),h=draw-2;int last=draw<0?-1:code.FindIndex(draw,c=>Call(c,0x6000AC7));int m=last-2;if(draw<2||code[h].opcode!=OpCodes.Ldarg_0||code[m].opcode!=OpCodes.Ldarg_0||code[m+1].opcode!=OpCodes.Ldloc_3||m<=h)throw new InvalidOperationException("Outcome anchors changed.");var labels=new HashSet<Label>();for(int i=h+1;i<m;i++){foreach(var l in code[i].labels)labels.Add(l);if(code[i].blocks.Count>0)throw new InvalidOperationException("Outcome exception boundary changed.");}for(int i=0;i<code.Count;i++)if(i<h||i>=m){if(code[i].operand is Label l&&labels.Contains(l)||code[i].operand is Label[] ls&&ls.Any(labels.Contains))throw new InvalidOperationException("External jump into outcome block.");}var receiver=new CodeInstruction(OpCodes.Ldarg_0);receiver.labels.AddRange(code[h].labels);receiver.blocks.AddRange(code[h].blocks);code.RemoveRange(h,m-h);code.InsertRange(h,new[]{receiver,new CodeInstruction(OpCodes.Call,typeof(Effects).GetMethod(nameof(Outcome),BindingFlags.Static|BindingFlags.NonPublic)),new CodeInstruction(OpCodes.Stloc_3)});return code;}
internal static void Install(Harmony h){NativeContract.Patch(h,NativeContract.Method("EMT.Core.dll",0x600026D),typeof(Effects),null,null,nameof(ClockTranspiler),null);NativeContract.Patch(h,NativeContract.Method("EMT.Core.dll",0x6000AC9),typeof(Effects),null,null,nameof(EmergencyTranspiler),null);}
}}
