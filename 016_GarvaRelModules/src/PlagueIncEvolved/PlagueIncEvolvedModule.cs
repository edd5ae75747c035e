/*
 * Collects a game's DNA bubbles one at a time through caller-supplied delegates and counts the
 * collections the game confirms. Collect takes a first snapshot from observe, pins the object
 * references and epoch it shows, and copies each eligible, unspent icon into a candidate list. For
 * each candidate it re-observes through Fresh, which calls demand around each observe and throws
 * if any pinned reference or the epoch changed. It then checks the icon and the DNA budget, calls
 * consume and then native, and verifies the DNA gain and the three replay events. Any mismatch
 * throws instead of retrying.
 */
using System; using System.Collections.Generic;
namespace GarvaRel.Modules.PlagueIncEvolved {
 internal sealed class DnaIcon { internal object Icon; internal object View; internal object Country; internal int Id; internal bool Eligible; }
 internal sealed class DnaEvent { internal string Kind; internal int Id; internal int Disease; internal int Turn; internal int EventTurn; }
 internal sealed class DnaSource { internal object Game; internal object World; internal object Player; internal object Disease; internal object Data; internal object Network; internal object Replay; internal object Icons; internal object Views; internal long Epoch; internal bool Ready; internal int Dna; internal int Total; internal int DiseaseId; internal int Turn; internal int EventTurn; internal int ReplayCount; internal int Gain; internal float Multiplier; internal DnaIcon[] Entries=new DnaIcon[0]; internal object[] Active=new object[0]; internal DnaEvent[] Tail=new DnaEvent[0]; }
 internal static class DnaAction {
 internal static int Collect(Func<DnaSource> observe,Func<DnaIcon,bool> spent,Action<DnaIcon> consume,Func<DnaIcon,bool> native,Action demand) {
DnaSource start=observe();if(start==null)throw new InvalidOperationException("Current own Classic game required.");
object game=start.Game,world=start.World,player=start.Player,disease=start.Disease,data=start.Data,network=start.Network,replay=start.Replay,icons=start.Icons,views=start.Views;long epoch=start.Epoch;
// Same requires a non-null reference, so a null object in the first snapshot makes every Fresh
// call fail.
Func<DnaSource> Fresh=delegate{demand();DnaSource s=observe();demand();if(s==null||!s.Ready||!Same(game,s.Game)||!Same(world,s.World)||!Same(player,s.Player)||!Same(disease,s.Disease)||!Same(data,s.Data)||!Same(network,s.Network)||!Same(replay,s.Replay)||!Same(icons,s.Icons)||!Same(views,s.Views)||s.Epoch!=epoch)throw new InvalidOperationException("Current own game changed.");return s;};
// The start snapshot is never tested for Ready, so this first Fresh stops the call before any
// click if the game is not ready or has already changed.
Fresh();
// Candidates are copies, so the saved Id, View and Country cannot change through later edits to
// the source entries. Two entries with the same icon reference or Id make the whole call fail.
List<DnaIcon> candidates=new List<DnaIcon>();foreach(DnaIcon e in start.Entries){if(e!=null&&e.Eligible&&!spent(e)){if(e.Icon==null||e.View==null||e.Country==null)throw new InvalidOperationException("Incomplete native icon.");
foreach(DnaIcon old in candidates)if(old.Icon==e.Icon||old.Id==e.Id)throw new InvalidOperationException("Ambiguous native icon.");
candidates.Add(new DnaIcon{Icon=e.Icon,View=e.View,Country=e.Country,Id=e.Id,Eligible=e.Eligible});}}
if(candidates.Count==0)throw new InvalidOperationException("No current clickable own orange DNA bubble.");
// Sanity bound on the number of bubbles handled in one call.
if(candidates.Count>256)throw new InvalidOperationException("Too many current DNA bubbles.");
// Each candidate is found again by icon reference in a new snapshot, and two matching entries
// throw.
int attempts=0;foreach(DnaIcon owned in candidates){DnaSource before=Fresh();DnaIcon icon=null;foreach(DnaIcon entry in before.Entries)if(entry!=null&&entry.Icon==owned.Icon){if(icon!=null)throw new InvalidOperationException("Ambiguous current icon.");icon=entry;}
if(icon==null||!icon.Eligible||spent(icon)||icon.Id!=owned.Id||!Same(icon.View,owned.View)||!Same(icon.Country,owned.Country)||!Has(before.Active,owned.Icon))throw new InvalidOperationException("Original icon changed.");
int dna=before.Dna;int total=before.Total;int replays=before.ReplayCount;int turn=before.Turn;int eventTurn=before.EventTurn;int diseaseId=before.DiseaseId;
// product is the most DNA one bubble may add. With Gain 3 and Multiplier 1.5 it is (7+3)*1.5 = 15,
// and with Gain -7 the Math.Max floor makes it 1.
int gain=before.Gain;float multiplier=before.Multiplier;float product=Math.Max(1f,(7f+before.Gain)*before.Multiplier);
// Independent guard against an invalid native budget/overflow.
if(float.IsNaN(before.Multiplier)||float.IsInfinity(before.Multiplier)||before.Multiplier<=0||float.IsNaN(product)||float.IsInfinity(product)||product>=int.MaxValue||before.Dna<0||before.Total<0)throw new InvalidOperationException("Native DNA budget invalid.");
// needed is product rounded up, for example 15.2 becomes 16. These checks keep Dna + needed and
// Total + needed within int.MaxValue.
long needed=(long)Math.Ceiling(product);if(before.Dna>int.MaxValue-needed||before.Total>int.MaxValue-needed)throw new InvalidOperationException("Native DNA budget overflow.");
// A third snapshot must repeat the values read above exactly, with the float multiplier compared
// by ==.
DnaSource exact=Fresh();if(exact.Dna!=dna||exact.Total!=total||exact.Gain!=gain||exact.Multiplier!=multiplier||exact.Turn!=turn||exact.EventTurn!=eventTurn||exact.ReplayCount!=replays)throw new InvalidOperationException("Native values changed before click.");
icon=null;foreach(DnaIcon entry in exact.Entries){if(entry!=null&&entry.Icon==owned.Icon){if(icon!=null)throw new InvalidOperationException("Ambiguous last icon.");icon=entry;}}
if(icon==null||!icon.Eligible||icon.Id!=owned.Id||!Same(icon.View,owned.View)||!Same(icon.Country,owned.Country)||!Has(exact.Active,owned.Icon))throw new InvalidOperationException("Icon changed at last probe.");
// consume is called before native, so its effect remains even if native returns false or a later
// check throws.
consume(icon);demand();
if(!native(icon))throw new InvalidOperationException("Native click refused; never repeat automatically.");
DnaSource after=Fresh();long diff=(long)after.Dna-dna;
// A confirmed collection raises Dna by 1 to needed, raises Total by the same amount, removes the
// icon from Active and adds exactly three replay entries. With needed 16 and Dna going from 40 to
// 55, diff is 15 and passes.
if(diff<1||diff>needed||(long)after.Total-total!=diff||Has(after.Active,owned.Icon)||after.ReplayCount!=replays+3||after.Tail.Length!=3)throw new InvalidOperationException("Native collection result unconfirmed; never repeat.");
string[] kinds=new string[]{"evo","dna","press"};
// The tail must be evo, dna and press in that order. The first two carry the gained amount as Id,
// the press carries the bubble Id, and all match the disease and turns read before the click.
for(int i=0;i<3;i++){DnaEvent e=after.Tail[i];if(e==null||e.Kind!=kinds[i]||((i==2)?(e.Id!=owned.Id):(e.Id!=(int)diff))||e.Disease!=diseaseId||e.Turn!=turn||e.EventTurn!=eventTurn)throw new InvalidOperationException("Native replay result unconfirmed.");}
// Only passes that clear every check are counted, and any throw abandons the remaining candidates.
attempts++;
} return attempts;}
/// <summary>
/// Has compares by reference only, so an equal but distinct object is not found.
/// </summary>
static bool Same(object a,object b){return a!=null&&object.ReferenceEquals(a,b);} static bool Has(object[] values,object value){foreach(object v in values)if(object.ReferenceEquals(v,value))return true;return false;}
}
}
