using System;
namespace Lanrenix.Rdr2.WeaponAlternative
{
/// <summary>
/// The current-weapon natives DirtyReload and InstantReload use. Rdr2SdkNative and ActualApi implement them.
/// </summary>
public interface ICurrentReloadNative{
 bool Holstered(int ped);bool Reloading(int ped);bool HandGuid(int ped,int hand,out WeaponGuid guid);bool GuidValid(WeaponGuid guid);
 int WeaponObject(int ped,int hand);bool Exists(int entity);uint AmmoType(int ped,WeaponGuid guid);bool Clip(int ped,WeaponGuid guid,out int count);
 int InventoryId(int ped);bool InventoryItem(int inventory,WeaponGuid guid,out WeaponGuid returned,out uint weapon);bool WeaponValid(uint weapon);bool Gun(uint weapon);
 bool HasWeapon(int ped,uint weapon);uint AmmoType(int ped,uint weapon);int AmmoTotal(int ped,uint type);bool MaxAmmo(int ped,uint weapon,out int count);void RefillCurrent(int ped);
}
public interface ICurrentReserveNative{void SetAmmoTotal(int ped,uint type,int count);}
/// <summary>
/// One fresh attempt of a sweep: the ped it captured, whether its scope is still the current one, the
/// own-story check, and the one-time consume before any effect.
/// </summary>
public interface IReloadContext{int CapturedPed{get;}bool PureCurrent{get;}void DemandOwnStory();bool TryConsume(Action consumed);}
public interface IReloadCompletion{bool PositiveReadback();}
/// <summary>
/// Reads the weapon in the ped's primary hand (attach point 0): its GUID, inventory item, ammo type, clip
/// and reserve. A hand that is holstered, reloading, empty or inconsistent throws HandNotReady. Observation
/// tells the step the last read reached.
/// </summary>
public sealed class InstantReload{
 public struct Hand{
  public WeaponGuid Guid;public uint Weapon,Type;public int Count,Total,Maximum;public bool HasReserve;
  public bool SameSource(Hand b){return Guid.Equals(b.Guid)&&Weapon==b.Weapon&&Type==b.Type;}
  public bool Same(Hand b){return SameSource(b)&&Count==b.Count&&Total==b.Total&&Maximum==b.Maximum&&HasReserve==b.HasReserve;}
 }
 const int PrimaryHand=0;
 readonly ICurrentReloadNative native;string observation="";
 public InstantReload(ICurrentReloadNative native){this.native=native??throw new ArgumentNullException("native");}
 public string Observation{get{return observation;}}
 public void ResetObservation(){observation="";}
 void Step(string step){observation="read="+step+";";}
 public Hand Read(int ped){
  Step("holster");if(native.Holstered(ped))throw new HandNotReady("Waffe geholstert.");
  Step("reload");if(native.Reloading(ped))throw new HandNotReady("Nachladen läuft.");
  Step("guid");WeaponGuid guid;if(!native.HandGuid(ped,PrimaryHand,out guid)||!native.GuidValid(guid))throw new HandNotReady("Keine aktuelle Handwaffe.");
  Step("object");int held=native.WeaponObject(ped,PrimaryHand);if(held<=0||!native.Exists(held))throw new HandNotReady("Handwaffe nicht vorhanden.");
  // The inventory item behind the GUID must name that same GUID and a gun the ped owns.
  Step("item");WeaponGuid returned;uint weapon;if(!native.InventoryItem(native.InventoryId(ped),guid,out returned,out weapon)||!returned.Equals(guid))throw new HandNotReady("Inventareintrag der Handwaffe fehlt.");
  Step("weapon");if(!native.WeaponValid(weapon)||!native.Gun(weapon)||!native.HasWeapon(ped,weapon))throw new HandNotReady("Handwaffe ist keine eigene Schusswaffe.");
  Step("type");uint type=native.AmmoType(ped,guid);if(type==0||type!=native.AmmoType(ped,weapon))throw new HandNotReady("Munitionstyp uneindeutig.");
  Step("clip");int count;if(!native.Clip(ped,guid,out count)||count<0)throw new HandNotReady("Clipwert nicht lesbar.");
  Step("reserve");int maximum;bool reserve=native.MaxAmmo(ped,weapon,out maximum)&&maximum>0;
  Hand hand=new Hand{Guid=guid,Weapon=weapon,Type=type,Count=count,Total=native.AmmoTotal(ped,type),Maximum=reserve?maximum:0,HasReserve=reserve};
  Step("ready");return hand;
 }
}
}
