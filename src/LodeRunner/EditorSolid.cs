/*
 * Editor entity for a one-tile solid block that picks its fore-layer tile from its neighbours and
 * a cover-layer tile for its top face. Read restores both layers from map data. Moves and
 * neighbour reservation changes recompute them through RefreshSolid and RefreshDeco, and Write
 * stores them back. Tile rows are looked up from the tileset once and shared by every instance,
 * while each instance keeps its own randomly chosen cover and deco candidates.
 */
using System.Collections.Generic;
using Melvezo;
using LodeRunner;
using LodeRunner.Model;
using UnityEngine;

namespace LodeRunner {
	[EntityListing(typeof(EditorEntity))]
	public class EditorSolid : EditorEntity {
		/// <summary>
		/// Tileset rows shared by all instances; InitStatic fills them on the first setup.
		/// </summary>
		private static TileRow defaultSolid;
		private static TileRow bothSidesCutSolid;
		private static TileRow oneSideCutSolid;
		private static TileRow barRu;
		private static TileRow barLru;

		private static List<TileRow> hardCovers;
		private static List<TileRow> softCovers;
		private static List<TileRow> solidDecos;
		private static TileRow defaultBackStand;

		private TileRow selectedSolid;
		private bool flipX;
		private DecoType decoType;
		private TileRow hardCoverTile;
		private TileRow softCoverTile;
		private TileRow decoTile;
		/// <summary>
		/// Whether a plain deco is shown when something fixed sits above; it is rolled with a 20%
		/// chance.
		/// </summary>
		private bool useDeco;

		public enum DecoType {
			None,
			SoftCover,
			HardCover,
			Deco,
		}

		public EditorSolid() {
		}

		protected override bool OnSetup(TileRow tile) {
			InitStatic();
			Size = PointI.One;
			return true;
		}

		protected override void OnCleanup() {
		}

		protected override bool OnRead(MapData mapData, PointI pos) {
			if (!OnSetup(null)) {
				return false;
			}

			Pos = pos;

			SelectRandomDeco();
			// The stored fore tile and its flip flag are kept as read; reselection from the
			// neighbours only happens on a later move or refresh.
			selectedSolid = mapData.GetTileRow(C.FORE_LAYER, pos);
			flipX = ((mapData.GetFlag(C.FORE_LAYER, pos) & tk2dTileFlags.FlipX) != 0);
			var deco = mapData.GetTileRow(C.COVER_LAYER, pos);
			// The cover-layer tile is classified by which list holds it, and any other non-null
			// tile is treated as a plain deco.
			if (hardCovers.Contains(deco)) {
				decoType = DecoType.HardCover;
				hardCoverTile = deco;
			} else if (softCovers.Contains(deco)) {
				decoType = DecoType.SoftCover;
				softCoverTile = deco;
			} else if (deco != null) {
				decoType = DecoType.Deco;
				decoTile = deco;
				useDeco = true;
			} else {
				decoType = DecoType.None;
				useDeco = false;
			}

			Map.SetTile(this, PointI.Zero, 2, this.selectedSolid, flipX ? tk2dTileFlags.FlipX : tk2dTileFlags.None);
			Map.SetTile(this, PointI.Zero, 3, deco);

			return true;
		}

		protected override void OnMovePostprocess() {
			SetValid(IsInstallable());

			SelectRandomDeco();
			RefreshSolid();
			RefreshDeco();
		}

		public override bool IsInstallable() {
			if (!Editor.IsInStock(BlockType.Solid, null)) {
				return false;
			}

			return base.IsInstallable();
		}

		/// <summary>
		/// Installing onto an already installed solid cycles to the next cover or deco tile and
		/// clears IsInstalled.
		/// </summary>
		protected override void OnInstall() {
			if (IsInstalled) {
				SelectNextDeco();
				IsInstalled = false;
			}
		}

		public override void Write(MapData mapData) {
			// Only the fully supported solid gets a back-stand tile on the back layer.
			if (this.selectedSolid == defaultSolid) {
				mapData.SetTile(Pos, C.BACK_LAYER, defaultBackStand);
			}
			mapData.SetTile(Pos, C.FORE_LAYER, this.selectedSolid, flipX ? tk2dTileFlags.FlipX : tk2dTileFlags.None);

			mapData.SetTile(Pos, C.COVER_LAYER, GetCurrentDeco());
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
				// A taxi distance of 1 covers the four orthogonal neighbours, whose changes can
				// alter this cell's cut shape or cover; the loop stops at the first match so the
				// refresh runs once.
				if (point != Pos && point.TaxiDistance(Pos) < 2) {
					RefreshSolid();
					RefreshDeco();

					DispatchRefreshed();
					break;
				}
			}
		}

		[Handler]
		void Handler(EditorOccupancyMap.OccupancyStateChanged msg) {
			if (!IsInstalled) {
				SetValid(IsInstallable());
			}
		}

		[Handler]
		void Handler(Refreshed msg) {
			// Exact type check: a bar directly below changes the support rules used in
			// RefreshSolid.
			if (msg.Entity.GetType() == typeof(EditorBar)) {
				if (msg.Entity.Pos == Pos.NextBottom) {
					RefreshSolid();
					DispatchRefreshed();
				}
			}
		}

