/*
 * Reports whether any assembly loaded in the given AppDomain has the given text anywhere in its
 * full name.
 */
using System;
using System.Reflection;

namespace Melvezo
{
	public static class AppDomainExtMethod
	{
        /// <summary>
        /// filename で指定された DLL が AppDomain に読み込まれているかどうか
        /// </summary>
        public static bool IsLoaded( this AppDomain domain, string filename )
        {
            var assemblies = domain.GetAssemblies();
            for( int i = 0; i < assemblies.Length; ++i )
            {
                Assembly asm = assemblies[i];
                // Substring match on FullName, so "Foo" also matches an assembly named "FooBar".
                if( asm.FullName.IndexOf( filename ) != -1 )
                {
                    return true;
                }
            }
            return false;
        }
	}
}
