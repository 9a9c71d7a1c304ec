/*
 * Turns pointer input on one screen widget into panning and zooming of the map camera. The press
 * and release handlers keep a table of held touch ids, and RefreshValidTouches drops ids whose
 * touch has ended or been cancelled and copies in the latest touch data. ResetTouch then picks
 * drag or pinch mode and assigns a first and second finger, storing their starting positions. The
 * drag handler applies the movement since the last sample to the camera position or zoom, and the
 * scroll handler adds the wheel delta to the zoom. Pressed is dispatched when at most one touch is
 * held, Dragged on every move or scroll, and Released once no touches remain.
 */
using UnityEngine;
using System.Collections.Generic;
using Melvezo;
using System.Linq;


namespace LodeRunner
{
    public class CameraTouchControl : ResettableEntity
    {
        public class Pressed : MessageBase {}
        public class Dragged : MessageBase {}
        public class Released : MessageBase {}

        /// <summary>
        /// Set only by ResetTouch: pinching means exactly two held touches; dragging means one or
        /// three or more touches, or a press with none. Both are false after a release that leaves
        /// no touches.
        /// </summary>
        public bool IsDragging { get; protected set; }
        public bool IsPinching { get; protected set; }

        [Injection]
        MapCamera mapCamera;

        [SceneObject("2DRoot/Camera")]
        Camera camera;

        /// <summary>
        /// Last sampled screen positions; the delta methods overwrite them, so each call measures
        /// movement since the previous call.
        /// </summary>
        Vector2 firstFingerPosition;
        Vector2 secondFingerPosition;

        Pressed pressedMsg = new Pressed();
        Dragged draggedMsg = new Dragged();
        Released releasedMsg = new Released();

        /// <summary>
        /// Keyed by fingerId; a press stores an empty Touch that RefreshValidTouches replaces with
        /// live data.
        /// </summary>
        Dictionary<int, Touch> validTouches = new Dictionary<int, Touch>();
        /// <summary>
        /// Scratch set reused on each refresh.
        /// </summary>
        HashSet<int> invalidTouches = new HashSet<int>();
        /// <summary>
        /// -1 means no finger is assigned, and the mouse position is used instead.
        /// </summary>
        int firstFingerId = -1;
        int secondFingerId = -1;

        
        protected override bool OnSetup()
        {
            return true;
        }

        protected override void OnCleanup()
        {
            validTouches.Clear();
            firstFingerId = -1;
            secondFingerId = -1;
        }

        [Handler("ScreenPanel/ScreenWidget")]
        void Handler_ScreenWidget(UIAssistant.Pressed msg)
        {
            // Only non-negative ids are stored, so any other press leaves the table unchanged and
            // is treated as mouse input.
            if (UICamera.currentTouchID > -1)
            {
                validTouches.Add(UICamera.currentTouchID, new Touch());
            }
            // Refreshing first lets ResetTouch read the real position of the new touch instead of
            // the empty placeholder.
            RefreshValidTouches();
            ResetTouch(true);

            // A second finger joining to start a pinch does not dispatch Pressed again.
            if (validTouches.Count <= 1)
                pressedMsg.Dispatch();
        }

        [Handler("ScreenPanel/ScreenWidget")]
        void Handler_ScreenWidget(UIAssistant.Dragged msg)
        {
            RefreshValidTouches();

            // ResetTouch never sets both modes together, so at most one of these applies.
            if (IsDragging)
                mapCamera.Pos += GetDragDelta();

            if (IsPinching)
                mapCamera.LinearZoom = Mathf.Clamp01(mapCamera.LinearZoom + GetPinchDelta());

            draggedMsg.Dispatch();
        }

        [Handler("ScreenPanel/ScreenWidget")]
        void Handler_ScreenWidget(UIAssistant.Released msg)
        {
            if (UICamera.currentTouchID > -1)
            {
                validTouches.Remove(UICamera.currentTouchID);
            }
            RefreshValidTouches();
            // Passing false means a release that leaves no touches turns both modes off. Lifting
            // one finger of a pinch leaves one touch, so dragging resumes, and the finger
            // positions are sampled again so the camera does not jump.
            ResetTouch(false);

            if (validTouches.Count == 0)
                releasedMsg.Dispatch();
        }

        [Handler("ScreenPanel/ScreenWidget")]
        void Handler_ScreenWidget(UIAssistant.Scrolled msg)
        {
            mapCamera.LinearZoom = Mathf.Clamp01(mapCamera.LinearZoom + msg.Delta);
            draggedMsg.Dispatch();
        }

