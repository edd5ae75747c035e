using System;
using GarvaRel.Modules;
using HarmonyLib;

namespace Lanrenix.Universim {
	/// <summary>
	/// The god points action: adds faith to the proved world's faith value. No lasting toggle is
	/// known for this game, so there is none to select, install, list or clear.
	/// </summary>
	static class Effects {
		internal const int FaithValue=67115319;
		internal const double MaxAdd=100000,MaxFaith=1000000000;
		internal static readonly string[] Ids={"god-points-add"};
		internal static string[] Active(){return new string[0];}
		internal static void Clear(){}
		internal static void Install(Harmony h){}
		internal static void Select(Request request,OwnerProof owner){throw new ArgumentException("Unknown Universim toggle");}
		/// <summary>
		/// Add a whole amount of 1 to MaxAdd; the result must stay within MaxFaith. The value is
		/// written only while the proof is current and is read back bit for bit; the increase seen is
		/// the result.
		/// </summary>
		internal static double AddGodPoints(Request request,OwnerProof owner){
			if(request.Id!=Ids[0]||request.Operation!="Add")throw new ArgumentException("Unknown Universim action");
			if(double.IsNaN(request.Amount)||request.Amount<1||request.Amount>MaxAdd||request.Amount!=Math.Floor(request.Amount))throw new ArgumentException("Whole god points from 1 to "+MaxAdd);
			if(!owner.Current())throw new InvalidOperationException("Stale Universim world");
			float before=Raw.Float(owner.Faith,FaithValue);
			float after=(float)EngineBridge.Change(before,request,0,MaxFaith);
			if(!Raw.Finite(after)||after<=before)throw new ArgumentException("Amount does not change faith");
			Raw.Field(FaithValue).SetValue(owner.Faith,after);
			float stored=Raw.Float(owner.Faith,FaithValue);
			if(BitConverter.ToInt32(BitConverter.GetBytes(stored),0)!=BitConverter.ToInt32(BitConverter.GetBytes(after),0))throw new InvalidOperationException("Faith write not confirmed; do not retry");
			return stored-before;
		}
	}
}
