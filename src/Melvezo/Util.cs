/*
 * Exchanges the values of two variables in place through ref parameters.
 */
namespace Melvezo {
	public static class Util {
		public static void Swap<T>(ref T a, ref T b) {
			T tmp = a;
			a = b;
			b = tmp;
		}
	}
}
