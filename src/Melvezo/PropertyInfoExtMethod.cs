/*
 * Detects static properties through their public accessors and formats a property as text like
 * "static int MyNs.Foo.Count {get; set; }".
 */
using System.Reflection;
using System.Text;


namespace Melvezo
{
    public static class PropertyInfoExtMethod
    {

        public static bool IsStatic( this PropertyInfo info )
        {
            // PropertyInfo has no IsStatic flag, so the getter decides, then the setter;
            // GetGetMethod and GetSetMethod return public accessors only, so a property with only
            // non-public accessors reports false.
            var get = info.GetGetMethod();
            if( get != null )
            {
                return get.IsStatic;
            }
            var set = info.GetSetMethod();
            if( set != null )
            {
                return set.IsStatic;
            }
            return false;
        }

        /// <summary>
        /// 文字列化。
        /// Unityエディタのデバッグログの表示の部分からDLLが参照している場合タイプ名の文字列がエラーになる問題回避用。
        /// </summary>
        public static string DumpString(this PropertyInfo info)
        {
            var result = new StringBuilder();
            if( info.IsStatic() )
            {
                result.Append( "static " );
            }
            result.Append(info.PropertyType.GetCodableName());
            result.Append(' ');
            result.Append(info.DeclaringType.GetCodableName());
            result.Append('.');
            result.Append(info.Name);
            result.Append(" {");
            // CanRead and CanWrite also count non-public accessors, so the get/set list can differ
            // from what IsStatic examined.
            if(info.CanRead)
            {
                result.Append("get; ");
            }
            if(info.CanWrite)
            {
                result.Append("set; ");
            }
            result.Append('}');
            return result.ToString();
        }

    }

}
