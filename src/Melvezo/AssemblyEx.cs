/*
 * Finds a loaded assembly by its simple name, in a given AppDomain or the current one, and returns
 * null when none matches.
 */
using System;
using System.Reflection;


namespace Melvezo
{
    public static class AssemblyEx
    {
        public static Assembly FindAssembly( AppDomain domain, string assemblyName )
        {
            var assemblies = domain.GetAssemblies();
            for( int i = 0; i < assemblies.Length; ++i )
            {
                // The simple name must match exactly and case-sensitively; the first match in
                // GetAssemblies order wins.
                if( assemblies[ i ].GetName().Name == assemblyName )
                {
                    return assemblies[ i ];
                }
            }
            return null;
        }
        public static Assembly FindAssembly(string assemblyName)
        {
            return FindAssembly( AppDomain.CurrentDomain, assemblyName );
        }
    }
}
