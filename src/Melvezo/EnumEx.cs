/*
 * Parses enum names without throwing: a failure gives null, or default(T) for the generic form.
 */
using System;


namespace Melvezo
{
    public static class EnumEx
    {
        public static object Parse( Type type, string value, bool ignoreCase = false )
        {
            try
            {
                return Enum.Parse( type, value, ignoreCase );
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static T Parse<T>( string value, bool ignoreCase = false)
        {
            try
            {
                return (T)Enum.Parse( typeof( T ), value, ignoreCase );
            }
            catch (Exception)
            {
            }
            // default(T) is the zero value, so a failed parse looks like a parse of a member whose
            // value is 0.
            return default( T );
        }

        public static bool IsParsable( Type type, string value, bool ignoreCase = false )
        {
            // Enum.Parse also accepts numeric strings, so "5" counts as parsable even with no
            // member of value 5.
            return ( Parse( type, value, ignoreCase ) != null );
        }
    }
}
