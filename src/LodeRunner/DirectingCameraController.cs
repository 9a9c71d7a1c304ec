/*
 * A camera controller that tweens the tk2d camera's local position and zoom factor, each on its
 * own timer with an easing function supplied by the caller. Move and Zoom record the start and
 * target values, create a TimeTracker and raise a flag. Update, only while Active, advances
 * whichever tweens are flagged and clears each flag once its interval is over. Updating reports
 * whether either tween is still running. A new call restarts that tween from the camera's current
 * value.
 */
using System;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    [EntityListing(new[] { typeof(CameraController) })]
    public class DirectingCameraController : CameraController
    {
        //===============================================================================
        // 선언
        //===============================================================================
        #region // Declarations ------------------------------------------------

        //----- 필수 의존성
        [SceneObject("2DRoot/Camera")] tk2dCamera camera;

        //----- 내부 상태 멤버
        bool                   updateMove;
        // Raised by Move and Zoom and cleared by UpdateMove and UpdateZoom; the two tweens run
        // independently.
        bool                   updateZoom;
        Vector3                fromPosition;
        Vector3                toPosition;
        float                  fromZoom;
        float                  toZoom;
        TimeTracker            positionTimeTracker;
        TimeTracker            zoomTimeTracker;
        Func<float, float>     moveEasing;
        Func<float, float>     zoomEasing;
        #endregion

        //===============================================================================
        // 생성자
        //===============================================================================
        #region // Initializaition -----------------------------------------------

        #endregion

        //===============================================================================
        // 일반
        //===============================================================================
        #region // Properties -----------------------------------------------------
        public bool Updating { get { return updateMove || updateZoom; } }
        #endregion

        #region // Commands -------------------------------------------------------
        protected override bool OnSetup()
        {
            // Nothing needs to be prepared; tweens start only when Move or Zoom is called.
            return true;
        }
        protected override void OnCleanup()
        {
        }

        public override void Update()
        {
            if (Active)
            {
                if (updateMove)
                {
                    UpdateMove();
                }
                if (updateZoom)
                {
                    UpdateZoom();
                }
            }
        }

        public void Move(Vector2 mapPos, float time, Func<float, float> easing)
        {
            moveEasing = easing;
            fromPosition = camera.transform.localPosition;
            // The target keeps the current z, so only x and y are interpolated.
            toPosition = Coordinates.MapToWorld(mapPos, fromPosition.z);
            positionTimeTracker = TimeTracker.Create(time, ClockType.DateTime);
            updateMove = true;
        }

        public void Zoom(float zoomFactor, float time, Func<float, float> easing)
        {
            zoomEasing = easing;
            fromZoom = camera.ZoomFactor;
            toZoom = zoomFactor;
            zoomTimeTracker = TimeTracker.Create(time, ClockType.DateTime);
            updateZoom = true;
        }
        #endregion

        //===============================================================================
        // 내부
        //===============================================================================
        #region // Misc -----------------------------------------------------------
        void UpdateMove()
        {
            // Easing maps linear progress to a rate. With linear easing and a time of 2, after 0.5
            // s the rate is 0.25 and the camera is a quarter of the way to the target.
            float rate = moveEasing(positionTimeTracker.IntervalRate01);
            camera.transform.localPosition = Vector3.Lerp(fromPosition, toPosition, rate);

            // The position is written before the check, so the frame on which the interval ends
            // still applies that frame's eased value.
            if (positionTimeTracker.IsIntervalOver)
            {
                updateMove = false;
            }
        }
        void UpdateZoom()
        {
            float rate = zoomEasing(zoomTimeTracker.IntervalRate01);
            // Same pattern as UpdateMove, applied to the zoom factor.
            camera.ZoomFactor = Mathf.Lerp(fromZoom, toZoom, rate);

            if (zoomTimeTracker.IsIntervalOver)
            {
                updateZoom = false;
            }
        }
        #endregion
    }
}
