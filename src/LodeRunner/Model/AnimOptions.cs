/*
 * Speed factors for runner, guard and quadruped guard animations, each defaulting to 1.
 */
using Melvezo;
using UnityEngine;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class AnimOptions
{
	public static float RunnerAnimSpeed = 1f;
	public static float GuardAnimSpeed = 1f;
	public static float QuadGuardAnimSpeed = 1f;
}}
