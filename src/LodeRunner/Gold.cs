/*
 * Gold pieces on the map: each occupies its tile and bobs while nothing below holds it up. When
 * collected, a piece plays a combo sound and effect, then cleans up. When a guard captures it, it
 * is hidden and grown one size. On release, it either drops onto a free tile or merges into gold
 * already there, upgrading that gold to Bigger and broadcasting Lost for itself. Grow() changes
 * Type and sets a pending flag, which GrowEffect consumes to swap the sprite and adjust the light.
 */
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using ParticlePlayground;

namespace LodeRunner {
	public class Gold : EntityBase, IActiveMapEntity, ICatchableMapEntity {
		public class Lost : MessageBase {
			public Gold Gold;
		}

		public PointI Pos { get; private set; }
		public GoldType Type { get; private set; }
		/// <summary>
		/// Non-null while a guard carries this gold; Update then keeps running, and PlayFX
		/// positions effects at the guard.
		/// </summary>
		public Guard Captor;

		[Injection] LightEnv lightEnv = null;
		[Injection] OccupancyMap occupancyMap = null;
		[Injection] ScoreCalculator scoreCalculator = null;

		[PrefabPool("Gold", "2DRoot/StageOrigin")] Transform tr = null;
		[PrefabPool("Gold", ChildPath = "Body")] tk2dSprite bodySprite = null;
		[PrefabPool("Gold", ChildPath = "Light")] Transform lightSpriteTr = null;

		/// <summary>
		/// Eased toward targetFloatingPower (0 or 1) by SmoothDamp, with currentVelocity holding
		/// the damping state.
		/// </summary>
		float floatingPower = 0;
		float targetFloatingPower = 0;
		float currentVelocity = 0;
		/// <summary>
		/// Set by Grow when the size increases and cleared by GrowEffect, so each growth's visuals
		/// are applied once.
		/// </summary>
		bool grown = false;

		public void Setup(PointI pos) {
			BeginSetup();

			Pos = pos;
			Captor = null;
			Type = GoldType.Normal;
			occupancyMap.Occupy(this, Pos);

			tr.localPosition = Coordinates.TileToWorld(Pos, z:-1);
			tr.gameObject.SetActive(true);
			MakeInitialiState();
			Transform fxTr = tr.Find("FX_Gold");
			fxTr.SetActive(true);
			
			CheckFloating();
			
			EndSetup();
		}

		protected override void OnCleanup() {
			occupancyMap.Unoccupy(this);
			Captor = null;
		}

		public override void Update() {
			floatingPower = Mathf.SmoothDamp(floatingPower, targetFloatingPower, ref currentVelocity, smoothTime:0.2f);
			// The 0.01 threshold keeps the motion updating until the power has nearly decayed
			// after floating stops.
			if (floatingPower > 0.01f || Captor != null) {
				// The phase offset from x*y*0.3 desynchronizes neighbours; y swings around -0.02
				// by up to 0.04*power, e.g. power 1 at t=0.5 gives 0.02.
				float t = Time.time + Pos.ToVector2().x * Pos.ToVector2().y * 0.3f;
				float y = Mathf.Sin(t * Mathf.PI) * floatingPower * 0.04f - 0.02f;
				Vector2 v = new Vector2(0, y);
				tr.localPosition = Coordinates.MapToWorld(Pos.ToVector2() + v, z:-1);
			}
		}
		
		void MakeInitialiState() {
			bodySprite.SetSprite("Gold");
			bodySprite.color = lightEnv.DarkColor;

			GameObject original = PrefabPool.GetOriginal(tr);
			Transform lightOriTr = original.FindChild<Transform>("Light");
			lightSpriteTr.localPosition = lightOriTr.localPosition;
			lightSpriteTr.localRotation = lightOriTr.localRotation;
			lightSpriteTr.localScale = lightOriTr.localScale;
		}
		
		public bool IsTouched(Vector2 checkPos) {
			// Touch box: within 0.45 tiles horizontally, and from 0.25 below to 0.65 above
			// vertically; e.g. gold at (3,5) is touched from (3.4,5.6) but not from (3.5,5).
			return Mathf.Abs(Pos.x - checkPos.x) <= 0.45f && Pos.y - 0.25f < checkPos.y && checkPos.y < Pos.y + 0.65f;
		}

