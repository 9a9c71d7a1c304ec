/*
 * One entry of a UIList. It keeps its own rect in list content space, placed after or before a
 * neighbour along the list's axis. It compares its edges, shifted by the list's scroll position,
 * against the list's head and tail to tell when it has moved past the visible range. It also
 * forwards press, drag, scroll and pan input to the list's ScrollView. SetList must be called
 * before any member that reads list.
 */
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// UIList를 구성하는 각각의 항목.
	/// </summary>
	[RequireComponent(typeof(BoxCollider2D))]
	public class UIListItem : UIWidget {
		private UIList list;

		/// <summary>
		/// The size comes from RecalculateItemSize and the centre from SetCenter, which also moves
		/// the transform to match.
		/// </summary>
		private Rect rect = new Rect();
		[System.NonSerialized]
		bool mPressed = false;

		private UIScrollView ScrollView {
			get { return list.ScrollView; }
		}

		private bool Horizontal {
			get { return list.Horizontal; }
		}

		public Rect Rect {
			get { return rect; }
		}

		public float HeadPosition {
			// The head is the left edge when horizontal and the top edge (yMax) when vertical.
			get { return (Horizontal ? Rect.xMin : Rect.yMax) + list.ScrollPosition; }
		}

		public float TailPosition {
			get { return (Horizontal ? Rect.xMax : Rect.yMin) + list.ScrollPosition; }
		}

		public float Center {
			get { return (Horizontal ? Rect.center.x : Rect.center.y) + list.ScrollPosition; }
		}

		public float Pos {
			get { return Horizontal ? Rect.center.x : Rect.center.y; }
		}

		public void OnClick() {
			if (list) {
				list.OnSelectedItem(this);
			}
		}

		public void RecalculateItemSize() {
			var bounds = CalculateBounds();
			rect.size = bounds.size;
		}

		public void SetList(UIList list_) {
			list = list_;
		}

		public bool IsUnderBegin() {
			// The vertical comparisons are mirrored because content runs toward negative y. "Under
			// begin" means the head edge has crossed the list head. "Out head" means even the tail
			// edge has crossed it, so the item is fully outside.
			return Horizontal ? (HeadPosition < list.HeadPosition) : (HeadPosition > list.HeadPosition);
		}

		public bool IsOverEnd() {
			return Horizontal ? (TailPosition > list.TailPosition) : (TailPosition < list.TailPosition);
		}

		public bool IsOutHead() {
			return Horizontal ? (TailPosition < list.HeadPosition) : (TailPosition > list.HeadPosition);
		}

		public bool IsOutTail() {
			return Horizontal ? (HeadPosition > list.TailPosition) : (HeadPosition < list.TailPosition);
		}

		public void SetCenter(Vector3 center) {
			rect.center = center;
			transform.localPosition = center;
		}

		public void AlignAfter(UIListItem beforeItem) {
			Vector3 center;
			// The first item starts at 0 on the list axis and is centred across it on ViewRect.
			// For example, vertically, a 40-high first item gets centre y -20, and a 30-high item
			// after it gets -40-15 = -55.
			if (beforeItem == null) {
				center = Horizontal ?
					new Vector3(Rect.width / 2, list.ViewRect.center.y) :
					new Vector3(list.ViewRect.center.x, -Rect.height / 2);
			}
			else {
				center = Horizontal ?
					new Vector3(beforeItem.Rect.xMax + Rect.width / 2, list.ViewRect.center.y) :
					new Vector3(list.ViewRect.center.x, beforeItem.Rect.yMin - Rect.height / 2);
			}

			SetCenter(center);
		}

		public void AlignBefore(UIListItem afterItem) {
			// Mirrors AlignAfter toward the head. afterItem must not be null.
			Vector3 center = Horizontal ?
				new Vector3(afterItem.Rect.xMin - Rect.width / 2, list.ViewRect.center.y) :
				new Vector3(list.ViewRect.center.x, afterItem.Rect.yMax + Rect.height / 2);

			SetCenter(center);
		}

		protected override void OnDisable() {
			// Releases the scroll view press if the item is disabled mid-press, so the view is not
			// left thinking it is still held.
			if (mPressed) {
				ScrollView.Press(false);
			}

			base.OnDisable();
		}

		void OnPress(bool pressed) {
			mPressed = pressed;

			// The press state is always recorded, but it only reaches the scroll view while the
			// item is enabled and active.
			if (enabled && NGUITools.GetActive(gameObject)) {
				ScrollView.Press(pressed);
			}
		}

		void OnDrag(Vector2 delta) {
			if (ScrollView && NGUITools.GetActive(this)) {
				ScrollView.Drag();
			}
		}

		void OnScroll(float delta) {
			if (ScrollView && NGUITools.GetActive(this)) {
				ScrollView.Scroll(delta);
			}
		}

		public void OnPan(Vector2 delta) {
			if (ScrollView && NGUITools.GetActive(this)) {
				ScrollView.OnPan(delta);
			}
		}
	}
}
