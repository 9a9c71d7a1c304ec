/*
 * Defines an attribute for fields and properties whose public settings are left for code reading
 * the attribute to inspect.
 */
using System;
using JetBrains.Annotations;


namespace Melvezo
{
	[AttributeUsage (AttributeTargets.Field | AttributeTargets.Property)]
	[MeansImplicitUse (ImplicitUseKindFlags.Assign)]
	public class InjectionAttribute : Attribute
	{
		
		public object Name;
		public bool CanBeNull;
		public bool PostInject;
		public string TypeName;
		public string TypeFullName;

		public InjectionAttribute ()
		{
		}

		/// <summary>
		/// Name is typed object, so any value fits; the parameterless constructor leaves it null.
		/// </summary>
		public InjectionAttribute (object name)
		{
			Name = name;
		}
	}
}
