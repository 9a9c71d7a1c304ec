/*
 * Reflection helpers that treat fields and properties alike: reading and writing values, reading
 * their declared type, finding attributes and formatting any field, property or method as text.
 * GetValue, SetValue and GetFieldOrPropertyType try FieldInfo first, then PropertyInfo, and
 * DumpString dispatches to the matching type's own DumpString.
 */
using System;
using System.Reflection;


namespace Melvezo
{
    /// <summary>
    /// MemberInfoの拡張メソッド
    /// </summary>
    public static class MemberInfoExtMethod
    {
        /// <summary>
        /// メンバが指定された型で宣言されているかどうか
        /// </summary>
        public static bool IsDeclaredOn(this MemberInfo info, Type type)
        {
            // Exact type equality, so a member inherited from a base class reports false for the
            // derived type.
            return (info.DeclaringType == type);
        }

        /// <summary>
        /// インスタンスが保持するメタデータから、特定の属性情報があるかどうかを探す。
        /// </summary>
		public static bool HasAttribute<TAttribute>( this MemberInfo info, bool inherit = false)
		{
			return info.IsDefined( typeof(TAttribute), inherit );
		}
		public static bool HasAttribute( this MemberInfo info, Type t, bool inherit = false )
		{
			return info.IsDefined(t, inherit);
		}

        /// <summary>
        /// インスタンスが保持するメタデータから、特定の属性情報を探す。
        /// 存在しなかったら、null
        /// </summary>
		public static TAttribute GetAttribute<TAttribute>( this MemberInfo info, bool inherit = false ) where TAttribute : System.Attribute
		{
			var arr = info.GetCustomAttributes(typeof(TAttribute), inherit);
			// No match gives null instead of throwing; with several matches only the first array
			// element is returned.
			if( arr.Length == 0 )
			{
				return null;
			}
			return arr[0] as TAttribute;
		}

        /// <summary>
        /// 指定された MemberInfo (FieldInfo, PropertyInfo) の値を得る。
        /// </summary>
        public static object GetValue( this MemberInfo info, object target )
        {
            var fi = info as FieldInfo;
            if( fi != null )
            {
                return fi.GetValue( target );
            }
            var pi = info as PropertyInfo;
            if( pi != null )
            {
                // The null index argument means only non-indexed properties work here.
                return pi.GetValue( target, null );
            }
            // Members that are neither fields nor properties, such as methods, throw; the message
            // names the target's runtime type.
            throw new Exception( "MemberInfoExtMethod.GetValue(): Can't get the value: " + target.GetType().Name + "." + info.Name );
        }

        /// <summary>
        /// 指定された MemberInfo (FieldInfo, PropertyInfo) に値を設定する。
        /// </summary>
        public static void SetValue( this MemberInfo info, Object target, Object value )
        {
            var fi = info as FieldInfo;
            if( fi != null )
            {
                fi.SetValue( target, value );
                return;
            }
            var pi = info as PropertyInfo;
            if( pi != null )
            {
                pi.SetValue( target, value, null );
                return;
            }
            // Here the message describes the member via DumpString rather than the target.
            throw new Exception( "MemberInfoExtMethod.SetValue(): Can't set the value: " + info.DumpString() );
        }


        public static Type GetFieldOrPropertyType( this MemberInfo info )
        {
            var fi = info as FieldInfo;
            if( fi != null )
            {
                return fi.FieldType;
            }
            var pi = info as PropertyInfo;
            if( pi != null )
            {
                return pi.PropertyType;
            }
            // Null, not an exception, for any other member kind.
            return null;
        }

        public static string DumpString( this MemberInfo info )
        {
            var fi = info as FieldInfo;
            if( fi != null )
            {
                return fi.DumpString();
            }
            var pi = info as PropertyInfo;
            if( pi != null )
            {
                return pi.DumpString();
            }
            var mi = info as MethodInfo;
            if( mi != null )
            {
                return mi.DumpString();
            }
            // Other member kinds, including constructors and events, get a descriptive string
            // instead of an exception.
            return "DumpString(): Unknown Type: " + info.GetType().Name;
        }
    }
}
