using System;
using System.Runtime.CompilerServices;

namespace Melvezo {
	public static class BitConvert {
		/// <summary>
		/// The int value of a 32-bit (or smaller) enum without boxing.
		/// </summary>
		public static int Enum32ToInt<T>(T value) where T : struct {
			switch (Unsafe.SizeOf<T>()) {
			case 1: return Unsafe.As<T, byte>(ref value);
			case 2: return Unsafe.As<T, short>(ref value);
			case 4: return Unsafe.As<T, int>(ref value);
			}
			throw new ArgumentException("BitConvert.Enum32ToInt(): not a 32-bit enum: " + typeof(T));
		}
	}
}
