/*
 * Virtualizes a long list inside an NGUI scroll view. Every entry's data lives in listData, but
 * only the contiguous range headIndex..tailIndex has live UIListItem objects, stored in listItems
 * under their data index. Each frame, Update extends that range toward whichever end is still
 * inside the view and recycles items that have left it, returning their objects to a pool keyed by
 * prefab so later entries built from the same prefab can reuse them. An IListItemUpdater supplies
 * each entry's prefab and fills or releases its item, and two invisible holder widgets are moved
 * to the ends of the content, or far past the view while unloaded entries remain. Editing calls
 * recycle or renumber live items and leave the rebuild to the next Update.
 */
using System;
using System.Collections.Generic;
using Melvezo;
using UnityEngine;

namespace Melvezo
{
    [RequireComponent(typeof (UIScrollView))]
    public class UIList : MonoBehaviour
    {
        public event Action<int, object> OnSelected;

        private UIPanel panel;
        private UIWidget listHeadHolder;
        private UIWidget listTailHolder;
        private bool initialized;
        /// <summary>
        /// Inclusive range of entries that have live items. While the list has entries, every key
        /// in this range is expected in listItems, because several loops index it without checking.
        /// </summary>
        private int headIndex;
        private int tailIndex;
        /// <summary>
        /// Starts true, so the first Update after Initialize may snap the view to the head of the
        /// list.
        /// </summary>
        private bool alignHead = true;
        private bool alignTail;
        /// <summary>
        /// Set whenever a holder moves, so the panel's anchors are reset once at the end of Update
        /// rather than after every change.
        /// </summary>
        private bool needPanelRefresh;
        private List<ListItemData> listData = new List<ListItemData>();
        private Dictionary<int, UIListItem> listItems = new Dictionary<int, UIListItem>();
        /// <summary>
        /// Inactive items grouped by the prefab they were built from; reuse takes the most recently
        /// pooled one.
        /// </summary>
        private Dictionary<Transform, List<UIListItem>> pool = new Dictionary<Transform, List<UIListItem>>();

        [SerializeField]
        private float listMargin;

        /// <summary>
        /// One list entry: its payload, the updater that draws it, and the prefab last used for it.
        /// UpdateListItem compares that prefab with the updater's current answer.
        /// </summary>
        public class ListItemData
        {
            public Transform ListItemPrefab;
            public object Data;
            public IListItemUpdater ItemUpdater;

            public void UpdateListItem(UIList list, int index, UIListItem listItem)
            {
                this.ItemUpdater.UpdateListItem(list, index, listItem);
            }

            public void RecycleListItem(UIList list, int index, UIListItem listItem)
            {
                this.ItemUpdater.RecycleListItem(list, index, listItem);
            }
        }

        public UIScrollView ScrollView { get; protected set; }

        public int Count
        {
            get { return listData.Count; }
        }

        /// <summary>
        /// A value of -1 means nothing is selected.
        /// </summary>
        public int Selected { get; protected set; }

        public bool AllowAlignCenter { get; set; }
        public bool IsDragging { get { return this.ScrollView.isDragging; } }
        public Rect ViewRect { get; protected set; }

        public bool Horizontal
        {
            get { return this.ScrollView.movement == UIScrollView.Movement.Horizontal; }
        }

        public float ScrollPosition
        {
            get
            {
                return (this.Horizontal ? this.ScrollView.transform.localPosition.x : this.ScrollView.transform.localPosition.y);
            }
        }

        /// <summary>
        /// The head is the left edge of a horizontal list and the top edge of a vertical one;
        /// TailPosition is the opposite edge.
        /// </summary>
        public float HeadPosition { get { return (this.Horizontal ? this.ViewRect.xMin : this.ViewRect.yMax); } }
        public float TailPosition { get { return (this.Horizontal ? this.ViewRect.xMax : this.ViewRect.yMin); } }

        /// <summary>
        /// One full view length pointing from head toward tail: plus the width on x, or minus the
        /// height on y because vertical lists grow downward.
        /// </summary>
        private Vector3 HolderDir
        {
            get { return (Horizontal ? new Vector3(ViewRect.width, 0f) : new Vector3(0f, -ViewRect.height)); }
        }

