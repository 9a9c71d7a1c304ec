/*
 * Keeps the scene's Listener transform over the runner. Each Update converts the runner's map
 * position, shifted to the tile centre, into world coordinates and writes the X and Y to the
 * listener.
 */
using Melvezo;
using UnityEngine;

namespace LodeRunner
{
    //--------------------------------------------------------------------------
    // SoundListener
    //
    // SoundSource達が聞くためのリスナー
    //--------------------------------------------------------------------------

    public class SoundListener : ResettableEntity
    {
        [SceneObject("2DRoot/Listener")]
        private Transform tr;

        [Injection]
        private Runner runner;

        public SoundListener()
        {
        }

        /// @name Implementation of Entity
        //@{
        protected override bool OnSetup()
        {
            return true;
        }

        protected override void OnCleanup()
        {
        }

        /// <summary>
        /// Stage.Update calls this only while the stage is Playing and not paused, so the listener
        /// stays where it is during pauses and after the stage finishes.
        /// </summary>
        public override void Update()
        {
            Vector3 runnerPos = Coordinates.MapToWorld(runner.Pos + Coordinates.TILE_CENTER_OFFSET, 0);
            tr.SetLocalPositionXY(runnerPos);
        }
        //@}
    }
}
