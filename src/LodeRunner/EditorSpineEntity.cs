/*
 * Base for editor entities shown as a pooled Spine character skeleton rather than as tiles, and
 * written as a single fore-layer tile. Subclasses call SetupInternal, which spawns the skeleton
 * under the map base in a frozen standing pose at the covered scale. Installing plays a landing
 * animation at the default scale. The skeleton is hidden when an equal entity already holds its
 * cell, and it is returned to the pool on cleanup.
 */
using Melvezo;
using LodeRunner;
using LodeRunner.Model;
using Spine.Unity;
using UnityEngine;

namespace LodeRunner {
	public abstract class EditorSpineEntity : EditorEntity {
		[SceneObject("2DRoot/MapBase")]
		private Transform mapBaseTr;

		protected Transform Spine;
		protected SkeletonAnimation Anim;

		/// <summary>
		/// The slightly smaller covered scale is used from spawn until installation switches to the
		/// default scale.
		/// </summary>
		protected readonly Vector3 DefaultStateScale = new Vector3(0.125f, 0.125f, 1.0f);
		protected readonly Vector3 CoveredStateScale = new Vector3(0.12f, 0.12f, 1.0f);

		protected EditorSpineEntity() {
		}

		public TileRow Tile { get; protected set; }

		protected override void OnCleanup() {
			PrefabPool.Despawn(Spine, true);
		}

		protected override void OnMove() {
			SetSpinePosition(Pos);
		}

		protected override void OnMovePostprocess() {
			this.SetValid(this.IsInstallable());
			// The preview skeleton hides while an equal entity already occupies this cell.
			Spine.SetActive(!IsEqual(GetEntityAt(Pos)));
		}

		protected override void OnInstall() {
			if (IsInstalled) {
				return;
			}
			Spine.localScale = DefaultStateScale;
			Anim.timeScale = 1.0f;
			Anim.state.SetAnimation(0, SpineMotion.Land.ToAnimName(), false);
		}

		public override void Write(MapData mapData) {
			mapData.SetTile(Pos, C.FORE_LAYER, Tile);
		}

		public override bool IsFixed(PointI pos) {
			return false;
		}

		public override bool IsEqual(EditorEntity entity) {
			// The Tile comparison only runs once base.IsEqual holds.
			return base.IsEqual(entity) && ((EditorSpineEntity)(object)entity).Tile == Tile;
		}

		public override string GetInstallSound() {
			return "Landing";
		}

		[Handler]
		void Handler(StageEditorDomain.Initialized msg) {
			Anim.state.ClearTracks();
			// On editor initialization the skeleton returns to a frozen standing pose, undoing any
			// landing animation.
			Anim.timeScale = 0.0f;
			Anim.state.SetAnimation(0, SpineMotion.Standing.ToAnimName(), false);
		}

		[Handler]
		void Handler(EditorOccupancyMap.ReservationStateChanged msg) {
			if (!IsInstalled) {
				return;
			}

			foreach (var point in msg.Points) {
				if (point != Pos) {
					continue;
				}

				var entity = OccupancyMap.GetReserveEntityAt(Pos);
				// While installed, the skeleton shows only if its cell has no reservation or a
				// reservation for an equal entity.
				Spine.SetActive(entity == null || IsEqual(entity));
			}
		}

		[Handler]
		void Handler(EditorOccupancyMap.OccupancyStateChanged msg) {
			if (!IsInstalled) {
				SetValid(IsInstallable());
			}
		}

		protected bool SetupInternal(TileRow tileRow, string characterId, bool flipX) {
			if (!InitSpine(characterId, flipX)) {
				return false;
			}

			Tile = tileRow;
			Size = PointI.One;
			return true;
		}

		protected bool InitSpine(string characterId, bool flipX) {
			// Fails when the id is null, the character is unknown, or the pooled prefab named
			// after the skeleton cannot be spawned; the caller then fails setup.
			if (characterId == null) {
				return false;
			}
			var characterRow = DB.CharacterTable.Find(characterId);
			if (characterRow == null) {
				return false;
			}

			var uiObj = PrefabPool.Spawn(characterRow.Skeleton + "SideSpine", mapBaseTr, null, false);
			if (uiObj == null) {
				return false;
			}
			Spine = uiObj.transform;
			Spine.localScale = CoveredStateScale;
			Spine.SetLayer("2D", true);
			Spine.SetActive(true);

			Anim = Spine.GetComponent<SkeletonAnimation>();
			Anim.state.ClearTracks();
			// A time scale of 0 freezes the standing pose until installation plays the landing.
			Anim.timeScale = 0.0f;
			Anim.state.SetAnimation(0, SpineMotion.Standing.ToAnimName(), false);
			Anim.Skeleton.FlipX = flipX;
			Anim.SetSkin(characterRow.Skin);
			Anim.Skeleton.SetColor(Color.white);

			Spine.RemoveComponent<SpineAssistant>(false);

			return true;
		}

		protected void SetSpinePosition(PointI pos) {
			Spine.localPosition = Coordinates.MapToWorld(pos.ToVector2() + Coordinates.TILE_BOTTOM_OFFSET, -3f);
			Spine.SetOrderFromZ(-10f);
		}
	}
}