        /// <summary>
        /// A shift of one minus listMargin toward the tail. Holders add it at the head and subtract
        /// it at the tail, so a listMargin of 11 pushes each holder 10 units outward past the
        /// content edge.
        /// </summary>
        private Vector3 HolderOffset
        {
            get { return (Horizontal ? new Vector3(1f - this.listMargin, 0f) : new Vector3(0f, -1f + this.listMargin)); }
        }

        private Vector3 ListHeadAlignPos
        {
            // A scroll coordinate built from the head holder's position, half a view length and
            // HolderOffset. When alignHead is set and entry 0 is live but not IsUnderBegin, Update
            // scrolls to its component on the scrolling axis; ListTailAlignPos mirrors it for the
            // tail.
            get { return -this.HolderDir / 2f - this.listHeadHolder.transform.localPosition - this.HolderOffset + (Vector3)this.ViewRect.center; }
        }

        private Vector3 ListTailAlignPos
        {
            get { return this.HolderDir / 2f - this.listTailHolder.transform.localPosition + this.HolderOffset + (Vector3)this.ViewRect.center; }
        }

        public float HeadScrollPos
        {
            get { return (this.Horizontal ? this.ListHeadAlignPos.x : this.ListHeadAlignPos.y); }
        }

        public float TailScrollPos
        {
            get { return (this.Horizontal ? this.ListTailAlignPos.x : this.ListTailAlignPos.y); }
        }

        public int HeadIndex { get { return this.headIndex; } }
        public int TailIndex { get { return this.tailIndex; } }


        protected void Awake()
        {
            Initialize();
        }

        protected void OnDisable()
        {
            this.ScrollView.DisableSpring();
        }

        public void Update()
        {
            // An empty list does nothing, so none of the listItems lookups below run without data.
            if (this.listData.Count == 0) return;

            bool isHead = false, isTail = false;
            // After Clear, SetPosition or an edit that recycled the head, nothing is live at
            // headIndex. That entry is rebuilt on its own and both ends are marked as changed.
            if (!this.listItems.ContainsKey(this.headIndex))
            {
                this.UpdateListItem(this.headIndex);
                this.tailIndex = this.headIndex;
                isHead = isTail = true;
            }

            // Grows the range toward the head one entry at a time until the head item reports
            // IsUnderBegin or entry 0 is reached. Tail items reporting IsOutTail are recycled
            // first, so their objects can come back from the pool.
            while (this.headIndex > 0 && !this.listItems[this.headIndex].IsUnderBegin())
            {
                this.RecycleTail();
                headIndex--;
                this.UpdateListItem(this.headIndex);
                isHead = true;
            }

            // Mirror of the loop above toward the tail; it stops at IsOverEnd or at the last
            // entry.
            while (this.tailIndex < this.listData.Count - 1 && !this.listItems[this.tailIndex].IsOverEnd())
            {
                this.RecycleHead();
                tailIndex++;
                this.UpdateListItem(this.tailIndex);
                isTail = true;
            }

            if (isHead || this.alignHead)
            {
                this.RefreshListHeadHolder();
                this.needPanelRefresh = true;
            }
            if (isTail || this.alignTail)
            {
                this.RefreshListTailHolder();
                this.needPanelRefresh = true;
            }

            // alignTail and alignHead are one-shot flags, each cleared before the recursive
            // Update, so each branch fires at most once and there are at most two nested calls.
            // When the last entry is live but not past the end, the view jumps to TailScrollPos
            // and Update runs again to fill the space that opens up.
            if (this.alignTail)
            {
                this.alignTail = false;
                if (this.tailIndex == (this.listData.Count - 1) && !this.listItems[this.listData.Count - 1].IsOverEnd())
                {
                    this.SetScrollPosition(this.TailScrollPos);
                    this.Update();
                    return;
                }
            }
            if (this.alignHead)
            {
                this.alignHead = false;
                if (this.headIndex == 0 && !this.listItems[0].IsUnderBegin())
                {
                    this.SetScrollPosition(this.HeadScrollPos);
                    this.Update();
                    return;
                }
            }
            // The innermost Update performs this reset. Because the flag is a field, it also
            // covers changes made by the outer calls that returned early above.
            if (this.needPanelRefresh)
            {
                this.needPanelRefresh = false;
                this.panel.ResetAndUpdateAnchors();
            }
        }

