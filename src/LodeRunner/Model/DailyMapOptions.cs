using Melvezo;
using UnityEngine;

namespace LodeRunner.Model {
/// <summary>
/// Daily map switches; ForceUpdate renews the daily maps even on the same day.
/// </summary>
[DevVariableGroup]
public static class DailyMapOptions
{
	public static bool ForceUpdate = false;
}}
