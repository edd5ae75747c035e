using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;

namespace Lanrenix.Universim {
	/// <summary>
	/// Reads of the game by metadata token (fields and methods of the game module, whose file hash
	/// Verify pins) and, for the few members the code names, by name. A missing member, a read of
	/// the wrong type or a field of another type throws, so a changed world fails closed.
	/// </summary>
	static class Raw {
		const BindingFlags All=BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly;
		internal static FieldInfo Field(int token){return NativeContract.Game.ManifestModule.ResolveField(token);}
		internal static object Static(int token){return Field(token).GetValue(null);}
		/// <summary>The one live Unity object of the named game type, else null.</summary>
		internal static object Singleton(string type){Type t=NativeContract.Game.GetType(type,true);if(!typeof(UnityEngine.Object).IsAssignableFrom(t))return null;UnityEngine.Object[] found=UnityEngine.Object.FindObjectsOfType(t);return found.Length==1?found[0]:null;}
		internal static object Get(object owner,int token){return owner==null?null:Field(token).GetValue(owner);}
		internal static int Int(object owner,int token){return Convert.ToInt32(Get(owner,token),CultureInfo.InvariantCulture);}
		internal static bool Bool(object owner,int token){return (bool)Get(owner,token);}
		internal static float Float(object owner,int token){return Convert.ToSingle(Get(owner,token),CultureInfo.InvariantCulture);}
		internal static FieldInfo NamedField(Type type,string name){for(Type t=type;t!=null;t=t.BaseType){FieldInfo f=t.GetField(name,All);if(f!=null)return f;}throw new MissingFieldException(type.FullName,name);}
		/// <summary>A field of that name, else a property; null for a null owner.</summary>
		internal static object Named(object owner,string name){
			if(owner==null)return null;
			for(Type t=owner.GetType();t!=null;t=t.BaseType){FieldInfo f=t.GetField(name,All);if(f!=null)return f.GetValue(owner);PropertyInfo p=t.GetProperty(name,All);if(p!=null&&p.GetIndexParameters().Length==0)return p.GetValue(owner,null);}
			throw new MissingMemberException(owner.GetType().FullName,name);
		}
		/// <summary>Calls the bound game method (its IL checked by Bind).</summary>
		internal static object Call(int token,object target,params object[] args){try{return NativeContract.Method(token).Invoke(target,args);}catch(TargetInvocationException e){throw e.InnerException??e;}}
		/// <summary>Strings are the same when equal; anything else only when it is the same object.</summary>
		internal static bool Same(object a,object b){return a is string||b is string?string.Equals(a as string,b as string,StringComparison.Ordinal):ReferenceEquals(a,b);}
		internal static bool Finite(float v){return !float.IsNaN(v)&&!float.IsInfinity(v);}
		/// <summary>
		/// What a proof read: fields (with their values), collections (with their items) and
		/// registry entries. Current is true while every one of them would read the same now: a
		/// value type equal, anything else the same object.
		/// </summary>
		internal sealed class Capture {
			readonly List<KeyValuePair<object,FieldInfo>> fields=new List<KeyValuePair<object,FieldInfo>>();
			readonly List<object> values=new List<object>();
			readonly List<KeyValuePair<object,object[]>> collections=new List<KeyValuePair<object,object[]>>();
			static bool Equal(object a,object b){return a!=null&&a.GetType().IsValueType?a.Equals(b):ReferenceEquals(a,b);}
			internal void Add(object owner,params int[] tokens){foreach(int token in tokens)Add(owner,Field(token));}
			internal void Add(object owner,FieldInfo field){if(field==null)throw new MissingFieldException("capture");fields.Add(new KeyValuePair<object,FieldInfo>(owner,field));values.Add(field.GetValue(field.IsStatic?null:owner));}
			static object[] Items(IEnumerable items){List<object> list=new List<object>();foreach(object x in items)list.Add(x);return list.ToArray();}
			object[] Track(object collection){IEnumerable items=collection as IEnumerable;if(items==null)throw new InvalidOperationException("Collection unreadable");object[] snapshot=Items(items);collections.Add(new KeyValuePair<object,object[]>(collection,snapshot));return snapshot;}
			internal object[] List(object list){return Track(list);}
			/// <summary>The dictionary's values; its keys come out in keys.</summary>
			internal IEnumerable Dictionary(object dictionary,out object[] keys){IDictionary d=dictionary as IDictionary;if(d==null)throw new InvalidOperationException("Dictionary unreadable");Track(d.Keys);keys=Items(d.Keys);return Track(d.Values);}
			/// <summary>The registry maps id to exactly this object.</summary>
			internal void Registry(object registry,int id,object item){IDictionary d=registry as IDictionary;if(d==null||!d.Contains(id)||!ReferenceEquals(d[id],item))throw new InvalidOperationException("Registry entry changed");Track(d.Keys);Track(d.Values);}
			/// <summary>The item is in the list exactly once.</summary>
			internal void UniqueList(object list,object item){int count=0;foreach(object x in Track(list))if(ReferenceEquals(x,item))count++;if(count!=1)throw new InvalidOperationException("List membership changed");}
			/// <summary>Every instance field of the object.</summary>
			internal void All(object value){if(value==null)throw new InvalidOperationException("Capture of null");for(Type t=value.GetType();t!=null;t=t.BaseType)foreach(FieldInfo f in t.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly))Add(value,f);}
			internal bool Current(){
				for(int i=0;i<fields.Count;i++){FieldInfo f=fields[i].Value;if(!Equal(values[i],f.GetValue(f.IsStatic?null:fields[i].Key)))return false;}
				foreach(KeyValuePair<object,object[]> c in collections){object[] now=Items((IEnumerable)c.Key);if(now.Length!=c.Value.Length)return false;for(int i=0;i<now.Length;i++)if(!Equal(now[i],c.Value[i]))return false;}
				return true;
			}
		}
	}
	/// <summary>Offsets of the original IL, one per instruction, for transpilers that anchor at an offset.</summary>
	static class Joints {
		internal static int[] OriginalOffsets(MethodBase method){
			Dictionary<short,OpCode> codes=new Dictionary<short,OpCode>();foreach(FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public|BindingFlags.Static)){OpCode o=(OpCode)f.GetValue(null);codes[o.Value]=o;}
			byte[] il=method.GetMethodBody().GetILAsByteArray();List<int> starts=new List<int>();
			for(int p=0;p<il.Length;){starts.Add(p);short v=il[p++];if(v==0xfe)v=(short)(0xfe00|il[p++]);OpCode op=codes[v];
				switch(op.OperandType){case OperandType.InlineNone:break;case OperandType.ShortInlineBrTarget:case OperandType.ShortInlineI:case OperandType.ShortInlineVar:p+=1;break;case OperandType.InlineVar:p+=2;break;case OperandType.InlineI8:case OperandType.InlineR:p+=8;break;case OperandType.InlineSwitch:p+=4+4*BitConverter.ToInt32(il,p);break;default:p+=4;break;}}
			return starts.ToArray();
		}
	}
}
