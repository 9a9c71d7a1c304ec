/*
 * Before each render, copies the original camera's settings onto this camera, then draws only the
 * chosen layers on top without clearing.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class PostOverlayCamera : MonoBehaviour {
    public Camera OriginalCamera;
    public LayerMask CullingMask;
    
    private Camera postCamera;
    
    private void Start()
    {
        this.postCamera = this.GetComponent<Camera>();
    }

    private void OnPreRender()
    {
        if (this.postCamera == null) {
            return;
        }

        this.postCamera.CopyFrom(this.OriginalCamera);
        // Must follow CopyFrom, which overwrites the clear flags and culling mask.
        this.postCamera.clearFlags = CameraClearFlags.Nothing;
        this.postCamera.cullingMask = CullingMask;
    }
        
}
