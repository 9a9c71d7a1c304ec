/*
 * Editor entity for a two-tile-tall vertical door. It occupies its position and the cell below,
 * draws vertical rail on layer 1 and the door's top and bottom on layer 2, and writes the same
 * tiles to the back and fore layers. Validity depends on stock and on the base placement check.
 */
using Melvezo;
using LodeRunner;
using LodeRunner.Model;

namespace LodeRunner {
	[EntityListing(typeof(EditorEntity))]
	public class EditorUDDoor : EditorEntity {
		private static TileRow udDoor;
		private static TileRow udDoorBottom;
		private static TileRow railV;

		public EditorUDDoor() {
		}

		protected override bool OnSetup(TileRow tile) {
			if (!InitStatic()) {
				return false;
			}
			Size = new PointI(1, 2);

			Map.SetTile(this, PointI.Zero, 1, railV);
			Map.SetTile(this, new PointI(0, 1), 1, railV);
			Map.SetTile(this, PointI.Zero, 2, udDoor);
			Map.SetTile(this, new PointI(0, 1), 2, udDoorBottom);

			return true;
		}

		protected override void OnCleanup() {
		}

		protected override bool OnRead(MapData mapData, PointI pos) {
			if (!OnSetup(null)) {
				return false;
			}

			Pos = pos;
			return true;
		}

		protected override void OnDeploy(PointIList points) {
			points.Add(Pos);
			points.Add(Pos.NextBottom);
		}

		protected override void OnMovePostprocess() {
			this.SetValid(this.IsInstallable());
		}

		public override bool IsInstallable() {
			if (!Editor.IsInStock(BlockType.UDDoor, null)) {
				return false;
			}

			return base.IsInstallable();
		}

		public override void Write(MapData mapData) {
			mapData.SetTile(Pos, C.BACK_LAYER, railV);
			mapData.SetTile(Pos.NextBottom, C.BACK_LAYER, railV);
			mapData.SetTile(Pos, C.FORE_LAYER, udDoor);
			mapData.SetTile(Pos.NextBottom, C.FORE_LAYER, udDoorBottom);
		}

		public override bool IsFixed(PointI pos) {
			// Only the lower half counts as fixed ground.
			if (pos == this.Pos.NextBottom) {
				return true;
			}
			return false;
		}

		[Handler]
		void Handler(EditorOccupancyMap.OccupancyStateChanged msg) {
			if (!IsInstalled) {
				SetValid(IsInstallable());
			}
		}

		private bool InitStatic() {
			// udDoor is assigned last, so a failed earlier lookup leaves it null and the next
			// setup retries every lookup.
			if (udDoor != null) {
				return true;
			}

			railV = DB.FindTileByEditorAttr(Map.Tileset, "RailV");
			if (railV == null) {
				return false;
			}
			udDoorBottom = DB.FindTileByEditorAttr(Map.Tileset, "UDDoorBottom");
			if (udDoorBottom == null) {
				return false;
			}

			udDoor = DB.FindTile(Map.Tileset, BlockType.UDDoor);
			return (udDoor != null);
		}
	}
}
