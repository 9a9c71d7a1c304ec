using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// Supplies and fills the items of a UIList.
	/// </summary>
	public interface IListItemUpdater {
		/// <summary>
		/// The prefab to make an item for data from; null skips it.
		/// </summary>
		Transform GetListItemPrefab(object data);
		void UpdateListItem(UIList list, int index, UIListItem listItem);
		void RecycleListItem(UIList list, int index, UIListItem listItem);
	}
}
