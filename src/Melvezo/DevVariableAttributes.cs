/*
 * Marker and range attributes read through reflection. Watcher registers classes carrying the
 * group attribute as static variable groups. The bind attribute sets ShouldScreenBinded, and the
 * range attribute supplies slider bounds to DevVariable.
 */
using System;

namespace Melvezo
{
	[AttributeUsage( AttributeTargets.Field )]
	public class DevVariableBindAttribute : Attribute
	{
	}

	[AttributeUsage( AttributeTargets.Class )]
	public class DevVariableGroupAttribute : Attribute
	{
	}

	[AttributeUsage( AttributeTargets.Field )]
	public class DevVariableRangeAttribute : Attribute
	{
		public DevVariable.SliderDesc Desc;

		/// <summary>
		/// Fills only the int bounds and leaves the float bounds at zero. [DevVariableRange(0, 10)]
		/// binds here because both arguments are int, while (0f, 10f) picks the float overload.
		/// </summary>
		public DevVariableRangeAttribute( int min, int max, int step = 1 )
		{
			Desc = new DevVariable.SliderDesc()
			{
				IntMin = min,
				IntMax = max,
				IntStep = step
			};
		}

		public DevVariableRangeAttribute( float min, float max, float step = 0.0f, string formatString = "F" )
		{
			Desc = new DevVariable.SliderDesc()
			{
				FloatMin = min,
				FloatMax = max,
				FloatStep = step,
				FormatString = formatString
			};
		}
	}
}
