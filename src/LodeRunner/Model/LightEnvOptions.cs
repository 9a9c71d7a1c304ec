/*
 * Lighting values. Every field except the two spotlight radii starts at zero, and the outer radius
 * (6.4) is larger than the inner one (4.6).
 */
using Melvezo;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class LightEnvOptions
{
	public static float LightX;
	public static float LightY;
	public static float LightXYRatio;
	public static float LightRadius;
	public static float LightToX;
	public static float LightToY;
	public static float VCoord;

	public static float SpotlightInnerRadius = 4.6f;
	public static float SpotlightOuterRadius = 6.4f;
}}