        public void OnSelectedItem(UIListItem listItem)
        {
            // IndexOf searches only live items, so an item outside the range selects -1 and fires
            // no event. Selecting the already selected item still raises OnSelected, because only
            // SetSelect skips an unchanged index.
            int listIndex = this.IndexOf(listItem);
            this.SetSelect(listIndex);
            if (this.Selected != -1 && this.OnSelected != null)
            {
                this.OnSelected(listIndex, listData[listIndex].Data);
            }
        }

        public void Initialize()
        {
            // Runs once. It needs a UIScrollView and a UIPanel on the same object, and
            // UpdateViewRect is called only from here, so ViewRect keeps the size measured at this
            // point.
            if (this.initialized) return;

            this.ScrollView = GetComponent<UIScrollView>();
            this.ScrollView.DisableSpring();
            this.panel = GetComponent<UIPanel>();
            this.listHeadHolder = this.listHeadHolder ?? this.CreateHolderWidget("ListHeadHolder");
            this.listTailHolder = this.listTailHolder ?? this.CreateHolderWidget("ListTailHolder");
            // Anchors are updated before the clip region is read, so ViewRect uses the panel's
            // current size.
            panel.ResetAndUpdateAnchors();
            this.UpdateViewRect(this.panel);

            this.ResetList();
            this.initialized = true;
        }

        public void Add(object data, IListItemUpdater listItemUpdater)
        {
            this.Add(GetListItemData(data, listItemUpdater));
        }

        /// <summary>
        /// Only extends listData; the next Update creates the item if there is room at the tail. A
        /// null entry, which GetListItemData returns when the updater gives no prefab, is ignored.
        /// </summary>
        public void Add(ListItemData itemData)
        {
            if (this.listData != null && itemData != null)
            {
                this.listData.Add(itemData);
            }
        }

        /// <summary>
        /// Data whose prefab lookup returns null is skipped, so later data lands at lower list
        /// indices than its position in the input.
        /// </summary>
        public void AddRange(List<object> data, IListItemUpdater listItemUpdater)
        {
            for (int i = 0; i < data.Count; i++)
            {
                var itemData = GetListItemData(data[i], listItemUpdater);
                if (itemData != null)
                    this.listData.Add(itemData);
            }
        }

        public void Insert(int index, object data, IListItemUpdater listItemUpdater)
        {
            this.Insert(index, GetListItemData(data, listItemUpdater));
        }

        public void Insert(int index, ListItemData itemData)
        {
            if (itemData == null)
                return;

            // Inserting at Count behaves like Add.
            if (index == this.listData.Count)
            {
                this.Add(itemData);
            }
            else
            {
                // Live items from the larger of headIndex and index up to tailIndex are recycled
                // before listData changes, because RecycleListItem reads listData[index] to find
                // each entry's pool and updater. Update then rebuilds them from the new data.
                // Example: with head 3 and tail 8, inserting at 5 recycles entries 5 to 8 and sets
                // tailIndex to 4.
                int startIndex = Mathf.Max(this.headIndex, index);
                for (int i = startIndex; i <= this.tailIndex; i++)
                {
                    this.RecycleListItem(i);
                }
                this.listData.Insert(index, itemData);
                if (index <= this.tailIndex)
                {
                    // A selection at or after the insertion point moves up one so it keeps
                    // pointing at the same entry. This happens only when the insertion falls
                    // within the live range.
                    if (index <= this.Selected)
                    {
                        this.SetSelect(this.Selected + 1);
                    }
                    this.tailIndex = startIndex - 1;
                    if (index == 0)
                    {
                        // Inserting at 0 asks the next Update to snap to the head.
                        this.alignHead = true;
                    }
                }
            }
        }

        public object Get(int index)
        {
            return this.listData[index].Data;
        }

        public UIListItem GetItem(int index)
        {
            // Returns null when the entry has no live item.
            UIListItem listItem;
            if (listItems.TryGetValue(index, out listItem))
            {
                return listItem;
            }
            return null;
        }

        public void Remove(object data)
        {
            // Payloads are compared by reference with object equality, and only the first match is
            // removed.
            for (int i = 0; i < listData.Count; i++)
            {
                if (listData[i].Data == data)
                {
                    this.RemoveAt(i);
                    break;
                }
            }
        }

