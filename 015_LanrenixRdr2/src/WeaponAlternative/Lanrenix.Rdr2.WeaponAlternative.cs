/*
 * ActualApi implements the reload and reserve interfaces by forwarding each call to an RDR2
 * native. Methods taking a WeaponGuid spread its four uint parts over four 64-bit slots of a stack
 * buffer. GUIDs returned by natives are read back by truncating each slot to uint. WeaponGuid
 * equality compares all four parts. HandNotReady gives DirtyReload a distinct exception type that
 * it handles by waiting or stopping depending on whether a permit was consumed, and ReloadOutcome
 * is a plain result holder.
 */
using System;
using System.Security.Cryptography;
using GarvaRel.Access;
namespace Lanrenix.Rdr2.WeaponAlternative
{
public struct WeaponGuid:IEquatable<WeaponGuid>{public uint A,B,C,D;public bool Equals(WeaponGuid b){return A==b.A&&B==b.B&&C==b.C&&D==b.D;}}
public sealed class ActualApi:ICurrentReloadNative,ICurrentReserveNative{
 public bool Holstered(int ped){return RDR2.Native.WEAPON._IS_PED_CURRENT_WEAPON_HOLSTERED(ped);}
 public bool Reloading(int ped){return RDR2.Native.PED.IS_PED_RELOADING(ped);}
 /// <summary>
 /// The buffer is zeroed first so slots the native does not write read as 0. The guid is filled in
 /// even when the native reports failure.
 /// </summary>
 public unsafe bool HandGuid(int ped,int hand,out WeaponGuid guid){ulong* raw=stackalloc ulong[4];for(int i=0;i<4;i++)raw[i]=0;bool ok=RDR2.Native.WEAPON.GET_PED_WEAPON_GUID_AT_ATTACH_POINT(ped,hand,raw);guid=new WeaponGuid{A=(uint)raw[0],B=(uint)raw[1],C=(uint)raw[2],D=(uint)raw[3]};return ok;}
 /// <summary>
 /// Builds the same layout as the ulong[4] buffers, with four 8-byte slots each holding one uint
 /// part widened to 64 bits.
 /// </summary>
 public unsafe bool GuidValid(WeaponGuid guid){byte* p=stackalloc byte[32];*(ulong*)p=guid.A;*(ulong*)(p+8)=guid.B;*(ulong*)(p+16)=guid.C;*(ulong*)(p+24)=guid.D;return RDR2.Native.INVENTORY._INVENTORY_IS_GUID_VALID((ulong*)p);}
 public int WeaponObject(int ped,int hand){return RDR2.Native.WEAPON.GET_CURRENT_PED_WEAPON_ENTITY_INDEX(ped,hand);}
 public bool Exists(int entity){return RDR2.Native.ENTITY.DOES_ENTITY_EXIST(entity);}
 public unsafe uint AmmoType(int ped,WeaponGuid guid){ulong* raw=stackalloc ulong[4];raw[0]=guid.A;raw[1]=guid.B;raw[2]=guid.C;raw[3]=guid.D;return RDR2.Native.WEAPON._GET_CURRENT_AMMO_TYPE_FROM_GUID(ped,raw);}
 /// <summary>
 /// Count defaults to 0 through the local, and it is returned even when ok is false.
 /// </summary>
 public unsafe bool Clip(int ped,WeaponGuid guid,out int count){ulong* raw=stackalloc ulong[4];raw[0]=guid.A;raw[1]=guid.B;raw[2]=guid.C;raw[3]=guid.D;int value=0;bool ok=RDR2.Native.WEAPON._GET_AMMO_IN_CLIP_BY_INVENTORY_UID(ped,&value,raw);count=value;return ok;}
 public void RefillCurrent(int ped){RDR2.Native.WEAPON._REFILL_AMMO_IN_CURRENT_PED_WEAPON(ped);}
 public int InventoryId(int ped){return RDR2.Native.INVENTORY._INVENTORY_GET_INVENTORY_ID_FROM_PED(ped);}
 /// <summary>
 /// The 13-slot item buffer is zeroed. Slots 0 to 3 are read back as the returned GUID and slot 4
 /// as the weapon value, whether or not the call succeeded.
 /// </summary>
 public unsafe bool InventoryItem(int inventory,WeaponGuid guid,out WeaponGuid returned,out uint weapon){ulong* raw=stackalloc ulong[4];raw[0]=guid.A;raw[1]=guid.B;raw[2]=guid.C;raw[3]=guid.D;ulong* item=stackalloc ulong[13];for(int i=0;i<13;i++)item[i]=0;bool ok=RDR2.Native.INVENTORY.INVENTORY_GET_INVENTORY_ITEM(inventory,raw,item,false);returned=new WeaponGuid{A=(uint)item[0],B=(uint)item[1],C=(uint)item[2],D=(uint)item[3]};weapon=(uint)item[4];return ok;}
 public bool WeaponValid(uint weapon){return RDR2.Native.WEAPON.IS_WEAPON_VALID(weapon);}
 public bool Gun(uint weapon){return RDR2.Native.WEAPON.IS_WEAPON_A_GUN(weapon);}
 public bool HasWeapon(int ped,uint weapon){return RDR2.Native.WEAPON.HAS_PED_GOT_WEAPON(ped,weapon,0,false);}
 public uint AmmoType(int ped,uint weapon){return RDR2.Native.WEAPON.GET_PED_AMMO_TYPE_FROM_WEAPON(ped,weapon);}
 public int AmmoTotal(int ped,uint type){return RDR2.Native.WEAPON.GET_PED_AMMO_BY_TYPE(ped,type);}
 /// <summary>
 /// As with Clip, count is 0 unless the native writes the local.
 /// </summary>
 public unsafe bool MaxAmmo(int ped,uint weapon,out int count){int value=0;bool ok=RDR2.Native.WEAPON.GET_MAX_AMMO(ped,&value,weapon);count=value;return ok;}
 public void SetAmmoTotal(int ped,uint type,int count){RDR2.Native.WEAPON.SET_PED_AMMO_BY_TYPE(ped,type,count);}
}
/// <summary>
/// Deriving from IOException keeps it an ordinary exception elsewhere; only DirtyReload's dedicated
/// catch treats it differently.
/// </summary>
internal sealed class HandNotReady:System.IO.IOException{public HandNotReady(string reason):base(reason){}}
public sealed class ReloadOutcome{public bool AcceptedCall,Consumed;public string Code="",Detail="";}
}
