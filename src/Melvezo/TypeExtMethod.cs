/*
 * Reflection helpers for types: checking for and calling a public parameterless constructor,
 * recognising List, Dictionary, HashSet and Nullable constructions, reading element and generic
 * argument types, checking interfaces and base-class chains, listing a type's ancestry, and
 * printing a type roughly as C# source would write it. GetCodableName supplies the type text for
 * the field, property and method DumpString helpers, and it recurses into itself for generic
 * arguments and nullable elements.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Text;


namespace Melvezo
{
    public static class TypeExtMethod
    {
        /// <summary>
        /// デフォルトコンストラクタが中にあるかどうか
        /// デフォルトコンストラクタがないと new できないので。
        /// </summary>
        public static bool HasDefaultConstructor( this Type type )
        {
            // GetConstructor with an empty type array finds only a public instance constructor
            // taking no parameters.
            var info = type.GetConstructor( TypeEx.ZERO_TYPE_ARRAY );
            return (info!=null);
        }

        /// <summary>
        /// デフォルトコンストラクタで new する。
        /// デフォルトコンストラクタが無い場合は null が戻る
        /// </summary>
        public static object InvokeDefaultConstructor( this Type type )
        {
            var info = type.GetConstructor( TypeEx.ZERO_TYPE_ARRAY );
            if (info == null)
            {
                return null;
            }
            // Invoke(null) passes no arguments; an exception from the constructor itself arrives
            // wrapped in TargetInvocationException.
            return info.Invoke(null);
        }


        public static bool IsList(this Type type)
        {
            // Matches only constructed types of exactly this definition, so a class deriving from
            // List<int> is not a list here.
            return type.IsGenericOf(typeof(List<>));
        }
        public static bool IsDictionary(this Type type)
        {
            return type.IsGenericOf(typeof(Dictionary<,>));
        }

        public static bool IsHashSet(this Type type)
        {
            return type.IsGenericOf(typeof(HashSet<>));
        }

        public static bool IsNullable(this Type type)
        {
            return type.IsGenericOf(typeof(Nullable<>));
        }


        public static Type GetElementTypeEx( this Type type )
        {
            if( type.IsArray )
            {
                return type.GetElementType();
            }
            // Dictionary<,> and any type other than arrays, List, HashSet and Nullable give null.
            if( type.IsList() || type.IsHashSet() || type.IsNullable() )
            {
                return type.GetGenericArguments()[ 0 ];
            }
            return null;
        }

        public static Type GetGenericElementType( this Type type, int index )
        {
            var argTypes = type.GetGenericArguments();
            // A non-generic type has no arguments, so any index returns null;
            // Dictionary<string,int> with index 1 gives int.
            if( argTypes.Length <= index )
            {
                return null;
            }
            return argTypes[ index ];
        }


        public static bool HasInterface<T>(this Type type)
        {
            return HasInterface(type, typeof(T));
        }

        public static bool HasInterface(this Type type, Type interfaceType)
        {
            // GetInterfaces includes interfaces inherited from base types and other interfaces;
            // the comparison is exact, so typeof(IList<>) never matches a closed IList<int>.
            Type[] interfaceTypes = type.GetInterfaces();
            
            for (int i = 0; i < interfaceTypes.Length; ++i)
            {
                if (interfaceTypes[i] == interfaceType)
                {
                    return true;
                }
            }
	
	        return false;
        }


        public static bool IsSubclassOfInclusive( this Type type, Type parent )
        {
            // Unlike Type.IsSubclassOf, the type itself also counts.
            return (type.IsSubclassOf(parent) || type==parent);
        }

		public static bool IsGenericOf( this Type type, Type genericDef )
		{
			if( false == type.IsGenericType )
			{
				return false;
			}
			
			// Comparing definitions ignores type arguments, so List<int> and List<string> both
			// match typeof(List<>).
			return ( type.GetGenericTypeDefinition() == genericDef );
		}
		
		public static bool IsSubclassOfGenericDef( this Type type, Type genericDef )
		{
			// The walk starts at the base type, so the type itself is never tested against
			// genericDef.
			type = type.BaseType;
			while( type != typeof( object ) )
			{
				if( type.IsGenericType == true )
				{
					if( type.GetGenericTypeDefinition() == genericDef)
					{
						return true;
					}
				}
				type = type.BaseType;
			}
			return false;
		}

        /// <summary>
        /// type およびその親クラスの系図を返す。
        /// toDerivedClassOrder を false にすると [type, type.base, type.base.base, ..., typeof(object)] の順に並ぶ。
        /// toDerivedClassOrder を true にすると [typeof(object), ..., type.base.base, type.base, type] の順に並ぶ。
        /// excludeObject を false にすると typeof(object) が入る。
        /// excludeObject を true にすると typeof(object) が入らない。
        /// </summary>
        public static List<Type> GetHierarchyTypes(this Type type, bool toDerivedClassOrder = false, bool excludeObject = false)
        {
            var result = new List<Type>();
            // For class C : B this collects C and B; object is added afterwards only when
            // excludeObject is false, giving [C, B, object], or [object, B, C] when reversed.
            while (type != typeof(object))
            {
                result.Add(type);
                type = type.BaseType;
            }
            if (excludeObject == false)
            {
                result.Add(typeof(object));
            }
            if (toDerivedClassOrder)
            {
                result.Reverse();
            }

            return result;
        }

        /// <summary>
        /// なるべく元の C# の型表記に近い型表記で出力する。
        /// 省略したい名前空間がある場合は usings にその名前空間を入れる。
        /// </summary>
        public static string GetCodableName( this Type type, List<string> usings = null )
        {
            if( type == typeof( bool ) )
            {
                // Keyword aliases are checked first so built-in types print as C# keywords rather
                // than names like "System.Int32".
                return "bool";
            }
            if( type == typeof( byte ) )
            {
                return "byte";
            }
            if( type == typeof( sbyte ) )
            {
                return "sbyte";
            }
            if( type == typeof( char ) )
            {
                return "char";
            }
            if( type == typeof( short ) )
            {
                return "short";
            }
            if( type == typeof( ushort ) )
            {
                return "ushort";
            }
            if( type == typeof( int ) )
            {
                return "int";
            }
            if( type == typeof( uint ) )
            {
                return "uint";
            }
            if( type == typeof( long ) )
            {
                return "long";
            }
            if( type == typeof( ulong) )
            {
                return "ulong";
            }
            if( type == typeof( float ) )
            {
                return "float";
            }
            if( type == typeof( double ) )
            {
                return "double";
            }
            if( type == typeof( string ) )
            {
                return "string";
            }
            if( type == typeof( void ) )
            {
                return "void";
            }
            // Nullable<int> becomes the element's name plus "?", e.g. "int?".
            if( type.IsNullable() )
            {
                return GetCodableName( type.GetElementTypeEx() ) + "?";
            }

            var result = new StringBuilder();
            result.Length = 0;

            if (type.IsGenericType)
            {
                var genericDef = type.GetGenericTypeDefinition();

                result.Append(genericDef.FullName);
                // Generic definition names end in a backquote and arity, as in
                // "System.Collections.Generic.List`1"; cutting the builder at the backquote leaves
                // the bare name before the argument list is added.
                var backquoteIndex = genericDef.FullName.IndexOf( '`' );
                if( backquoteIndex == -1 )
                {
                    throw new Exception( "TypeExtMethod.GetCodableName(): It's GenericType. But can't find ` character: " + type.FullName );
                }
                result.Length = backquoteIndex;
                result.Append( '<' );
                var argTypes = type.GetGenericArguments();
                for( int i = 0; i < argTypes.Length; ++i )
                {
                    var t = argTypes[ i ];
                    if( i != 0 )
                    {
                        // Arguments are joined by ',' with no space: Dictionary<string,int> prints
                        // as "System.Collections.Generic.Dictionary<string,int>".
                        result.Append( ',' );
                    }
                    result.Append( GetCodableName( t, usings) );
                }
                result.Append( '>' );
            }
            else
            {
                // Non-generic types use FullName, namespace included, e.g. "System.DateTime".
                result.Append( type.FullName );
            }

            // Reflection writes nested types as "Outer+Inner"; replacing '+' gives the C# form
            // "Outer.Inner".
            result.Replace( "+", "." );

            if( usings!=null )
            {
                for( int i = 0; i < usings.Count; ++i )
                {
                    var str = usings[i];
                    result.Replace( str + ".", string.Empty, 0, str.Length );
                }
            }

            return result.ToString();
        }

    }
}