        public void RemoveAt(int index)
        {
            // Clears the selection if the removed entry is selected, then runs Update so the live
            // range is current before renumbering. The list change below happens only inside the
            // branch for indices up to tailIndex.
            if (this.Selected == index)
            {
                this.SetSelect(-1);
            }
            this.Update();
            if (index <= this.tailIndex)
            {
                this.RecycleListItem(index);
                this.listData.RemoveAt(index);
                // Live items after the removed one move down one key, in ascending order. Each Add
                // targets a key freed by recycling or by the previous iteration, since
                // Dictionary.Add throws on an existing key. Example: with head 2 and tail 6,
                // removing 4 turns keys 5 and 6 into 4 and 5, tailIndex becomes 5, and entries 4
                // and 5 are repositioned.
                int startIndex = Mathf.Max(this.headIndex, index + 1);
                for (int i = startIndex; i <= this.tailIndex; i++)
                {
                    this.listItems.Add(i - 1, this.listItems[i]);
                    this.listItems.Remove(i);
                }
                // Removing before the head shifts the head's data down one place, so headIndex
                // follows it.
                if (index < this.headIndex)
                {
                    this.headIndex--;
                }
                this.tailIndex--;
                for (int j = startIndex - 1; j <= this.tailIndex; j++)
                {
                    this.Positioning(j);
                }
                if (index == 0)
                {
                    this.alignHead = true;
                }
            }
        }

        public void Clear()
        {
            // Recycling runs before listData is cleared, because RecycleListItem needs each
            // entry's data and prefab.
            this.ClearListItems();
            this.listData.Clear();
            this.ResetList();
            this.SetSelect(-1);
        }

        public void SetSelect(int index)
        {
            // An unchanged index does nothing. Out-of-range values, including -1, store -1 without
            // touching any items. Otherwise the old and new selections are redrawn through their
            // updater if live, and the live items are realigned from the head, because a redraw
            // recalculates item sizes; the loop stops at the first gap.
            if (index != this.Selected)
            {
                int lastSelected = this.Selected;
                this.Selected = index;
                if (index < 0 || index > this.listData.Count - 1)
                {
                    this.Selected = -1;
                }
                else
                {
                    if (listItems.ContainsKey(lastSelected))
                    {
                        this.UpdateListItem(lastSelected);
                    }
                    if (listItems.ContainsKey(index))
                    {
                        this.UpdateListItem(index);
                    }
                    for (int i = this.headIndex; i < this.tailIndex + 1; i++)
                    {
                        if (!listItems.ContainsKey(i))
                            break;
                        this.Positioning(i);
                    }
                }
            }
        }

        public void SetPosition(int index)
        {
            // The index is clamped into the data range. A live target is scrolled to by its
            // centre. Otherwise all live items are recycled and the range restarts at that single
            // entry, which Update rebuilds.
            int setIndex = Mathf.Clamp(index, 0, this.listData.Count - 1);
            if (this.listItems.ContainsKey(setIndex))
            {
                this.SetScrollPosition(-this.listItems[setIndex].Rect.center);
            }
            else
            {
                this.ClearListItems();
                this.headIndex = setIndex;
                this.tailIndex = setIndex;
            }
            // These flags use the unclamped index and are off when AllowAlignCenter is set. The
            // Update below can then snap the view to either end of the list.
            this.alignTail = (index > 0 && !this.AllowAlignCenter);
            this.alignHead = (index < this.listData.Count - 1 && !this.AllowAlignCenter);
            this.Update();
        }


        #region Util Methods
        public int IndexOf(UIListItem listItem)
        {
            // Searches live items only and returns -1 when the item is not found.
            for (var i = this.headIndex; i <= this.tailIndex; i++)
            {
                if (this.listItems[i] == listItem)
                {
                    return i;
                }
            }
            return -1;
        }

        public void Refresh()
        {
            // Redraws every live item through its updater without changing the range.
            if (this.listItems.Count == 0)
                return;

            for (int i = this.headIndex; i <= this.tailIndex; i++)
            {
                this.UpdateListItem(i);
            }
        }

