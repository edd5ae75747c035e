/*
 * Tracks weapon-automation entries by nonce under one lock, with at most one current entry and one
 * latest entry. Select creates (NEW) or re-arms (REARM) an entry, and ends whatever entry it
 * displaces. Begin moves the ready current entry to pending with a fresh attempt id. Positive
 * returns it to ready only for that same id. End, Off, StopAll and Disarm mark entries terminal
 * and drop them from current and latest. Terminal entries stay in the dictionary, so they still
 * count toward the 256-entry cap that Select and Status check.
 */
using System;
using System.Collections.Generic;
using GarvaRel.Access;
namespace Lanrenix.Rdr2
{
 sealed class Rdr2WeaponLedger {
  readonly object gate=new object();
  readonly Dictionary<string,Entry> entries=new Dictionary<string,Entry>(StringComparer.Ordinal);
  Entry current,latest;long attempt;
  /// <summary>
  /// NEW rejects a duplicate nonce or a full ledger and supersedes the previous latest entry. REARM
  /// needs no current entry and an entry that is ready and still the latest. Any other mode returns
  /// null. Whichever path runs, a different current entry is ended before the chosen one becomes
  /// current.
  /// </summary>
  internal Entry Select(string nonce,string mode){lock(gate){if(!Rdr2PauseResume.Nonce(nonce))return null;Entry wanted;if(mode=="NEW"){if(entries.ContainsKey(nonce)||entries.Count>=256)return null;if(latest!=null)EndLocked(latest,"superseded");wanted=new Entry(nonce);entries.Add(nonce,wanted);latest=wanted;}else if(mode=="REARM"){if(current!=null||!entries.TryGetValue(nonce,out wanted)||wanted.State!="ready"||latest!=wanted)return null;}else return null;if(current!=null&&!ReferenceEquals(current,wanted))EndLocked(current,"superseded");current=wanted;return wanted;}}
  internal bool Current(Entry e){lock(gate)return e!=null&&ReferenceEquals(current,e)&&e.State!="terminal";}
  /// <summary>
  /// Checks run in order, and pure is called last, inside the lock. The consumed callback runs only
  /// after the entry is pending with its new attempt id. The checked increment throws on overflow
  /// rather than reusing ids.
  /// </summary>
  internal bool Begin(Entry e,Func<bool> pure,Action consumed,out long id){lock(gate){id=0;if(e==null||!ReferenceEquals(current,e)||e.State!="ready"||!pure())return false;id=checked(++attempt);e.Attempt=id;e.State="pending";e.Code="pending";consumed();return true;}}
  /// <summary>
  /// Requiring the matching attempt id stops a result from an older Begin from making the entry
  /// ready again.
  /// </summary>
  internal bool Positive(Entry e,long id,Func<bool> pure){lock(gate){if(e==null||!ReferenceEquals(current,e)||e.State!="pending"||e.Attempt!=id||!pure())return false;e.State="ready";e.Code="monitoring";return true;}}
  /// <summary>
  /// Callers must already hold gate. Clearing current and latest here is what lets a later NEW or
  /// REARM proceed.
  /// </summary>
  void EndLocked(Entry e,string code,string detail=""){e.State="terminal";e.Code=code;e.Detail=detail;if(ReferenceEquals(current,e))current=null;if(ReferenceEquals(latest,e))latest=null;}
  internal void End(Entry e,string code,string detail=""){lock(gate)if(e!=null)EndLocked(e,code,detail);}
  internal void Off(string nonce){lock(gate){Entry e;if(entries.TryGetValue(nonce,out e))EndLocked(e,"off");}}
  internal void StopAll(){lock(gate){foreach(var e in entries.Values)if(e.State!="terminal")EndLocked(e,"user_stop");current=null;}}
  /// <summary>
  /// Only a pending current entry is ended; a ready one stays ready but stops being current.
  /// </summary>
  internal void Disarm(){lock(gate){if(current!=null&&current.State=="pending")EndLocked(current,"outcome_unknown_no_retry");current=null;}}
  /// <summary>
  /// An empty nonce falls back to the current entry; with none, a default status is returned. An
  /// unknown nonce reports ledger_full when the cap is reached, so a NEW rejected for that reason
  /// can be told apart.
  /// </summary>
  internal Rdr2WeaponStatus Status(string nonce){lock(gate){if(string.IsNullOrEmpty(nonce))nonce=current?.Nonce??"";if(nonce=="")return new Rdr2WeaponStatus();Entry e;if(!entries.TryGetValue(nonce,out e))return new Rdr2WeaponStatus{Nonce=nonce,State="unknown",Code=entries.Count>=256?"ledger_full":"unknown_nonce"};return new Rdr2WeaponStatus{Nonce=nonce,State=e.State,Code=e.Code,Detail=e.Detail};}}
  internal sealed class Entry{internal readonly string Nonce;internal long Attempt;internal string State="ready",Code="waiting",Detail="";internal Entry(string nonce){Nonce=nonce;}}
 }
}
