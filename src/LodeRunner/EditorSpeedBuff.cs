/*
 * Speed-buff editor entity set up as a light single entity; on write it adds a back-stand tile
 * beneath itself only when the cell below holds neither a fixed entity nor a ladder.
 */
using Melvezo;
using LodeRunner;
using LodeRunner.Model;

namespace LodeRunner {
	[EntityListing(typeof(EditorEntity))]
	public class EditorSpeedBuff : EditorLightSingleEntity {
		public EditorSpeedBuff() {
		}
		protected override bool OnSetup(TileRow tile) {
			return SetupInternal(BlockType.SpeedBuff);
		}

		public override void Write(MapData mapData) {
			if (!IsThereFixedEntity(Pos.NextBottom) && !IsThereEntity<EditorLadder>(Pos.NextBottom)) {
				mapData.SetTile(Pos, C.BACK_LAYER, DefaultBackStand);
			}
			mapData.SetTile(Pos, C.FORE_LAYER, Tile);
		}

		public override bool IsFixed(PointI pos) {
			return false;
		}
	}
}
