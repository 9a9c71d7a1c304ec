/*
 * Wraps one static ReportVariable<T> field of bool, int, float or string behind a non-generic
 * object, so Watcher can keep all report variables in one list. The constructor works out the
 * value kind, creates the field's instance if it is still null, and stores a typed reference in
 * the matching slot. The Dirty property and SerializeTo switch on that kind. Serializing copies
 * the current value into a Serialized record and clears the dirty flag, so each change is reported
 * once.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Melvezo
{
	/// <summary>
	/// Class representing Report Variable which is bounded in DevVariableManager
	/// </summary>
	public class ReportVariable
	{
		/// <summary>
		/// Structure of ReportVariable for serialization.
		/// </summary>
		public class Serialized
		{
			/// <summary>
			/// SerializeTo writes FullName, Type and only the value field that matches Type.
			/// </summary>
			public string FullName;
			public VarType Type;
			public bool BoolValue;
			public int IntValue;
			public float FloatValue;
			public string StringValue;
		}

		public enum VarType
		{
			Bool,
			Int,
			Float,
			String
		}

		public string Name;
		public string FullName;
		public VarType Type;

		public ReportVariable<bool> BoolVar;
		public ReportVariable<int> IntVar;
		public ReportVariable<float> FloatVar;
		public ReportVariable<string> StringVar;

		/// <summary>
		/// Works only for static fields, because the value is read and written with a null target.
		/// </summary>
		public ReportVariable( FieldInfo fieldInfo, string groupName )
		{
			Name = fieldInfo.Name;
			FullName = groupName + "." + fieldInfo.Name;
			// ToVarType throws for anything other than the four ReportVariable<T> types, so
			// callers check IsReportableType first, as Watcher does.
			Type = ToVarType( fieldInfo.FieldType );

			object rawVar = fieldInfo.GetValue( null );
			// A null field gets a new instance written back into it, so game code and this wrapper
			// share one object. A new instance starts dirty and is sent on the next report.
			if( rawVar == null )
			{
				switch( Type )
				{
					case VarType.Bool: rawVar = new ReportVariable<bool>(); break;
					case VarType.Int: rawVar = new ReportVariable<int>(); break;
					case VarType.Float: rawVar = new ReportVariable<float>(); break;
					case VarType.String: rawVar = new ReportVariable<string>(); break;
				}

				fieldInfo.SetValue( null, rawVar );
			}

			// Exactly one of these casts succeeds, the one matching Type; the other three stay
			// null.
			BoolVar = rawVar as ReportVariable<bool>;
			IntVar = rawVar as ReportVariable<int>;
			FloatVar = rawVar as ReportVariable<float>;
			StringVar = rawVar as ReportVariable<string>;
		}

		/// <summary>
		/// Reads or writes the flag on the typed slot chosen by Type.
		/// </summary>
		public bool Dirty
		{
			get
			{
				switch( Type )
				{
					case VarType.Bool: return BoolVar.Dirty;
					case VarType.Int: return IntVar.Dirty;
					case VarType.Float: return FloatVar.Dirty;
					case VarType.String: return StringVar.Dirty;
					default: throw new ArgumentOutOfRangeException();
				}
			}

			set
			{
				switch( Type )
				{
					case VarType.Bool: BoolVar.Dirty = value; break;
					case VarType.Int: IntVar.Dirty = value; break;
					case VarType.Float: FloatVar.Dirty = value; break;
					case VarType.String: StringVar.Dirty = value; break;
					default: throw new ArgumentOutOfRangeException();
				}
			}
		}

		/// <summary>
		/// Matches only these exact closed generic types.
		/// </summary>
		public static bool IsReportableType( FieldInfo field )
		{
			return
				field.FieldType == typeof( ReportVariable<bool> ) ||
				field.FieldType == typeof( ReportVariable<int> ) ||
				field.FieldType == typeof( ReportVariable<float> ) ||
				field.FieldType == typeof( ReportVariable<string> );
		}

		/// <summary>
		/// Clears the dirty flag after copying, so the variable is sent again only after its next
		/// change.
		/// </summary>
		public void SerializeTo( Serialized data )
		{
			data.FullName = FullName;
			data.Type = Type;
			switch( Type )
			{
				case VarType.Bool:
					data.BoolValue = BoolVar.RawValue;
					BoolVar.Dirty = false;
					break;
				case VarType.Int:
					data.IntValue = IntVar.RawValue;
					IntVar.Dirty = false;
					break;
				case VarType.Float:
					data.FloatValue = FloatVar.RawValue;
					FloatVar.Dirty = false;
					break;
				case VarType.String:
					data.StringValue = StringVar.RawValue;
					StringVar.Dirty = false;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		private VarType ToVarType( Type type )
		{
			if( type == typeof( ReportVariable<bool> ) ) return VarType.Bool;
			if( type == typeof( ReportVariable<int> ) ) return VarType.Int;
			if( type == typeof( ReportVariable<float> ) ) return VarType.Float;
			if( type == typeof( ReportVariable<string> ) ) return VarType.String;

			throw new Exception( "Unreachable" );
		}
	}
}
