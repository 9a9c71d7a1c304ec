using UnityEngine;
using Melvezo;
using LodeRunner.Model;

namespace LodeRunner
{
    //--------------------------------------------------------------------------
    // CameraController01
    //
    // The follow camera: keeps the runner in view, looks ahead while the runner
    // looks around, and zooms from the start zoom to the play zoom. Sizes are in
    // pixels with y up (Coordinates.MapToPixel): the map spans x 0..width and
    // y -height..0. CameraController02 shares its position and zoom.
    //--------------------------------------------------------------------------

    [EntityListing(typeof(CameraController))]
    public class CameraController01 : CameraController
    {
        [SceneObject("2DRoot/Camera")]
        private tk2dCamera camera;

        [Injection]
        private Runner runner;

        [Injection]
        private TileMap map;

        /// <summary>
        /// Linear zooms of the start and of play, adjusted to the screen size on mobiles.
        /// </summary>
        public float adjustedStartZoom;
        public float adjustedZoom;

        /// <summary>
        /// Linear zoom factor range (CameraController02 maps it the same way).
        /// </summary>
        private const float MIN_ZOOM_FACTOR = 0.33f;
        private const float MAX_ZOOM_FACTOR = 3.0f;

        private float zoomVelocity;
        private float lookTime;

        public CameraController01()
        {
        }

        /// <summary>
        /// Camera position (x, y) in world units; the camera keeps its z.
        /// </summary>
        public Vector2 CameraPos { get; set; }

        /// <summary>
        /// 0..1; mapped exponentially onto the camera zoom factor.
        /// </summary>
        public float LinearZoom { get; set; }

        public Vector2 MapPixelSize { get; private set; }

        /// <summary>
        /// Size of the view at the current zoom.
        /// </summary>
        public Vector2 ViewPixelSize { get; private set; }

        /// <summary>
        /// The area the view may show: the map with a margin of ViewMarginRate views around it.
        /// </summary>
        public RectF EntireAreaRect { get; private set; }

        /// @name Implementation of Entity
        //@{
        protected override bool OnSetup()
        {
            MapPixelSize = new Vector2(map.Blocks.Width * Coordinates.TILE_WIDTH, map.Blocks.Height * Coordinates.TILE_HEIGHT);

            adjustedStartZoom = AdjustZoom(CameraOptions.StartZoom, CameraOptions.MaxAdjustedStartZoom);
            adjustedZoom = AdjustZoom(CameraOptions.Zoom, CameraOptions.MaxAdjustedZoom);
            LinearZoom = adjustedStartZoom;
            zoomVelocity = 0f;
            lookTime = 0f;

            MeasureUpdate();
            CameraPos = BoundToArea(GetTargetPos());
            return true;
        }

        protected override void OnCleanup()
        {
        }

        public override void Update()
        {
            if (!Active)
                return;

            // Unscaled time, so the camera keeps following while the stage is slowed or paused.
            float dt = Time.unscaledDeltaTime;

            // From the start zoom (or where the touch camera left it) to the play zoom.
            LinearZoom = Mathf.SmoothDamp(LinearZoom, adjustedZoom, ref zoomVelocity, CameraOptions.StartZoomDuration, float.PositiveInfinity, dt);
            camera.ZoomFactor = Number.LinearToExponential(MIN_ZOOM_FACTOR, MAX_ZOOM_FACTOR, LinearZoom);
            MeasureUpdate();

            if (runner.IsLooking())
                lookTime += dt;
            else
                lookTime = 0f;

            Vector2 target = BoundToArea(GetTargetPos());
            // FollowRate is the share of the remaining distance closed per second.
            float rate = 1f - Mathf.Exp(-CameraOptions.FollowRate * dt);
            CameraPos = Vector2.Lerp(CameraPos, target, rate);
            Vector3 camPos = camera.transform.localPosition;
            camera.transform.localPosition = new Vector3(CameraPos.x, CameraPos.y, camPos.z);
        }
        //@}

        /// <summary>
        /// Updates ViewPixelSize and EntireAreaRect from the current zoom.
        /// </summary>
        public void MeasureUpdate()
        {
            float zoomFactor = Number.LinearToExponential(MIN_ZOOM_FACTOR, MAX_ZOOM_FACTOR, LinearZoom);
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : (float)Coordinates.STANDARD_SCREEN_WIDTH / Coordinates.STANDARD_SCREEN_HEIGHT;
            float viewHeight = Coordinates.STANDARD_SCREEN_HEIGHT / zoomFactor;
            ViewPixelSize = new Vector2(viewHeight * aspect, viewHeight);

            Vector2 margin = ViewPixelSize * CameraOptions.ViewMarginRate;
            EntireAreaRect = new RectF(-margin.x, -MapPixelSize.y - margin.y, MapPixelSize.x + margin.x, margin.y);
        }

        /// <summary>
        /// The runner's tile centre, moved in the look direction once the runner has looked for
        /// LookBeginTime; the look distance reaches MaxLookDistance tiles after MaxLookReachTime.
        /// </summary>
        Vector2 GetTargetPos()
        {
            Vector2 mapPos = runner.Pos + Coordinates.TILE_CENTER_OFFSET;

            if (lookTime > CameraOptions.LookBeginTime)
            {
                float reach = Mathf.Clamp01((lookTime - CameraOptions.LookBeginTime) / CameraOptions.MaxLookReachTime);
                float distance = CameraOptions.MaxLookDistance * reach;
                switch (runner.GetLookDirection())
                {
                    case MoveDirection.Left:  mapPos.x -= distance; break;
                    case MoveDirection.Right: mapPos.x += distance; break;
                    case MoveDirection.Up:    mapPos.y -= distance; break;
                    case MoveDirection.Down:  mapPos.y += distance; break;
                }
            }

            Vector3 world = Coordinates.MapToWorld(mapPos);
            return new Vector2(world.x, world.y);
        }

        /// <summary>
        /// Moves a camera position so the view stays inside EntireAreaRect.
        /// </summary>
        Vector2 BoundToArea(Vector2 pos)
        {
            RectF area = EntireAreaRect;
            RectF view = new RectF();
            view.Size = new PointF(ViewPixelSize.x, ViewPixelSize.y);
            view.SetCenter(pos.x / Coordinates.PIXEL_TO_METER, pos.y / Coordinates.PIXEL_TO_METER);
            view.Bound(area);

            PointF center = view.Center;
            return new Vector2(center.x * Coordinates.PIXEL_TO_METER, center.y * Coordinates.PIXEL_TO_METER);
        }

        /// <summary>
        /// On mobiles the zoom grows with the screen diagonal (5.1 inches up to
        /// MaxAdjustedScreenSize) toward maxAdjusted, as CameraController02 does for its zoom.
        /// </summary>
        float AdjustZoom(float zoom, float maxAdjusted)
        {
            if (!Application.isMobilePlatform)
                return zoom;

            float diagonalSize = ScreenEx.GetSizeInInch(160.0f);
            diagonalSize = Number.Clamp(5.1f, diagonalSize, CameraOptions.MaxAdjustedScreenSize);
            return Number.Proportion(5.1f, diagonalSize, CameraOptions.MaxAdjustedScreenSize, zoom, maxAdjusted);
        }
    }
}