        public void CleanupPool()
        {
            // Destroys only pooled, inactive items; live items stay.
            foreach (List<UIListItem> list in pool.Values)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    Destroy(list[i].gameObject);
                }
                list.Clear();
            }
            pool.Clear();
        }

        public int GetCenterIndex()
        {
            // Picks the live item whose Center has the smallest absolute value, keeping the
            // earlier index on ties. Returns -1 only when the loop range is empty.
            int index = -1;
            float centerDist = float.PositiveInfinity;
            for (int i = this.headIndex; i < this.tailIndex + 1; i++)
            {
                float dist = Mathf.Abs(this.listItems[i].Center);
                if (dist < centerDist)
                {
                    centerDist = dist;
                    index = i;
                }
            }
            return index;
        }

        public void SetScrollPosition(float pos)
        {
            var localPos = this.ScrollView.transform.localPosition;
            if (Horizontal)
                localPos.x = pos;
            else
                localPos.y = pos;
            // Only the scrolling axis is replaced here; the Vector3 overload then zeroes the other
            // axis.
            this.SetScrollPosition(localPos);
        }

        public void SetListMargin(float margin)
        {
            this.listMargin = margin;
            // HolderOffset reads this margin, so the holders move at once whenever any item is
            // live.
            if (this.listItems.Count > 0)
            {
                this.RefreshListHeadHolder();
                this.RefreshListTailHolder();
            }
        }

        #endregion

        #region Private Methods
        private ListItemData GetListItemData(object data, IListItemUpdater listItemUpdater)
        {
            // Asks for the prefab up front. A null prefab logs a warning and yields null, which
            // the Add and Insert overloads drop.
            var itemPrefab = listItemUpdater.GetListItemPrefab(data);
            if (itemPrefab == null)
            {
                Debug.LogWarning("IListItemUpdater.GetLitItemPrefab에서 null이 반환되었기 때문에 리스트에 해당 데이터가 추가되지 않습니다.");
                return null;
            }

            return new ListItemData()
            {
                Data = data,
                ItemUpdater = listItemUpdater,
                ListItemPrefab = itemPrefab
            };
        }

        private void UpdateListItem(int index)
        {
            var itemData = this.listData[index];
            // The prefab is asked for again each time. If it changed, the old object is recycled
            // while ListItemPrefab still names the old prefab, so the object returns to the
            // correct pool, and a fresh one is taken below.
            var listItemPrefab = itemData.ItemUpdater.GetListItemPrefab(itemData.Data);
            if (listItemPrefab != null)
            {
                if (itemData.ListItemPrefab != listItemPrefab)
                {
                    this.RecycleListItem(index);
                    itemData.ListItemPrefab = listItemPrefab;
                }
            }

            UIListItem listItem;
            if (!this.listItems.TryGetValue(index, out listItem))
            {
                listItem = this.GetListItem(itemData.ListItemPrefab);
                listItem.SetActive(true);
                this.listItems.Add(index, listItem);
            }

            // When the updater now returns null, the previous prefab is kept and an item is still
            // made live, but its content is not updated.
            if (listItemPrefab != null)
            {
                itemData.UpdateListItem(this, index, listItem);
            }
            else
            {
                Debug.LogWarning("IListItemUpdater.GetLitItemPrefab에서 null이 반환되었기 리스트 아이템을 갱신할 수 없습니다. index:" + index);
            }

            // The size is recalculated before placement, so Positioning uses the new extents.
            listItem.RecalculateItemSize();
            this.Positioning(index);
        }

        private void Positioning(int index)
        {
            // An item is placed after the previous live item if there is one, otherwise before the
            // next one, so a range rebuilt from either end stays contiguous. An isolated entry 0
            // without AllowAlignCenter is pinned to the head edge; any other isolated entry is
            // centred in the view.
            var listItem = this.listItems[index];
            if (this.listItems.ContainsKey(index - 1))
            {
                listItem.AlignAfter(this.listItems[index - 1]);
            }
            else if (this.listItems.ContainsKey(index + 1))
            {
                listItem.AlignBefore(this.listItems[index + 1]);
            }
            else if (index == 0 && !AllowAlignCenter)
            {
                // Vertical example: with a view 300 high centred at y 0 and an item 40 high, the
                // centre lands at 150 minus 20, y 130, so the item's top sits on the view's top
                // edge at 150.
                Vector3 offset = (Horizontal ? new Vector3(listItem.Rect.width / 2f, 0f) : -new Vector3(0f, listItem.Rect.height / 2f));
                offset += (Vector3)this.ViewRect.center;
                listItem.SetCenter(-this.HolderDir / 2f + offset);
            }
            else
            {
                listItem.SetCenter(this.ViewRect.center);
            }
        }

        private void RecycleHead()
        {
            // Recycles head items that report IsOutHead but always keeps at least one live item,
            // so the range never becomes empty.
            while (this.listItems.Count > 1 && this.listItems[this.headIndex].IsOutHead())
            {
                this.RecycleListItem(this.headIndex);
                this.headIndex++;
            }
        }

        private void RecycleTail()
        {
            while (this.listItems.Count > 1 && this.listItems[this.tailIndex].IsOutTail())
            {
                this.RecycleListItem(this.tailIndex);
                this.tailIndex--;
            }
        }

        private void UpdateViewRect(UIPanel panel_)
        {
            Vector4 viewRect = this.panel.baseClipRegion;
            // Example: a 400 by 300 view with soft clipping and softness 4 by 4 gives a 392 by 292
            // rect, centred at the clip centre plus the clip offset plus the scroll view's current
            // local position.
            Vector2 viewOffset = new Vector3(viewRect.x + panel.clipOffset.x, viewRect.y + panel.clipOffset.y) + this.ScrollView.transform.localPosition;
            Vector2 viewSize = panel_.GetViewSize();
            if (panel_.clipping == UIDrawCall.Clipping.SoftClip)
            {
                viewSize -= panel_.clipSoftness * 2f;
            }
            this.ViewRect = new Rect(viewOffset - viewSize / 2f, viewSize);
        }

        // 파라미터가 local pos임
        private void SetScrollPosition(Vector3 pos)
        {
            // Disabling the spring first stops NGUI's spring motion from pulling the view
            // elsewhere after the jump.
            this.ScrollView.DisableSpring();
            pos += (Vector3)this.ViewRect.center;
            pos = (this.Horizontal ? pos.OverrideY(0f) : pos.OverrideX(0f));
            this.ScrollView.transform.localPosition = pos;
        }

        private UIListItem GetListItem(Transform prefab)
        {
            // A pool hit returns the most recently pooled item. Otherwise a new instance is
            // parented under the list without keeping its world position and is linked to this
            // list. A prefab without UIListItem is destroyed and null is returned.
            if (!pool.ContainsKey(prefab) || pool[prefab].Count == 0)
            {
                var transform = (Transform)Instantiate(prefab);
                transform.SetParent(this.transform, false);
                var listItem = transform.GetComponent<UIListItem>();
                if (listItem == null)
                {
                    Debug.LogWarning("UIListItem Prefab에 UIListITem 컴포넌트가 없습니다. " + prefab.name);
                    Destroy(transform.gameObject);
                    return null;
                }
                listItem.SetList(this);
                return listItem;
            }
            return pool[prefab].RemoveLast();
        }

        private void RecycleListItem(int index)
        {
            // Entries without a live item are ignored. This must run while listData[index] still
            // describes the item, since both the updater call and the pool key come from it.
            if (!this.listItems.ContainsKey(index))
                return;

            var listItem = this.listItems[index];
            var itemData = this.listData[index];
            itemData.RecycleListItem(this, index, listItem);

            this.listItems.Remove(index);
            var prefab = this.listData[index].ListItemPrefab;
            if (!this.pool.ContainsKey(prefab))
            {
                this.pool.Add(prefab, new List<UIListItem>());
            }
            listItem.SetActive(false);
            pool[prefab].Add(listItem);
        }

        private void ResetList()
        {
            // Resets the range to entry 0 and puts the scroll view back at its local origin.
            this.headIndex = 0;
            this.tailIndex = 0;
            this.SetSelect(this.Selected);
            this.ScrollView.transform.localPosition = Vector3.zero;
        }

        private UIWidget CreateHolderWidget(string widgetName)
        {
            // An empty, minimum-size widget with a centre pivot on the panel's layer, parented to
            // the panel and starting at its origin.
            GameObject holderObj = new GameObject(widgetName);
            holderObj.layer = this.panel.gameObject.layer;
            holderObj.transform.SetParent(this.panel.transform, false);
            UIWidget widget = holderObj.AddComponent<UIWidget>();
            widget.pivot = UIWidget.Pivot.Center;
            widget.width = widget.minWidth;
            widget.height = widget.minHeight;
            widget.transform.localPosition = Vector3.zero;
            return widget;
        }

        private void RefreshListHeadHolder()
        {
            // While entries before headIndex are not loaded, the head holder is parked two view
            // lengths past the view centre toward the head, whatever the item positions. Once
            // entry 0 is live, it sits on entry 0's head edge shifted by HolderOffset, at the view
            // centre on the other axis.
            if (this.headIndex > 0)
            {
                this.listHeadHolder.transform.localPosition = -this.panel.transform.localPosition - this.HolderDir * 2f + this.HolderOffset + (Vector3)this.ViewRect.center;
            }
            else
            {
                var offset = this.HolderOffset;
                if (this.AllowAlignCenter)
                {
                    // With centre alignment the holder is pushed out by half the view length minus
                    // half the item length. Example: a view 300 high and an item 40 high give 130
                    // units further up, enough for the first item to reach the centre.
                    offset -= this.HolderDir / 2f - (Horizontal ? new Vector3(this.listItems[0].Rect.width, 0f) : new Vector3(0f, -this.listItems[0].Rect.height)) / 2f;
                }
                this.listHeadHolder.transform.localPosition = (Horizontal ? new Vector3(this.listItems[this.headIndex].Rect.xMin, this.ViewRect.center.y) + offset : new Vector3(this.ViewRect.center.x, this.listItems[this.headIndex].Rect.yMax) + offset);
            }
        }

        private void RefreshListTailHolder()
        {
            // Three cases: far past the view while entries after tailIndex remain; stretched so
            // the content spans at least one view length when every entry is live and centring is
            // off; otherwise on the last item's tail edge, pushed out by half the view minus the
            // item when centring is on.
            if (this.tailIndex < this.listData.Count - 1)
            {
                this.listTailHolder.transform.localPosition = -this.panel.transform.localPosition + this.HolderDir * 2f - this.HolderOffset + (Vector3)this.ViewRect.center;
            }
            else if (!AllowAlignCenter && this.headIndex == 0)
            {
                Vector3 pos;
                if (this.Horizontal)
                {
                    float contentsWidth = this.listItems[this.tailIndex].Rect.xMax - this.listItems[0].Rect.xMin;
                    float margin = Mathf.Max(this.ViewRect.width - contentsWidth, 0f);
                    pos = new Vector3(this.listItems[this.tailIndex].Rect.xMax + margin, 0f);
                }
                else
                {
                    // Example: a view 300 high with items running from y 0 down to -120 gives
                    // content of 120 and a margin of 180, so the holder goes to y -300 before
                    // HolderOffset.
                    float contentsHeight = this.listItems[0].Rect.yMax - this.listItems[this.tailIndex].Rect.yMin;
                    float margin = Mathf.Max(this.ViewRect.height - contentsHeight, 0f);
                    pos = new Vector3(0f, this.listItems[this.tailIndex].Rect.yMin - margin);
                }
                this.listTailHolder.transform.localPosition = pos - this.HolderOffset;
            }
            else
            {
                Vector3 offset = this.HolderOffset;
                if (this.AllowAlignCenter)
                {
                    offset -= this.HolderDir / 2f - (this.Horizontal ? new Vector3(this.listItems[this.listData.Count - 1].Rect.width, 0f) : new Vector3(0f, -this.listItems[this.listData.Count - 1].Rect.height)) / 2f;
                }
                this.listTailHolder.transform.localPosition = (this.Horizontal ? new Vector3(this.listItems[this.tailIndex].Rect.xMax, this.ViewRect.center.y) - offset : new Vector3(this.ViewRect.center.x, this.listItems[this.tailIndex].Rect.yMin) - offset);
            }
        }

        private void ClearListItems()
        {
            // Recycles every live entry, then puts the scroll view back at the view centre on the
            // scrolling axis; headIndex and tailIndex are left for the caller to reset.
            for (int i = this.headIndex; i <= this.tailIndex; i++)
            {
                this.RecycleListItem(i);
            }

            if (this.ScrollView)
                this.ScrollView.DisableSpring();
            this.SetScrollPosition(Vector3.zero);
        }
        #endregion
    }
}