		public void GrowEffect(bool withFX = true) {
			// Does nothing unless a growth is pending and the entity is initialized.
			if (!grown || !IsInitialized)
				return;
			grown = false;
			
			if (Type == GoldType.Big) {
				bodySprite.SetSprite("GoldBig");
				// Offsets add to the light's current position, so Big followed by Bigger raises it
				// by 0.07 in total until MakeInitialiState resets it.
				Vector3 p = lightSpriteTr.localPosition;
				p.y += 0.02f;
				lightSpriteTr.localPosition = p;
				lightSpriteTr.localScale = Vector3.one * 1.2f;
			}
			else if (Type == GoldType.Bigger) {
				bodySprite.SetSprite("GoldBig2");
				Vector3 p = lightSpriteTr.localPosition;
				p.y += 0.05f;
				lightSpriteTr.localPosition = p;
				lightSpriteTr.localRotation = Quaternion.Euler(0, 0, 45);
				lightSpriteTr.localScale = Vector3.one * 1.4f;
			}

			if (withFX)
				GrowFX();
		}

		[Handler(HandlerPriority.Late)]
		void Handler(Judge.GoldCollected msg) {
			if (msg.Gold != this)
				return;

			// At full combo it plays Combo4; otherwise it uses step minus one, e.g. step 2 plays
			// "GetGoldCombo1". Late priority lets this read the combo step left by earlier
			// handlers.
			if (scoreCalculator.ComboCapacity == scoreCalculator.ComboStep) {
				MasterAudio.PlaySound("GetGoldCombo4");					
			} else {
				MasterAudio.PlaySound("GetGoldCombo" + (scoreCalculator.ComboStep-1));						
			}
			PlayFX("FX_GoldCollected");
			Cleanup();
		}

		[Handler]
		void Handler(Judge.GoldCaptured msg) {
			if (msg.Gold != this)
				return;
			PlayFX("FX_GoldCollected");
			Captor = msg.Captor;
			// Frees the tile while carried, so released gold can land on it. The sprite is updated
			// silently, since the object is hidden.
			occupancyMap.Unoccupy(this);
			tr.SetActive(false);
			StopFloating();
			Grow();
			GrowEffect(false);
		}

		[Handler]
		void Handler(Guard.GoldReleased msg) {
			if (msg.Gold != this)
				return;
			Captor = null;
			Pos = msg.Pos;
			// If gold already lies on the release tile, that gold becomes Bigger whatever its
			// size, and this one is lost.
			Gold gold = occupancyMap.GetEntityAt<Gold>(Pos);
			if (gold == null) {
				occupancyMap.Occupy(this, Pos);
				tr.localPosition = Coordinates.TileToWorld(Pos, z:-1);
				tr.SetActive(true);
				CheckFloating();
				
				GrowFX();
			} else {
				gold.Type = GoldType.Bigger;
				gold.grown = true;
				gold.GrowEffect();
				
				new Lost{ Gold = this }.Dispatch();
				Cleanup();
			}
		}

		[Handler]
		void Handler(BigGoldSwitch.Activated msg) {
			Grow();
		}

		[Handler]
		void Handler(Runner.MeltGunFired msg) {
			// A melted or refilled tile directly below changes this gold's support, so floating is
			// re-evaluated.
			if (msg.Pos == Pos.NextBottom)
				CheckFloating();
		}

		[Handler]
		void Handler(Hole.Filled msg) {
			if (msg.Pos == Pos.NextBottom)
				CheckFloating();
		}

		[Handler]
		void Handler(Guard.Exiled msg) {
			// Gold carried by an exiled guard is lost with it.
			Gold gold = msg.Guard.CarriedGold;
			if (gold != null && gold == this) {
				new Lost{ Gold = this }.Dispatch();
				Cleanup();
			}
		}

		PlaygroundParticlesC PlayFX(string fxName) {
			Vector2 pos = (Captor != null ? Captor.Pos : Pos.ToVector2());
			Vector3 fxPos = Coordinates.MapToWorld(pos + Coordinates.TILE_BOTTOM_OFFSET, z:-3);
			var particle = PlaygroundEx.Play(fxName, fxPos);
			particle.SetSharedMaterialPropertyRecursive("_Color", lightEnv.DarkColor);
			return particle;
		}

		void CheckFloating() {
			// A holdable tile means the gold rests; otherwise it bobs.
			if (occupancyMap.IsHoldable(Pos, MoveAspect.None))
				 StopFloating();
			else StartFloating();
		}

		void StartFloating() {
			targetFloatingPower = 1.0f;
		}

		void StopFloating() {
			targetFloatingPower = 0.0f;
		}

		void Grow() {
			switch (Type) {
				case (GoldType.Normal): Type = GoldType.Big;    grown = true; break;
				case (GoldType.Big):    Type = GoldType.Bigger; grown = true; break;
				// Bigger is the maximum size, so no growth is flagged.
				case (GoldType.Bigger): break;
			}
		}

		void GrowFX() {		
			PlayFX("FX_GoldTransformed");
			MasterAudio.PlaySound3DAtVector3("GrowGold", Coordinates.TileToWorld(Pos), 1.0f);
		}
	}
}
