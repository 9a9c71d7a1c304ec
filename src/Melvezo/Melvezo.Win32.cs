/*
 * Console-window helpers that do nothing: every method returns false or IntPtr.Zero, and Enabled
 * is false, so callers can test Enabled first.
 */
using System;
using UnityEngine;

namespace Melvezo {
	public class Win32 {
		public const int SW_HIDE = 0;
		public const int SW_SHOW = 5;

		public static bool AllocConsole() {
			return false;
		}
		public static bool FreeConsole() {
			return false;
		}
		public static IntPtr GetConsoleWindow() {
			return IntPtr.Zero;
		}
		public static bool ShowWindow( IntPtr hWnd, int nCmdShow ) {
			return false;
		}
		public static bool SetConsoleScreenBufferSize( IntPtr hConsoleOutput, uint dwSize ) {
			return false;
		}
		public static readonly bool Enabled = false;
	}
}
