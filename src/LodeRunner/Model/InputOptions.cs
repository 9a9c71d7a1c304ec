/*
 * Virtual pad settings. The radius multiplier defaults to 1.8 when fixed and 0.8 when fit. The
 * three flags are DevVariableBind fields, and UseOnly4 is on by default.
 */
using Melvezo;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class InputOptions
{
	[DevVariableBind]
	public static bool FixToLB;

	[DevVariableBind]
	public static bool FixToLT;

	[DevVariableBind]
	public static bool UseOnly4 = true;

	[DevVariableRange(1,2,0,"F")]
	public static float RadiusMultiplierWhenFixed = 1.8f;

	[DevVariableRange(0,1,0,"F")]
	public static float RadiusMultiplierWhenFit = 0.8f;
	
	[DevVariableRange(1,10,0,"F")]
	public static float SizeInCenti = 3.5f;
}}