        void RefreshValidTouches()
        {
            invalidTouches.Clear();
            // Looks up each tracked id in Input.touches; an id with no matching touch keeps
            // isValid true and stays tracked.
            foreach (var id in validTouches.Keys)
            {
                var isValid = true;
                for (var i = 0; i < Input.touchCount; ++i)
                {
                    var touch = Input.touches[i];
                    if (id == touch.fingerId)
                    {
                        isValid = (touch.phase != TouchPhase.Ended) && (touch.phase != TouchPhase.Canceled);
                        break;
                    }
                }

                if (!isValid)
                    invalidTouches.Add(id);
            }


            // Removal runs in a second pass because changing a Dictionary while enumerating its
            // Keys throws InvalidOperationException.
            foreach (var id in invalidTouches)
            {
                validTouches.Remove(id);

                if (firstFingerId == id)
                    firstFingerId = -1;

                if (secondFingerId == id)
                    secondFingerId = -1;
            }

            // Touch is a struct, so each frame's copy must be stored again for positions to be
            // current.
            for (var i = 0; i < Input.touchCount; ++i)
            {
                var touch = Input.touches[i];
                if (validTouches.ContainsKey(touch.fingerId))
                    validTouches[touch.fingerId] = touch;
            }
        }

        Vector3 GetDragDelta()
        {
            // The old sample becomes prevPos and the new one is stored for the next call.
            var currPos = firstFingerPosition;
            firstFingerPosition = (firstFingerId == -1) ? (Vector2)Input.mousePosition : validTouches[firstFingerId].position;
            var prevPos = currPos;

            var isInversed = Model.Storage.InverseEditorCursor || Model.InGameEditorOptions.InverseCursorMove;
            var worldPrevPos = Coordinates.UIToWorld(camera, prevPos);
            var worldCurrPos = Coordinates.UIToWorld(camera, firstFingerPosition);
            // By default the result is previous minus current. A finger moving from world x 4 to x
            // 6 gives -2 on x, and either inverse option turns it into +2.
            return isInversed ? (worldCurrPos - worldPrevPos) : (worldPrevPos - worldCurrPos);
        }

        float GetPinchDelta()
        {
            // A pinch needs both fingers assigned; otherwise zoom is left unchanged.
            if (firstFingerId == -1 || secondFingerId == -1)
            {
                Debug.LogWarning("Touch not ready for pinch");
                return 0;
            }

            var prevFirstFingerPos = Coordinates.UIToWorld(camera, firstFingerPosition);
            var prevSecondFingerPos = Coordinates.UIToWorld(camera, secondFingerPosition);
            var prevDistance = Vector2.Distance(prevFirstFingerPos, prevSecondFingerPos);

            firstFingerPosition = validTouches[firstFingerId].position;
            secondFingerPosition = validTouches[secondFingerId].position;

            var currFirstFingerPos = Coordinates.UIToWorld(camera, firstFingerPosition);
            var currSecondFingerPos = Coordinates.UIToWorld(camera, secondFingerPosition);
            var currDistance = Vector2.Distance(currFirstFingerPos, currSecondFingerPos);

            // The change in finger distance, in world units, is divided by 5. Fingers spreading
            // from 3 to 4 units apart add 0.2 to the zoom.
            return (currDistance - prevDistance) / 5;
        }

        void ResetTouch(bool pressed)
        {
            var validTouchCount = validTouches.Count;
            IsPinching = (validTouchCount == 2);
            IsDragging = (!IsPinching && validTouchCount > 0);
            // A press with no tracked touches is a mouse press, so dragging is enabled for it.
            if (pressed && validTouches.Count == 0)
                IsDragging = true;

            if (validTouchCount > 0)
            {
                // The first finger is kept while it is held; otherwise the first key is taken and
                // the second finger is cleared so it is chosen again below.
                if (!validTouches.ContainsKey(firstFingerId))
                {
                    firstFingerId = validTouches.Keys.First();
                    secondFingerId = -1;
                }

                // Sampling positions on every press and release makes the next delta start from
                // here.
                firstFingerPosition = validTouches[firstFingerId].position;
            }
            else
            {
                firstFingerId = -1;
                firstFingerPosition = Input.mousePosition;
            }

            if (validTouchCount > 1)
            {
                // With more than one touch, a key other than the first finger always exists.
                if (!validTouches.ContainsKey(secondFingerId))
                    secondFingerId = validTouches.Keys.First((key) => key != firstFingerId);

                secondFingerPosition = validTouches[secondFingerId].position;
            }
            else
            {
                secondFingerId = -1;
                secondFingerPosition = Input.mousePosition;
            }
        }
    }
}
