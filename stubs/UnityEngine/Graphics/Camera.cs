// Stand-in for Unity's Camera (holds its settings, renders nothing; computes the screen/viewport/world mappings).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        public Camera() { cameras.Add(this); }

        // A 2D game: cameras are orthographic unless told otherwise.
        public bool orthographic { get; set; } = true;
        /// <summary>
        /// The orthographic default above differs from Unity, where a new Camera uses perspective
        /// projection.
        /// </summary>
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        // Normalized viewport rectangle on the target.
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public int pixelWidth { get { return (int)(TargetWidth * rect.width); } }
        public int pixelHeight { get { return (int)(TargetHeight * rect.height); } }
        public float aspect { get { return pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight; } }

        int TargetWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        int TargetHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

        static IEnumerable<Camera> Live()
        {
            cameras.RemoveAll(c => c == null);
            foreach (var c in cameras)
                if (c.isActiveAndEnabled)
                    yield return c;
        }

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in Live())
                    if (c.gameObject.CompareTag("MainCamera"))
                        return c;
                return null;
            }
        }

        public static Camera[] allCameras { get { return new List<Camera>(Live()).ToArray(); } }

        // Takes over every setting of the other camera (its transform too).
        public void CopyFrom(Camera other)
        {
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            depth = other.depth;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            cullingMask = other.cullingMask;
            targetTexture = other.targetTexture;
            rect = other.rect;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        // ---- coordinate mappings (camera looks down its local +z) ----

        Vector3 ToCameraSpace(Vector3 world)
        {
            Transform tr = transform;
            return Quaternion.Inverse(tr.rotation) * (world - tr.position);
        }

        Vector3 FromCameraSpace(Vector3 local)
        {
            Transform tr = transform;
            return tr.position + tr.rotation * local;
        }

        // Half the visible height at distance z.
        float HalfHeightAt(float z)
        {
            return orthographic ? orthographicSize : z * (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = ToCameraSpace(position);
            float halfH = HalfHeightAt(local.z);
            if (halfH == 0f) return new Vector3(0.5f, 0.5f, local.z);
            float halfW = halfH * aspect;
            return new Vector3(0.5f + local.x / (2f * halfW), 0.5f + local.y / (2f * halfH), local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfH = HalfHeightAt(position.z);
            float halfW = halfH * aspect;
            Vector3 local = new Vector3((position.x - 0.5f) * 2f * halfW, (position.y - 0.5f) * 2f * halfH, position.z);
            return FromCameraSpace(local);
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            return new Vector3(rect.x * TargetWidth + position.x * pixelWidth, rect.y * TargetHeight + position.y * pixelHeight, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            float w = pixelWidth, h = pixelHeight;
            return new Vector3(w == 0f ? 0f : (position.x - rect.x * TargetWidth) / w, h == 0f ? 0f : (position.y - rect.y * TargetHeight) / h, position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) { return ViewportToScreenPoint(WorldToViewportPoint(position)); }
        public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }
    }
}
