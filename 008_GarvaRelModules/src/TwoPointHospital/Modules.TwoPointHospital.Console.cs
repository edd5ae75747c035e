/*
 * Changes the game's cash through a native callback only while the observed sandbox state stays
 * the same one seen at the start. Apply checks the amount and operation, snapshots the object
 * references and epoch, computes the target in long arithmetic, and rechecks the balance before
 * and after the native call.
 */
using System;

namespace GarvaRel.Modules.TwoPointHospital {
internal sealed class CashSource{internal object App,Level,Mode,Finance,Settings;internal long Epoch;internal bool Ready;internal int Balance;}
internal static class CashAction{
 internal static int Apply(double amount,string operation,Func<CashSource> observe,Action<int> native,Action demand){
  if(double.IsNaN(amount)||double.IsInfinity(amount)||amount!=Math.Truncate(amount)||amount<0||amount>1000000000)throw new ArgumentException("Integer 0..1000000000 required.");
  if(operation!="Set"&&operation!="Add"&&operation!="Subtract")throw new ArgumentException("Unknown number operation.");
  var first=observe(); if(first==null)throw new InvalidOperationException("Current Sandbox required.");
  var app=first.App;var level=first.Level;var mode=first.Mode;var finance=first.Finance;var settings=first.Settings;var epoch=first.Epoch;
  // Every check runs demand first, then requires Ready and the same references and epoch as the
  // snapshot.
  Func<CashSource> validate=delegate(){demand();var cur=observe();if(cur==null||!cur.Ready||app==null||level==null||mode==null||finance==null||settings==null||app!=cur.App||level!=cur.Level||mode!=cur.Mode||finance!=cur.Finance||settings!=cur.Settings||epoch!=cur.Epoch)throw new InvalidOperationException("Sandbox source changed.");return cur;};
  // Long arithmetic keeps Add from overflowing: 999999999 plus 1000000000 gives 1999999999, which
  // the range check then rejects.
  var balance=validate().Balance;long target=operation=="Set"?(long)amount:operation=="Add"?(long)balance+(long)amount:(long)balance-(long)amount;
  if(target<0||target>1000000000)throw new ArgumentException("Target outside supported range.");
  long delta=target-balance;if(delta<Int32.MinValue||delta>Int32.MaxValue)throw new ArgumentException("Native delta overflow.");
  if(validate().Balance!=balance)throw new InvalidOperationException("Cash changed before command.");
  // When the target equals the balance no call is made, and the final check still confirms the
  // balance.
  if(target!=balance)native((int)delta);
  if(validate().Balance!=(int)target)throw new InvalidOperationException("Native result unconfirmed; never repeat automatically.");
  return (int)target;
 }
}
}
