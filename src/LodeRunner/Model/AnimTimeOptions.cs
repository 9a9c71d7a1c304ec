/*
 * Holds a single timing value for UDDoor lift, 0.2 by default.
 */
using Melvezo;
using UnityEngine;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class AnimTimeOptions
{
	public static float UDDoor_UpLiftTime = 0.2f;
}}
