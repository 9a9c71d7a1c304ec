/*
 * Exposes the scene's 2D camera as a world position, a map position and a zoom factor. MapPos
 * converts through Coordinates and keeps the current z. Writing Zoom also rebuilds the camera
 * matrix. Setup only reports success.
 */
using Melvezo;
using LodeRunner.Model;
using UnityEngine;

namespace LodeRunner
{
    public class MapCamera : ResettableEntity
    {
        [SceneObject("2DRoot/Camera")]
        tk2dCamera          camera;
        [SceneObject("2DRoot/Camera")]
        Transform           cameraTr;

        public Vector3 Pos
        {
            get { return cameraTr.localPosition; }
            set { cameraTr.localPosition = value; }
        }
        public Vector2 MapPos
        {
            get { return Coordinates.WorldToMap(Pos); }
            set { Pos = Coordinates.MapToWorld(value, Pos.z); }
        }

        public float Zoom
        {
            get { return camera.ZoomFactor; }
            set { camera.ZoomFactor = value; camera.UpdateCameraMatrix(); }
        }
        public float LinearZoom
        {
            // Converts the exponential zoom factor, between the editor's minimum and maximum, to a
            // linear value. The setter converts a linear value back, so a slider can move evenly
            // across the zoom range.
            get { return Number.ExponentialToLinear(InGameEditorOptions.MinimumZoomFactor, InGameEditorOptions.MaximumZoomFactor, Zoom); }
            set { Zoom = Number.LinearToExponential(InGameEditorOptions.MinimumZoomFactor, InGameEditorOptions.MaximumZoomFactor, value); }
        }

        protected override bool OnSetup()
        {
            return true;
        }
        protected override void OnCleanup()
        {
        }
    }
}
