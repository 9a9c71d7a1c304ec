/*
 * Base for switch-type light entities, plus four concrete switches that differ only in block type.
 * While a switch is moved, the entity directly above it is marked invalid unless it is a brick or
 * a left-right door. That entity is marked valid again on the next move or on cleanup, and
 * installation clears its reservation. Once the switch is installed, changes above it update the
 * switch's validity and light sprite.
 */
using Melvezo;
using LodeRunner;
using LodeRunner.Model;

namespace LodeRunner {
	public abstract class EditorSwitchEntity : EditorLightSingleEntity {
		/// <summary>
		/// Entity above that this switch marked invalid while being placed; it must be set valid
		/// again before being dropped.
		/// </summary>
		private EditorEntity topEntity;

		protected EditorSwitchEntity() {
		}

		protected override void OnCleanup() {
			if (topEntity != null) {
				topEntity.SetValid(true);
				topEntity = null;
			}
		}

		protected override void OnMovePreprocess() {
			if (topEntity != null) {
				topEntity.SetValid(true);
				topEntity = null;
			}
		}

		protected override void OnMove() {
			base.OnMove();
			SetLightPosition(Pos);
		}

		protected override void OnMovePostprocess() {
			this.SetValid(this.IsInstallable());

			topEntity = GetEntityAt(Pos.NextTop);
			// Bricks and left-right doors above a switch are never invalidated, matching the
			// validity rule in the reservation handler.
			if (topEntity is EditorBrick || topEntity is EditorLRDoor) {
				topEntity = null;
			}

			if (topEntity != null) {
				topEntity.SetValid(false);
			}
		}

		public override bool IsInstallable() {
			if (!Editor.IsInStock(Tile.Block, null)) {
				return false;
			}

			return base.IsInstallable();
		}

		protected override void OnInstall() {
			if (topEntity != null) {
				// Installing clears the reservation of the entity above.
				topEntity.CleanupReserve();
				topEntity = null;
			}
		}

		public override void Write(MapData mapData) {
			mapData.SetTile(Pos, C.BACK_LAYER, DefaultBackStand);
			mapData.SetTile(Pos, C.FORE_LAYER, Tile);
		}

		public override bool IsFixed(PointI pos) {
			return true;
		}

		[Handler]
		void Handler(EditorOccupancyMap.ReservationStateChanged msg) {
			if (!IsInstalled) {
				return;
			}

			foreach (var point in msg.Points) {
				if (point == Pos.NextTop) {
					var entity = GetEntityAt(point);
					SetValid(entity == null || entity is EditorBrick || entity is EditorLRDoor);
					RefreshLight();
					break;
				}
			}
		}

		[Handler]
		void Handler(EditorOccupancyMap.OccupancyStateChanged msg) {
			if (!IsInstalled) {
				SetValid(IsInstallable());
				return;
			}

			foreach (var point in msg.Points) {
				if (point == Pos.NextTop) {
					// Once the switch is installed, a blocking entity arriving above clears this
					// switch's own reservation instead of invalidating the other entity.
					var entity = OccupancyMap.GetEntityAt(point);
					if (entity == null || entity is EditorBrick || entity is EditorLRDoor) {
						RefreshLight();
					} else {
						CleanupReserve();
					}
					break;
				}
			}
		}

		private void RefreshLight() {
			// The sprite name gets a "2" suffix while something fixed sits above.
			this.Light.SetSprite(IsThereFixedEntity(Pos.NextTop) ? LightSpriteName + "2" : LightSpriteName);
		}
	}

	[EntityListing(typeof(EditorEntity))]
	public class EditorLRDoorSwitch : EditorSwitchEntity {
		public EditorLRDoorSwitch() {
		}
		protected override bool OnSetup(TileRow tile) {
			return SetupInternal(BlockType.LRDoorSwitch);
		}
	}

	[EntityListing(typeof(EditorEntity))]
	public class EditorUDDoorSwitch : EditorSwitchEntity {
		public EditorUDDoorSwitch() {
		}
		protected override bool OnSetup(TileRow tile) {
			return SetupInternal(BlockType.UDDoorSwitch);
		}
	}

	[EntityListing(typeof(EditorEntity))]
	public class EditorBigGoldSwitch : EditorSwitchEntity {
		public EditorBigGoldSwitch() {
		}
		protected override bool OnSetup(TileRow tile) {
			return SetupInternal(BlockType.BigGoldSwitch);
		}
	}

	[EntityListing(typeof(EditorEntity))]
	public class EditorSwapper : EditorSwitchEntity {
		public EditorSwapper() {
		}
		protected override bool OnSetup(TileRow tile) {
			return SetupInternal(BlockType.Swapper);
		}
	}
}
