// Stand-in for 2D Toolkit's camera (tk2dCamera): holds native resolution and zoom and sets the orthographic size of its Camera from them (100 pixels a unit).
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class tk2dCamera : MonoBehaviour
{
	const float PixelsPerMeter = 100f;
	static tk2dCamera inst;

	public int nativeResolutionWidth = 960;
	public int nativeResolutionHeight = 640;
	[SerializeField] float zoomFactor = 1f;

	/// <summary>The first tk2dCamera of the scene.</summary>
	public static tk2dCamera Instance
	{
		get
		{
			if (inst == null)
				inst = FindObjectOfType<tk2dCamera>();
			return inst;
		}
	}

	public Vector2 NativeResolution { get { return new Vector2(nativeResolutionWidth, nativeResolutionHeight); } }

	public float ZoomFactor
	{
		get { return zoomFactor; }
		set { zoomFactor = Mathf.Max(0.01f, value); }
	}

	/// <summary>The camera that renders this view.</summary>
	public Camera ScreenCamera
	{
		get
		{
			var cam = GetComponent<Camera>();
			if (cam == null)
				cam = gameObject.AddComponent<Camera>();
			return cam;
		}
	}

	void Awake()
	{
		if (inst == null)
			inst = this;
		UpdateCameraMatrix();
	}

	void OnDestroy()
	{
		if (inst == this)
			inst = null;
	}

	void LateUpdate()
	{
		UpdateCameraMatrix();
	}

	/// <summary>Applies native resolution and zoom to the camera: half the native height in units, divided by the zoom.</summary>
	public void UpdateCameraMatrix()
	{
		var cam = ScreenCamera;
		cam.orthographic = true;
		cam.orthographicSize = nativeResolutionHeight * 0.5f / PixelsPerMeter / zoomFactor;
	}
}
