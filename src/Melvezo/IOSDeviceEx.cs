/*
 * Declares a constructor and a static path method, both with empty bodies.
 */
using UnityEngine;

namespace Melvezo
{
public class IOSDeviceEx
{
	public IOSDeviceEx()
		{
	}
	public static void SetNoBackupFlag(string path)
	{
	}

}
}
