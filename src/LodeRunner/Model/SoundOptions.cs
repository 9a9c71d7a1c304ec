using Melvezo;
using UnityEngine;

namespace LodeRunner.Model {
/// <summary>
/// Sound switches; the option panel follows BGMMute when it is changed from the dev panel.
/// </summary>
[DevVariableGroup]
public static class SoundOptions
{
	public static bool BGMMute = false;
}}
