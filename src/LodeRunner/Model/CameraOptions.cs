/*
 * Camera zoom, follow and look settings. Each MaxAdjusted zoom default sits 0.03 below its base
 * value: 0.18 against 0.15, and 0.28 against 0.25. ZoomForTouchControl, at 0.35, is larger than
 * both.
 */
using Melvezo;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class CameraOptions
{
	public static float StartZoom = 0.18f;

	[DevVariableRange(0,1,0,"F")]
	public static float MaxAdjustedStartZoom = 0.15f;

	[DevVariableRange(0,1,0,"F")]
	public static float Zoom = 0.28f;
	[DevVariableRange(0,1,0,"F")]
	public static float MaxAdjustedZoom = 0.25f;

	public static float ZoomForTouchControl = 0.35f;
	public static float MaxAdjustedScreenSize = 50.0f;

	public static float StartZoomDuration = 0.5f;

	public static float FollowRate = 4f;

	[DevVariableRange(0,1,0,"F")]
	public static float ViewMarginRate = 0.5f;

	[DevVariableRange(0,20,0,"F")]
	public static int MaxLookDistance = 8;

	[DevVariableRange(0.1f,2,0,"F")]
	public static float LookBeginTime = 0.5f;

	[DevVariableRange(0.1f,5,0,"F")]
	public static float MaxLookReachTime = 0.25f;
}}
