/*
 * Two bound toggles for on-screen memory and frame-rate display, both off by default.
 */
using Melvezo;

namespace LodeRunner.Model {
[DevVariableGroup]
public static class UIOptions
{
	[DevVariableBind]
	public static bool ShowMemory;

	[DevVariableBind]
	public static bool ShowFps = false;
}}
