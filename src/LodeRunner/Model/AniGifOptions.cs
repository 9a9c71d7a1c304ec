/*
 * Defaults for GIF capture, read by DevEnvironmentModule.ToggleRecord. Width and Height apply only
 * while UseSizeMultiplier is false. The Area values go into a RectF in left, top, right, bottom
 * order.
 */
using Melvezo;
using UnityEngine;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class AniGifOptions
{
	public static int Repeat = 0;
	public static int FrameRate = 15;
	public static int Quality = 20;
	public static bool UseSizeMultiplier = false;
	public static float SizeMultiplier = 1f;
	public static int Width = 320;
	public static int Height = 180;
	
	public static float AreaLeft = 0.3f;
	public static float AreaTop = 0.3f;
	public static float AreaRight = 0.7f;
	public static float AreaBottom = 0.7f;
}}
