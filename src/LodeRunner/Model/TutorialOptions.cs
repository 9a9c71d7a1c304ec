/*
 * Guide timings. The ignore time (6) is twice the show time (3).
 */
using Melvezo;
using UnityEngine;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class TutorialOptions
{
	public static float GuideShowTime = 3f;
	public static float GuideIgnoreTime = 6f;
}}
