// Stand-in for NGUI's UICamera, NGUITools and NGUIMath (the last touch's state, fed by whoever simulates input; activity checks; screen-to-UI conversion).
using UnityEngine;

public class UICamera : MonoBehaviour
{
	/// <summary>Screen position of the last touch or click event (set by the input feeder).</summary>
	public static Vector2 lastEventPosition = Vector2.zero;

	/// <summary>Id of the touch being processed: 0 and up for fingers, negative for mouse buttons, -100 for none.</summary>
	public static int currentTouchID = -100;
}

public static class NGUITools
{
	public static bool GetActive(GameObject go)
	{
		return go != null && go.activeInHierarchy;
	}

	public static bool GetActive(Behaviour mb)
	{
		return mb != null && mb.enabled && mb.gameObject.activeInHierarchy;
	}
}

public static class NGUIMath
{
	/// <summary>Converts a screen position into the local space of relativeTo through the camera that draws its layer; without one the position is returned as is.</summary>
	public static Vector2 ScreenToPixels(Vector2 pos, Transform relativeTo)
	{
		int layerBit = 1 << relativeTo.gameObject.layer;
		foreach (Camera cam in Camera.allCameras)
		{
			if ((cam.cullingMask & layerBit) == 0) continue;
			Vector3 world = cam.ScreenToWorldPoint(new Vector3(pos.x, pos.y, 0f));
			Vector3 local = relativeTo.InverseTransformPoint(world);
			return new Vector2(local.x, local.y);
		}
		return pos;
	}
}
