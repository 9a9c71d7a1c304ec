/*
 * Vibration settings for d-pad and button press and release. Each is an int defaulting to -1 with
 * the same range attribute.
 */
using Melvezo;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class VibrationOptions
{
	[DevVariableRange(-1,123,0,"F")]
	public static int DPadPressed = -1;
	[DevVariableRange(-1,123,0,"F")]
	public static int DPadReleased = -1;
	[DevVariableRange(-1,123,0,"F")]
	public static int ButtonPressed = -1;
	[DevVariableRange(-1,123,0,"F")]
	public static int ButtonReleased = -1;
}}
