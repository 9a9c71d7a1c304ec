/*
 * Drives the editor's tile cursor widget: it follows whichever editor entity is being moved, eases
 * toward that entity's center and size each frame, pulses a glow, and can show a
 * remaining-placement counter. EditorEntity.Moved messages set the targets, Update eases the shown
 * values and redraws, and RefreshView turns map coordinates into widget pixels relative to the
 * camera. Those pixels are scaled by the map zoom and by a resolution factor computed at setup.
 * Hide and Show only set a flag; while it is set, the next Moved snaps instead of easing.
 * Deactivate makes Moved messages ignored until Activate.
 */
using Melvezo;
using LodeRunner;
using LodeRunner.Model;
using UnityEngine;

namespace LodeRunner {
	public class EditorFocus : ResettableEntity {
		[SceneObject("UIRoot/EditorPanel/TileCursorWidget")]
		private UIWidget focusWidget;
		[SceneObject("UIRoot/EditorPanel/TileCursorWidget/Glow")]
		private UISprite focusGlow;
		[SceneObject("UIRoot/EditorPanel/TileCursorWidget/Label")]
		private UILabel label;

		[SceneObject("2DRoot/Camera")]
		private Transform cameraTr;

		[Injection]
		private MapCamera mapCamera;
		[Injection]
		private StageEditorDomain domain;

		/// <summary>
		/// Resolution scale applied together with the map zoom; it stays 1 when running in the
		/// Windows or macOS editor.
		/// </summary>
		private float zoomFix = 1.0f;
		private bool isActive;
		private bool isHide;
		private Vector2 centerPos;
		private Vector2 focusSize;

		private Vector2 targetCenterPos;
		private Vector2 targetFocusSize;

		private Vector2 posVelocity;
		private Vector2 sizeVeloocity;

		private System.Type entityType;

		public EditorFocus() {
		}

		protected override bool OnSetup() {
			CalcZoomFixForResolution();
			isActive = true;
			Hide();
			return true;
		}

		protected override void OnCleanup() {
			entityType = null;
		}

		public override void Update() {
			// A 0.003 second smooth time makes the easing nearly immediate, and unscaled delta
			// time keeps the cursor moving even when Time.timeScale is 0.
			centerPos = Vector2.SmoothDamp(centerPos, targetCenterPos, ref posVelocity, 0.003f, Mathf.Infinity, Time.unscaledDeltaTime);
			focusSize = Vector2.SmoothDamp(focusSize, targetFocusSize, ref sizeVeloocity, 0.003f, Mathf.Infinity, Time.unscaledDeltaTime);

			// Falls from 1 to 0 and back once per second of unscaled time; Number.Proportion then
			// turns it into the glow alpha.
			var glow = (Mathf.Cos(Time.unscaledTime * Mathf.PI * 2) + 1) / 2;
			focusGlow.alpha = Number.Proportion(0f, glow, 1f, 0.5f, 1f);

			RefreshView();
		}

		[Handler]
		void Handler(EditorEntity.Moved msg) {
			if (!isActive) {
				return;
			}

			var entity = msg.Entity;
			if (entityType != entity.GetType()) {
				entityType = entity.GetType();
				RefreshLabel();
			}

			// While hidden, the instant flag snaps the current values onto the targets, so the
			// cursor does not glide in from its last spot.
			SetCenter(entity.Center, isHide);
			SetSize(entity.Size.ToVector2(), isHide);
			if (isHide) {
				RefreshView();
				Show();
			}
		}

		[Handler]
		void Handler(StageEditor.Started msg) {
			SetCenter(targetCenterPos, true);
			SetSize(targetFocusSize, true);
			RefreshView();
		}

		[Handler]
		void Handler(EditorCamera.Moved msg) {
			RefreshView();
		}

		[Handler]
		void Handler(EditorOccupancyMap.OccupancyStateChanged msg) {
			RefreshLabel();
		}

		public void Activate() {
			isActive = true;
		}

		public void Deactivate() {
			isActive = false;
			Hide();
		}

		private void Hide() {
			isHide = true;
		}

		private void Show() {
			isHide = false;
		}

		private void SetCenter(Vector2 pos, bool instant) {
			targetCenterPos = pos;
			if (instant) {
				centerPos = pos;
			}
		}

		private void SetSize(Vector2 size, bool instant) {
			targetFocusSize = size;
			if (instant) {
				focusSize = size;
			}
		}

		private void RefreshView() {
			// Example: zoom 2, zoomFix 1 and a focus size of (1, 2) give a 96 by 256 widget.
			var width = 48f * mapCamera.Zoom * zoomFix;
			var height = 64f * mapCamera.Zoom * zoomFix;
			
			focusWidget.width = Mathf.RoundToInt(width * focusSize.x);
			focusWidget.height = Mathf.RoundToInt(height * focusSize.y);

			// Measures the eased center relative to the camera in map units, then converts it to
			// pixels with the same zoom scaling as the size.
			focusWidget.cachedTransform.localPosition = (Coordinates.MapToPixel(-Coordinates.WorldToMap(cameraTr.localPosition) + centerPos) * mapCamera.Zoom * zoomFix);
		}

		private void CalcZoomFixForResolution() {
			if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor) {
				return;
			}

			var nativeResolution = tk2dCamera.Instance.NativeResolution;
			var displayResolution = new Vector2(Screen.width, Screen.height);
			// Example: a 1920x1080 display over a 960x640 native resolution gives 2 and 1.6875,
			// and the smaller, 1.6875, is used.
			var hor = displayResolution.x / nativeResolution.x;
			var ver = displayResolution.y / nativeResolution.y;
			zoomFix = Mathf.Min(hor, ver);
		}

		private void RefreshLabel() {
			var editor = domain.Editor;
			var tile = editor.SelectedTile;
			
			var installedCount = editor.GetInstalledEntityCount(tile.Block, tile.PlayAttr);
			var maxCount = editor.GetMaxEntityCount(tile.Block, tile.PlayAttr);
			// The counter shows only for tiles that allow more than one placement, and the
			// remaining count is clamped at 0, so 4 installed of a maximum of 3 reads 0/3.
			label.SetActive(maxCount > 1);
			if (maxCount > 1) {
				label.text = string.Format("{0}/{1}", Mathf.Max(0, maxCount - installedCount), maxCount);
			}
		}
	}
}
