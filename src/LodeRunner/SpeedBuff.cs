/*
 * Implements a speed pickup that occupies a tile until a Judge.SpeedBuffTouched naming it arrives;
 * it then plays a sound and cleans itself up, which releases the tile.
 */
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;

namespace LodeRunner {
    public class SpeedBuff : EntityBase, IActiveMapEntity, ICatchableMapEntity {

        [Injection]
        OccupancyMap occupancyMap = null;
        [PrefabPool("SpeedBuff", "2DRoot/StageOrigin", null)]
        Transform tr = null;

        public PointI Pos { get; private set; }

        public SpeedBuff() {}

        public void Setup(PointI pos) {
            BeginSetup();

            Pos = pos;
            occupancyMap.Occupy(this, Pos);

            tr.localPosition = Coordinates.TileToWorld(Pos, -1.0f);

            tr.gameObject.SetActive(true);

            EndSetup();
        }

        protected override void OnCleanup() {
            occupancyMap.Unoccupy(this);
        }

        public bool IsTouched(Vector2 checkPos) {
            // Touch box relative to the tile: within 0.45 horizontally and between 0.25 below and
            // 0.65 above. For Pos (3,2), the point (3.4,2.6) touches, but (3.5,2.0) and (3,2.65)
            // do not.
            return (Mathf.Abs(Pos.x - checkPos.x) <= 0.45f && Pos.y - 0.25f < checkPos.y && checkPos.y < Pos.y + 0.65f);
        }

        [Handler]
        void Handler(Judge.SpeedBuffTouched msg) {
            // The message may name another buff, so only the instance it names reacts.
            if (msg.SpeedBuff != this) return;

            MasterAudio.PlaySound("GetGold");
            // Cleanup runs OnCleanup, which removes the buff from the occupancy map.
            Cleanup();
        }
    }
}
