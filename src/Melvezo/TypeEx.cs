using System;
using System.Reflection;


namespace Melvezo
{

    /// <summary>
    /// Shared zero-length arrays for reflection calls. They have no elements, so sharing one
    /// instance cannot leak changes.
    /// </summary>
    public class TypeEx
    {
        public static readonly Type[] ZERO_TYPE_ARRAY = new Type[0];
        public static readonly object[] ZERO_PARAMS_ARRAY = new object[0];
        public static readonly ParameterModifier[] ZERO_MODIFIER_ARRAY = new ParameterModifier[0];


        /// <summary>
        /// 指定されたアセンブリの中から、指定された型情報を探す
        /// たとえば、assemblyName で指定するアセンブリが
        /// "Assembly-CSharp" で、 typeFullName が
        /// "XXXXXXXX" とか
        /// </summary>
        public static Type Find( AppDomain appDomain, string assemblyName, string typeFullName )
        {
            // The assembly is matched by simple name, such as "Assembly-CSharp", not by full
            // display name.
            var assem = AssemblyEx.FindAssembly(appDomain, assemblyName);
            if( assem == null )
            {
                return null;
            }
            // throwOnError false makes a missing type return null. Nested types need '+' in
            // typeFullName.
            return assem.GetType( typeFullName, false/*throwOnError*/ );
        }

        /// <summary>
        /// 指定されたアセンブリの中から、指定された型情報を探す
        /// たとえば、assemblyName で指定するアセンブリが
        /// "Assembly-CSharp" で、 typeFullName が
        /// "XXXXXXXX" とか
        /// </summary>
        public static Type Find( string assemblyName, string typeFullName )
        {
            return Find( AppDomain.CurrentDomain, assemblyName, typeFullName );
        }

    }
}
