/*
 * Keeps the editor camera on the entity being edited while touch gestures can pan and zoom it. The
 * camera owns a MapCamera and a CameraTouchControl and sets them up and cleans them up with
 * itself. When an entity moves or a touch is released, the camera glides to the target over 0.1
 * seconds. When the editor starts, the camera snaps to the target at once. A new press cancels any
 * glide, and alignment is skipped while a drag or pinch is active. The audio listener follows the
 * camera, and Moved is dispatched on each drag and each glide frame.
 */
using Melvezo;
using System.Collections;
using UnityEngine;


namespace LodeRunner
{
    public class EditorCamera : ResettableEntity
    {
        public class Moved : MessageBase {}

        [SceneObject("2DRoot/Camera")]
        tk2dCamera camera;

        [SceneObject("2DRoot/Listener")]
        Transform listenerTr;

        [Injection]
        EditorMap map;

        MapCamera mapCamera = new MapCamera();

        CameraTouchControl touchControl = new CameraTouchControl();

        Chore alignChore;

        EditorEntity activeEntity;

        Moved movedMsg = new Moved();


        protected override bool OnSetup()
        {
            mapCamera.Setup();
            // The camera starts at the centre of the map.
            mapCamera.MapPos = map.Size.ToVector2() / 2;

            touchControl.Setup();

            alignChore = Chore.Create(AlignChore);

            camera.ScreenCamera.backgroundColor = new Color32(49, 48, 58, 255);
            return true;
        }

        protected override void OnCleanup()
        {
            mapCamera.Cleanup();
            touchControl.Cleanup();
            Smart.Cleanup(ref alignChore);
        }

        [Handler]
        void Handler(EditorEntity.Moved msg)
        {
            // The last moved entity becomes the target for later alignments.
            activeEntity = msg.Entity;
            AlignToEntity(false);
        }

        [Handler]
        void Handler(StageEditor.Started msg)
        {
            AlignToEntity(true);
        }

        [Handler]
        void Handler(CameraTouchControl.Pressed msg)
        {
            // Stops a running glide so it does not fight the finger.
            alignChore.Reset();
        }

        [Handler]
        void Handler(CameraTouchControl.Dragged msg)
        {
            movedMsg.Dispatch();
        }

        [Handler]
        void Handler(CameraTouchControl.Released msg)
        {
            AlignToEntity(false);
        }

        IEnumerator AlignChore()
        {
            // Start and target are captured once, so a glide in progress does not follow further
            // entity moves.
            var from = mapCamera.MapPos;
            var to = GetTargetPos();

            var tracker = TimeTracker.Create(0.1f, ClockType.DateTime);
            for (; !tracker.IsIntervalOver; )
            {
                var t = Easing.CubicOut(tracker.IntervalRate01);
                mapCamera.MapPos = Vector2.Lerp(from, to, t);

                // The listener stays at the camera position on every frame of the glide.
                listenerTr.SetPositionXY(mapCamera.Pos);
                movedMsg.Dispatch();
                yield return WaitFor.Update();
            }
        }

        void AlignToEntity(bool instant)
        {
            // Any running glide is cancelled first; during a gesture nothing more happens, and the
            // Released handler aligns afterwards.
            alignChore.Reset();
            if (touchControl.IsDragging || touchControl.IsPinching)
                return;

            if (instant)
            {
                mapCamera.MapPos = GetTargetPos();
                listenerTr.SetPositionXY(mapCamera.Pos);
                return;
            }

            alignChore.Execute();
        }

        Vector2 GetTargetPos()
        {
            // Without a live entity, the current position is clamped to the map. On a 20×12 map,
            // (25, -3) becomes (20, 0).
            if (activeEntity != null && activeEntity.IsInitialized)
                return activeEntity.Center;

            var result = mapCamera.MapPos;
            result.x = Mathf.Clamp(result.x, 0, map.Size.x);
            result.y = Mathf.Clamp(result.y, 0, map.Size.y);
            return result;
        }
    }
}
