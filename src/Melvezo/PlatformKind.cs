/*
 * Platform kinds; Etc is first, so it is the default value 0.
 */
namespace Melvezo {
	public enum PlatformKind {
		Etc,
		Windows,
		OSX,
		Android,
		IOS,
		WebGL,
	}
}
