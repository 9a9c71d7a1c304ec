/*
 * Places a pooled transform at a map tile when set up. On each update it plays a gold-collected
 * effect at that tile whenever the 2f tracker reports its period over. It cleans itself up once
 * the 10f tracker's interval is over.
 */
using Melvezo;
using UnityEngine;

namespace LodeRunner
{
    public class DynEffect : ResettableEntity<PointI>, IActiveMapEntity
    {
        [PrefabPool("SpeedBuff", "2DRoot/StageOrigin")]
        private Transform tr = null;

        /// <summary>
        /// Set only by OnSetup, so it holds the tile given at the latest setup.
        /// </summary>
        public PointI Pos
        {
            get;
            private set;
        }

        /// <summary>
        /// Two separate trackers: this one paces the repeated effect, and lifeTracker bounds how
        /// long the entity stays before cleanup.
        /// </summary>
        TimeTracker tracker = TimeTracker.Create(2f, ClockType.UnityFrameTime);
        TimeTracker lifeTracker = TimeTracker.Create(10f, ClockType.UnityFrameTime);

        protected override bool OnSetup(PointI pos)
        {
            this.Pos = pos;
            tr.localPosition = Coordinates.TileToWorld(Pos, -1f);
            tr.gameObject.SetActive(true);

            return true;
        }

        protected override void OnCleanup()
        {
        }

        public override void Update()
        {
            if (tracker.IsPeriodOver)
            {
                // The effect sits at the tile position plus the bottom offset, not at the tile's
                // origin.
                Vector3 worldPos = Coordinates.MapToWorld(Pos.ToVector2() + Coordinates.TILE_BOTTOM_OFFSET, -3f);

                PlaygroundEx.Play("FX_GoldCollected", worldPos);
            }

            if (lifeTracker.IsIntervalOver)
            {
                this.Cleanup();
            }
        }
    }

}
