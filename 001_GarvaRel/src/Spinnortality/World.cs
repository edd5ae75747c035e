using System;
using System.Reflection;
using UnityEngine;

namespace GarvaRel.Spinnortality{
	/// <summary>
	/// The running game as one observation: its root, its main menu and the root's company, with a
	/// capture of what binds them, so a destroyed root or menu or a replaced company reads as a changed
	/// world.
	/// </summary>
	internal sealed class World{internal globals Root;internal mainMenu Menu;internal object Company;internal Capture Roots;
		/// <summary>
		/// The one live component of type T on a GameObject of that name (any name when null). None or
		/// several give null.
		/// </summary>
		internal static T Find<T>(string name) where T:Component{T found=null;foreach(UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(typeof(T))){T c=(T)o;if(!Raw.Alive(c)||name!=null&&c.gameObject.name!=name)continue;if(found!=null)return null;found=c;}return found;}
		/// <summary>
		/// Null unless exactly one live root and one live menu exist. With report, the outcome goes to
		/// LifecycleDiagnostic (which logs only a change of reason); without it, nothing is logged.
		/// </summary>
		internal static World Take(bool report){string reason;World w=null;try{globals root=Find<globals>(null);mainMenu menu=Find<mainMenu>(null);if(root==null)reason="root";else if(menu==null)reason="menu";else{Capture k=new Capture();k.Field(root,"m_CachedPtr");k.Field(menu,"m_CachedPtr");w=new World{Root=root,Menu=menu,Company=k.Field(root,"_company"),Roots=k};reason="ok";}}catch(Exception x){reason="unreadable-"+x.GetType().Name;}return report?LifecycleDiagnostic.WorldResult(w,reason):w;}
		internal bool Same(World w){return w!=null&&ReferenceEquals(Root,w.Root)&&ReferenceEquals(Menu,w.Menu)&&ReferenceEquals(Company,w.Company);}
	}
	/// <summary>
	/// Runs the game's own method for a verified token in place of a replaced call site. The call goes
	/// through the method's installed patches, and an exception of the method reaches the caller as
	/// itself, as from the original call.
	/// </summary>
	internal static class ActionOwner{internal static void Call(int token,object target,object[] args){try{NativeContract.Method(token).Invoke(target,args);}catch(TargetInvocationException x){throw x.InnerException;}}}
}
