using System;
using System.Globalization;
using System.Reflection;

namespace Melvezo {
	/// <summary>
	/// Reads and writes one field (static when target is null) as bool, int, float, string or
	/// enum; StringValue converts to and from text by the field's type.
	/// </summary>
	public class VariableReferencer {
		readonly object target;
		readonly FieldInfo fieldInfo;

		public VariableReferencer(object target_, FieldInfo field_) {
			target = target_;
			fieldInfo = field_;
		}

		public Type Type { get { return fieldInfo.FieldType; } }
		public bool IsEnum { get { return fieldInfo.FieldType.IsEnum; } }

		public static bool IsSupportedType(FieldInfo fieldInfo) {
			var type = fieldInfo.FieldType;
			return type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) || type.IsEnum;
		}

		public bool BoolValue {
			get { return (bool)fieldInfo.GetValue(target); }
			set { fieldInfo.SetValue(target, value); }
		}

		public int IntValue {
			get { return (int)fieldInfo.GetValue(target); }
			set { fieldInfo.SetValue(target, value); }
		}

		public float FloatValue {
			get { return (float)fieldInfo.GetValue(target); }
			set { fieldInfo.SetValue(target, value); }
		}

		/// <summary>
		/// The enum value (an enum name or number as text is also taken).
		/// </summary>
		public object EnumValue {
			get { return fieldInfo.GetValue(target); }
			set {
				if (value is string)
					value = Enum.Parse(Type, (string)value);
				else if (value != null && !Type.IsInstanceOfType(value))
					value = Enum.ToObject(Type, value);
				fieldInfo.SetValue(target, value);
			}
		}

		/// <summary>
		/// The value as culture-invariant text; setting parses it by the field's type.
		/// </summary>
		public string StringValue {
			get {
				object value = fieldInfo.GetValue(target);
				if (value == null)
					return string.Empty;
				if (value is float)
					return ((float)value).ToString(CultureInfo.InvariantCulture);
				return value.ToString();
			}
			set {
				var type = Type;
				object parsed;
				if (type == typeof(string))
					parsed = value;
				else if (type.IsEnum)
					parsed = Enum.Parse(type, value);
				else if (type == typeof(bool))
					parsed = bool.Parse(value);
				else if (type == typeof(int))
					parsed = int.Parse(value, CultureInfo.InvariantCulture);
				else if (type == typeof(float))
					parsed = float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
				else
					parsed = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
				fieldInfo.SetValue(target, parsed);
			}
		}
	}
}
