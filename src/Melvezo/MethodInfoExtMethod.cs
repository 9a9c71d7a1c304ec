/*
 * Formats a method signature such as "static void MyNs.Foo.Bar(int, string)", with parameter types
 * but no parameter names.
 */
using System.Reflection;
using System.Text;


namespace Melvezo
{
    public static class MethodInfoExtMethod
    {
        public static string DumpString(this MethodInfo info)
        {
            var result = new StringBuilder();
            if( info.IsStatic )
            {
                result.Append( "static " );
            }
            result.Append( info.ReturnType.GetCodableName() );
            result.Append( ' ' );
            // The declaring type is appended through its own ToString, not GetCodableName, so a
            // nested type appears as "Outer+Inner".
            result.Append( info.DeclaringType );
            result.Append( '.' );
            result.Append( info.Name );
            result.Append( '(' );
            var parameters = info.GetParameters();
            for( int i = 0; i < parameters.Length; ++i )
            {
                var parameter = parameters[ i ];
                // The separator goes before every parameter except the first.
                if( i != 0 )
                {
                    result.Append( ", " );
                }
                result.Append( parameter.ParameterType.GetCodableName() );
            }
            result.Append( ')' );
            return result.ToString();
        }
    }
}