		private void InitStatic() {
			// defaultSolid serves as the loaded marker, so the lookups run only while it is still
			// null.
			if (defaultSolid != null) {
				return;
			}

			defaultSolid = DB.FindTileByEditorAttr(Map.Tileset, "DefaultSolid");
			bothSidesCutSolid = DB.FindTileByEditorAttr(Map.Tileset, "BothSidesCutSolid");
			oneSideCutSolid = DB.FindTileByEditorAttr(Map.Tileset, "OneSideCutSolid");
			barRu = DB.FindTileByEditorAttr(Map.Tileset, "BarRU");
			barLru = DB.FindTileByEditorAttr(Map.Tileset, "BarLRU");

			hardCovers = DB.FindTilesByEditorAttr(Map.Tileset, "SolidHardCover");
			softCovers = DB.FindTilesByEditorAttr(Map.Tileset, "SolidSoftCover");
			solidDecos = DB.FindTilesByEditorAttr(Map.Tileset, "SolidDeco");
			defaultBackStand = DB.FindTileByEditorAttr(Map.Tileset, "DefaultBackStand");
		}

		private void SelectNextDeco() {
			if (decoType == DecoType.SoftCover) {
				// Moves from the current tile's index to the next one with RotateInc over the list
				// count.
				var i = softCovers.IndexOf(softCoverTile).RotateInc(softCovers.Count);
				this.softCoverTile = softCovers[i];
			} else if (decoType == DecoType.HardCover) {
				var i = hardCovers.IndexOf(hardCoverTile).RotateInc(hardCovers.Count);
				this.hardCoverTile = hardCovers[i];
			} else {
				// For any other kind, a new 20% roll chooses between a plain deco, advanced to the
				// next one in the list, and no deco.
				useDeco = RandomEx.Probability(0.2f);
				decoType = useDeco ? DecoType.Deco : DecoType.None;
				if (decoType == DecoType.Deco) {
					var i = solidDecos.IndexOf(decoTile).RotateInc(solidDecos.Count);
					this.decoTile = solidDecos[i];
				}
			}
		}

		private void RefreshSolid() {
			var bottomPos = Pos.NextBottom;
			// A ladder below also counts as support, although it is checked apart from fixed
			// entities.
			var existsBottom = IsThereFixedEntity(bottomPos) || OccupancyMap.IsThere<EditorLadder>(bottomPos);
			var existsLeft = IsThereFixedEntity(Pos.NextLeft);
			var existsRight = IsThereFixedEntity(Pos.NextRight);
			
			var barEnt = OccupancyMap.GetEntityAt<EditorBar>(bottomPos);
			if (barEnt != null) {
				TileRow tileRow;
				tk2dTileFlags flags;
				// Reads the bar's layer-2 tile at the cell below: BarLRU counts as support from
				// below, while BarRU counts as a side neighbour, the left one when flipped and the
				// right one otherwise.
				Map.GetTile(barEnt, bottomPos - barEnt.Pos, 2, out tileRow, out flags);
				if (tileRow == barLru) {
					existsBottom = true;
				} else if (tileRow == barRu) {
					if ((flags & tk2dTileFlags.FlipX) != 0) {
						existsLeft = true;
					} else {
						existsRight = true;
					}
				}
			}

			flipX = false;
			// Example: a left neighbour only, with nothing below, picks oneSideCutSolid with flipX
			// false, and a right neighbour only flips it; both sides, or any support below, give
			// defaultSolid.
			if (existsBottom || ((existsLeft && existsRight))) {
				selectedSolid = defaultSolid;
			} else if (existsLeft || existsRight) {
				selectedSolid = oneSideCutSolid;
				flipX = existsRight;
			} else {
				selectedSolid = bothSidesCutSolid;
			}

			Map.SetTile(this, PointI.Zero, 2, selectedSolid, flipX ? tk2dTileFlags.FlipX : tk2dTileFlags.None);
		}

		private void RefreshDeco() {
			// With nothing fixed above, the top face gets a cover, hard over a ladder or a
			// blocking exit cell and soft otherwise; with something fixed above, the rolled deco
			// or nothing is used.
			var isThereEntity = IsThereFixedEntity(Pos.NextTop);
			if (!isThereEntity) {
				if (IsHardCoverBlock(Pos.NextTop)) {
					decoType = DecoType.HardCover;
				} else {
					decoType = DecoType.SoftCover;
				}
			} else {
				decoType = useDeco ? DecoType.Deco : DecoType.None;
			}

			var tile = GetCurrentDeco();
			Map.SetTile(this, PointI.Zero, 3, tile);
		}

		private void SelectRandomDeco() {
			var i = UnityEngine.Random.Range(0, hardCovers.Count);
			this.hardCoverTile = hardCovers[i];
			i = UnityEngine.Random.Range(0, softCovers.Count);
			this.softCoverTile = softCovers[i];
			i = UnityEngine.Random.Range(0, solidDecos.Count);

			this.decoTile = solidDecos[i];
			this.useDeco = RandomEx.Probability(0.2f);
		}

		private bool IsHardCoverBlock(PointI pos) {
			var ent = GetEntityAt(pos);
			if (ent == null) {
				return false;
			}

			if (ent.GetType() == typeof(EditorLadder)) {
				return true;
			}

			if (ent.GetType() == typeof(EditorExit)) {
				TileRow tileRow;
				tk2dTileFlags flags;
				// An exit cell counts as hard only when the exit has a layer-2 tile at that
				// offset.
				Map.GetTile(ent, pos - ent.Pos, 2, out tileRow, out flags);
				return (tileRow != null);	// ノンブロック状態以外は裏舗装不可
			}

			return false;
		}

		private TileRow GetCurrentDeco() {
			switch (decoType) {
				case DecoType.SoftCover:
					return softCoverTile;
				case DecoType.HardCover:
					return hardCoverTile;
				case DecoType.Deco:
					return decoTile;
				default:
					return null;
			}
		}
	}
}
