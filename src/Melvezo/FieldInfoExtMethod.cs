/*
 * Formats a field as text like "static int MyNs.Foo.count", using GetCodableName for both the
 * field type and the declaring type instead of reflection type names.
 */
using System.Reflection;
using System.Text;

namespace Melvezo
{
    public static class FieldInfoExtMethod
    {
        /// <summary>
        /// 文字列化。
        /// Unityエディタのデバッグログの表示の部分からDLLが参照している場合タイプ名の文字列がエラーになる問題回避用。
        /// </summary>
        public static string DumpString(this FieldInfo info)
        {
            var result = new StringBuilder();
            if (info.IsStatic)
            {
                result.Append("static ");
            }
            result.Append(info.FieldType.GetCodableName());
            result.Append(' ');
            result.Append(info.DeclaringType.GetCodableName());
            result.Append('.');
            result.Append(info.Name);
            
            return result.ToString();
        }

    }
}
