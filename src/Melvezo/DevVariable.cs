/*
 * Describes one editable field for the watcher. It holds the field's group-qualified name, an
 * optional slider range taken from attributes, a screen-binding flag and a dirty flag. A
 * VariableReferencer reads and writes the field, either on a target object or with a null target
 * for static fields.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Melvezo
{
	/// <summary>
	/// Base data structure of Dev variable.
	/// </summary>
	public class DevVariable
	{
		public string Name;
		public string FullName;
		public VariableReferencer Reference;
		public SliderDesc SliderInfo;
		public bool ShouldScreenBinded;
		/// <summary>
		/// Set by Watcher edits and cleared once Watcher has sent the variable's edited message.
		/// </summary>
		public bool Dirty;

		public DevVariable( object target, FieldInfo fieldInfo, string groupName, string name = null )
		{
			// A null or empty name falls back to the field name. FullName is group.name, e.g.
			// group Player and field speed give Player.speed.
			Name = name.IsNullOrEmpty() ? fieldInfo.Name : name;
			FullName = groupName + "." + Name;

			DevVariableRangeAttribute thisAttribute = fieldInfo.GetAttribute<DevVariableRangeAttribute>( false );
			// Without a range attribute the slider desc is all zero, so IsRanged is false.
			SliderInfo = ( thisAttribute != null ) ? thisAttribute.Desc : new SliderDesc();
			ShouldScreenBinded = fieldInfo.HasAttribute<DevVariableBindAttribute>( false );
			Reference = new VariableReferencer( target, fieldInfo );
		}

		/// <summary>
		/// Produces nine pipe-separated fields: full name, type name, value as text, int min, max
		/// and step, then float min, max and step. The type name is the full name for enums and the
		/// short name otherwise, e.g. Single for float.
		/// </summary>
		public string Serialize()
		{
			return string.Format( "{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}",
				FullName,
				Reference.IsEnum ? Reference.Type.FullName : Reference.Type.Name,
				Reference.StringValue,
				SliderInfo.IntMin, SliderInfo.IntMax, SliderInfo.IntStep,
				SliderInfo.FloatMin, SliderInfo.FloatMax, SliderInfo.FloatStep );
		}

		public class SliderDesc
		{
			public int IntMin = 0;
			public int IntMax = 0;
			public int IntStep = 0;
			public float FloatMin = 0.0f;
			public float FloatMax = 0.0f;
			public float FloatStep = 0.0f;
			public string FormatString = "F";

			/// <summary>
			/// A range counts as set only when min and max differ, so equal bounds read as
			/// unranged.
			/// </summary>
			public bool IsIntRanged { get { return IntMin != IntMax; } }
			public bool IsFloatRanged { get { return FloatMin != FloatMax; } }
			public bool IsRanged { get { return IsIntRanged || IsFloatRanged; } }
		}
	}
}
