using System;
using System.Reflection;

namespace Melvezo {
	/// <summary>
	/// Reads and writes an instance field or property (public or not) by name; fields are looked
	/// up before properties.
	/// </summary>
	public static class Reflection<T> {
		const BindingFlags FLAGS = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>
		/// The member's value, or default(T) when there is no such member.
		/// </summary>
		public static T Get(object obj, string memberName) {
			Type type = obj.GetType();
			FieldInfo field = type.GetField(memberName, FLAGS);
			if (field != null)
				return (T)field.GetValue(obj);
			PropertyInfo prop = type.GetProperty(memberName, FLAGS);
			if (prop != null && prop.CanRead)
				return (T)prop.GetValue(obj, null);
			return default(T);
		}

		/// <summary>
		/// Sets the member; false when there is no such (writable) member.
		/// </summary>
		public static bool Set(object obj, string memberName, T value) {
			Type type = obj.GetType();
			FieldInfo field = type.GetField(memberName, FLAGS);
			if (field != null) {
				field.SetValue(obj, value);
				return true;
			}
			PropertyInfo prop = type.GetProperty(memberName, FLAGS);
			if (prop != null && prop.CanWrite) {
				prop.SetValue(obj, value, null);
				return true;
			}
			return false;
		}
	}
}
