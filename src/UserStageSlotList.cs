/*
 * Fills the stage selection list with the player's editable map slots: one entry per opened slot,
 * plus one extra entry for buying a slot while fewer than 20 are open. Initialization shows a
 * loading notice, logs in and downloads all user maps, then builds thumbnails for slots holding
 * map data. It then scrolls to the last edited slot and finally turns newly gained likes into gold
 * and creator level. Selecting an entry either buys a slot or fades out and opens the editor. Each
 * row is drawn from its slot's map and server state, and an experience bar shows progress between
 * creator level rows.
 */
using UnityEngine;
using System.Collections.Generic;
using Melvezo;
using LodeRunner;
using LodeRunner.Common;
using LodeRunner.Model;
using System.Collections;

public class UserStageSlotList : StageListBase {
	/// <summary>
	/// Supplies each slot's map, the server slot states read per row and the uploaded count shown
	/// in the subtitle.
	/// </summary>
	[Injection]
	private UserMapStorageModule userMapStorage;
	
	[Asset("StageSelectionListItem_UserStageSlot")]
	protected override Transform ListItemPreafb { get; set; }
	
	/// <summary>
	/// Experience panel widgets bound by scene path; RefreshExpInfo writes either these or the
	/// max-level label.
	/// </summary>
	[SceneObject("UIRoot/StageSelectionPanel/Overlay/ExpInfo/CurrentLabel")]
	private UILabel currentLevelLabel;
	[SceneObject("UIRoot/StageSelectionPanel/Overlay/ExpInfo/NextLabel")]
	private UILabel nextLevelLabel;
	[SceneObject("UIRoot/StageSelectionPanel/Overlay/ExpInfo/Bar/BG")]
	private UISprite expBarBgSprite;
	[SceneObject("UIRoot/StageSelectionPanel/Overlay/ExpInfo/Bar/Fill")]
	private UISprite expBarFillSprite;
	[SceneObject("UIRoot/StageSelectionPanel/Overlay/ExpInfo/Bar/Label")]
	private UILabel expBarLabel;
	[SceneObject("UIRoot/StageSelectionPanel/Overlay/ExpMaxInfo/GoodLabel")]
	private UILabel maxLevelExpLabel;

	protected override Color BackgroundColor {
		get {
			return new Color32(8, 130, 179, 255);
		}
	}
	
	/// <summary>
	/// Localization ids of the editor tutorial pages, shown once through ShowGuideOnce and again
	/// from the help button.
	/// </summary>
	string[] tutorialIds = new string[] {"id1633", "id1651"};
	
	
	/// <summary>
	/// Header widgets are set synchronously before the load starts; the upload delegate is created
	/// here because UpdateListItem adds this one shared instance to every uploadable row.
	/// </summary>
	protected override void InitializeList() {
		RefreshGoldInfo(true);
		QuickScrollWidget.SetActive(false);
		GoldInfoWidget.SetActive(true);
		SubtitleWidget.SetActive (true);
		RefreshSubtitle();
		RefreshExpInfo ();
		onClickUploadButton = new EventDelegate (OnClickUploadButton);

		initializeChore = Chore.Execute (InitializeChore);

		// Help Button
		HelpButton.SetActive (true);

		ShowGuideOnce("Editor_Tutorial", tutorialIds);
	}
	
	/// <summary>
	/// Kept so OnCleanup can release the loading chore through Smart.Cleanup if the list is torn
	/// down.
	/// </summary>
	Chore initializeChore;
	
	protected override void OnCleanup() {
		base.OnCleanup();
		Smart.Cleanup (ref initializeChore);
	}

	/// <summary>
	/// Each step waits for the previous one: the loading notice, one frame, login, then the
	/// download-all reply; only then are slots read and rows added.
	/// </summary>
	private IEnumerator InitializeChore() {
		yield return NotificationUIModule.ShowLoading(null);
		yield return WaitFor.Update();
		StageThumbnailData stageThumbnailData = Resources.Load<StageThumbnailData>("StageThumbnail");
		yield return ServerModule.AssureLogin();
		UserMapStorageModule.DownloadAllRequest downloadAllRequest = new UserMapStorageModule.DownloadAllRequest();
		yield return WaitFor.Reply<UserMapStorageModule.DownloadAllRequest>(downloadAllRequest, null);

		// For example, 3 open slots give 4 entries (indices 0 to 2 are maps, 3 is the add entry),
		// while 20 open slots give exactly 20 with no add entry.
		int slotCount = Mathf.Min (20, Storage.OpenSlotCount + 1);

		// Populate the list.
		for (int i = 0; i < slotCount; ++i) {
			// Index i holds 1-based slot i+1; for the extra add entry, LoadFrom is called with the
			// first unopened slot number.
			UserMap userMap = userMapStorage.LoadFrom(i+1);
			List.Add (userMap, this);
			// Only slots with non-empty data get a thumbnail, keyed by the three-digit slot number
			// (slot 7 gives UserMap_007), the same name UpdateListItem assigns to the row's
			// sprite.
			if (userMap != null && !string.IsNullOrEmpty(userMap.Data)) {
				MapData mapData = MapDataUtility.Parse(userMap.Data);
				stageThumbnailData.AddStage("UserMap_" + (i+1).ToString("000"), mapData, 20, 25, false);
			}
		}
		// Commits the pixels written by all AddStage calls to the texture in one step.
		stageThumbnailData.Texture.Apply();

		// The stored slot is 1-based, and 0 or less means none; slot 4 scrolls to position 3.
		int lastEditSlotNumber = AppStateModule.GetLastEditSlotNumber();
		if (lastEditSlotNumber > 0) {
			List.SetPosition(lastEditSlotNumber - 1);
		}
		NotificationUIModule.Cancel();
		// Runs after the exp bar was drawn in InitializeList, so any (+n) gain shown there was
		// computed against the old LastAccLikeCount.
		yield return CheckCreatorLevel();
	}

	/// <summary>
	/// The editor starts only after the outward transition reports it has ended.
	/// </summary>
	private IEnumerator SwithToEditorChore(int slotNumber) {
		TransitionUIModule.Focus (TransitionDirection.Out, 1f, Vector2.zero);
		yield return WaitFor.Message<TransitionUIModule.Ended> (null);
		AppStateModule.StartEditor (slotNumber);
	}

	/// <summary>
	/// The list is refreshed only on a successful upload, but the subtitle's uploaded count is
	/// refreshed either way.
	/// </summary>
	private IEnumerator UploadChore(int slotNumber) {
		NotificationUIModule.UserStageUploadWithNoticeRequest req = new NotificationUIModule.UserStageUploadWithNoticeRequest();
		req.SlotNumber = slotNumber;
		yield return WaitFor.Reply<NotificationUIModule.UserStageUploadWithNoticeRequest>(req, null);
		if (req.Success) {
			List.Refresh();
		}
		RefreshSubtitle();
	}

	/// <summary>
	/// Likes gained since the last visit become gold: 12 likes against 9 last time gives 3 times
	/// LikeBonus. LastAccLikeCount is updated and saved before the notice, so the same likes are
	/// not rewarded twice.
	/// </summary>
	private IEnumerator CheckCreatorLevel() {
		if (Storage.AccLikeCount > Storage.LastAccLikeCount) {
			int likeCountDiff = Storage.AccLikeCount - Storage.LastAccLikeCount;
			int likeBonus = likeCountDiff * InGameEditorOptions.LikeBonus;
			Debug.LogFormat ("Acc Like Count {0} -> {1}", Storage.LastAccLikeCount, Storage.AccLikeCount);
			Storage.LastAccLikeCount = Storage.AccLikeCount;
			Storage.AccGoldCollected += likeBonus;
			StorageModule.SaveAll();
			yield return NotificationUIModule.ShowNotice (string.Format(I17N.GetText("id1618"), likeBonus));
		}
		// The level is only raised, never lowered; a new level of 1 is saved silently, while any
		// higher level shows two notices in turn.
		int newLevel = GetLevel (Storage.AccLikeCount);
		if (newLevel > Storage.CreatorLevel) {
			Debug.LogFormat ("CreatorLevel {0} -> {1}", Storage.CreatorLevel, newLevel);
			Storage.CreatorLevel = newLevel;
			StorageModule.SaveAll();
			if (newLevel > 1) {
				yield return NotificationUIModule.ShowNotice (I17N.GetText("id1619"));
				yield return NotificationUIModule.ShowNotice (I17N.GetText("id1620"));
			}
		}
	}

	#region ListItemBehaviour
	/// <summary>
	/// An index at or past OpenSlotCount can only be the add entry; otherwise index 2 opens slot 3
	/// in the editor.
	/// </summary>
	protected override void ListOnSelected(int index, object data) {
		if (index >= Storage.OpenSlotCount) {
			Chore.Execute (AddNewSlot);
		}
		else {
			Chore.Execute<int> (SwithToEditorChore, index+1);
		}
		
	}
	#endregion
	
	#region Event Handler
	
	[Handler("StageSelectionPanel/HelpButton")]
	void Handler_HelpButton(UIAssistant.Clicked msg) {
		ShowGuide(tutorialIds);
	}
	#endregion

	#region IListItemUpdater implementations
	
	/// <summary>
	/// Child widgets are found by path on every call; the add row shows only its add icon, and a
	/// slot row shows its number, a thumbnail or edit icon, and its upload state.
	/// </summary>
	public override void UpdateListItem (UIList list, int index, UIListItem listItem)
	{
		Transform node = listItem.cachedTransform;
		UILabel nameLabel = node.FindChildByPath<UILabel> ("Label");
		UISprite editIcon = node.FindChildByPath<UISprite> ("EditIcon");
		UISprite addIcon = node.FindChildByPath<UISprite> ("AddIcon");
		UIWidget dailyMapIcon = node.FindChildByPath<UIWidget> ("DailyMapIcon");
		UIGrid stageInfo = node.FindChildByPath<UIGrid> ("StageInfo");
		UILabel likeLabel = node.FindChildByPath<UILabel> ("StageInfo/Info1/Label");
		UILabel dislikeLabel = node.FindChildByPath<UILabel> ("StageInfo/Info2/Label");
		UILabel clearLabel = node.FindChildByPath<UILabel> ("StageInfo/Info3/Label");
		UIButton uploadButton = node.FindChildByPath<UIButton> ("UploadButton");
		UIWidget thumbnailAnchor = node.FindChildByPath<UIWidget> ("StageThumbnail");
		StageThumbnailSprite thumbnailSprite = node.FindChildByPath<StageThumbnailSprite> ("StageThumbnail/StageThumbnailSprite");
		UISprite activeMark = node.FindChildByPath<UISprite> ("Selection");
		
		// Returns before ServerSlotStates is indexed, so that array is read only for opened slots.
		if (index >= Storage.OpenSlotCount) {
			nameLabel.SetActive(false);
			editIcon.SetActive(false);
			dailyMapIcon.SetActive(false);
			uploadButton.SetActive(false);
			stageInfo.SetActive(false);
			thumbnailAnchor.SetActive(false);
			activeMark.SetActive(false);
			addIcon.SetActive(true);
			return;
		}
		
		addIcon.SetActive (false);
		
		SlotState slotState = userMapStorage.ServerSlotStates[index];
		UserMap userMap = list.Get (index) as UserMap;

		// Always true here, because the add row has already returned.
		nameLabel.SetActive(index < Storage.OpenSlotCount);
		nameLabel.text = (index + 1).ToString();

		bool hasStageData = userMap != null && !string.IsNullOrEmpty(userMap.Data);
		
		editIcon.SetActive(!hasStageData);
		thumbnailAnchor.SetActive(true);
		thumbnailSprite.SetActive(hasStageData);
		// The name is set even when the sprite is hidden for an empty slot.
		thumbnailSprite.TileMap = "UserMap_" + (index+1).ToString("000");
		dailyMapIcon.SetActive (slotState.IsDailymap);

		// An uploaded slot shows stats and the selection mark; a slot with unuploaded data shows
		// the upload button; an empty slot shows neither.
		bool isUploaded = hasStageData && userMap.IsUploaded;
		bool isUploadable = hasStageData && !userMap.IsUploaded;

		stageInfo.SetActive(isUploaded);
		activeMark.SetActive (isUploaded);
		if (isUploaded) {
			AddActiveSelection (listItem, activeMark);
		}
		uploadButton.SetActive(isUploadable);
		// Cleared on every redraw so a reused row does not pile up handlers; the shared delegate
		// is re-added only for uploadable rows.
		uploadButton.onClick.Clear();
		
		// A count gets a (+n) suffix when it exceeds its Last value, e.g. LikeCount 15 and
		// LastLikeCount 12 show 15(+3). The Info1 label carries the clear count, Info2 likes and
		// Info3 dislikes.
		if (isUploaded) {
			likeLabel.text = userMap.ClearCount.ToString ();
			if (userMap.ClearCount > userMap.LastClearCount) {
				likeLabel.text += string.Format("(+{0})", userMap.ClearCount - userMap.LastClearCount);
			}
			dislikeLabel.text = userMap.LikeCount.ToString ();
			if (userMap.LikeCount > userMap.LastLikeCount) {
				dislikeLabel.text += string.Format("(+{0})", userMap.LikeCount - userMap.LastLikeCount);
			}
			clearLabel.text = userMap.DislikeCount.ToString ();
			if (userMap.DislikeCount > userMap.LastDislikeCount) {
				clearLabel.text += string.Format("(+{0})", userMap.DislikeCount - userMap.LastDislikeCount);
			}
		}

		// A map that isn't clearable gets its button in the disabled color and state;
		// OnClickUploadButton checks IsClearable again and shows a notice instead of uploading.
		if (isUploadable) {
			uploadButton.CacheDefaultColor ();
			if (userMap.IsClearable) {
				uploadButton.ResetDefaultColor ();
			}
			else {
				uploadButton.defaultColor = uploadButton.disabledColor;
			}
			uploadButton.hover = uploadButton.defaultColor;
			uploadButton.pressed = uploadButton.defaultColor;
			uploadButton.SetState (userMap.IsClearable ? UIButtonColor.State.Normal : UIButtonColor.State.Disabled, true);
			
			uploadButton.onClick.Add (onClickUploadButton);
		}
	}
	
	EventDelegate onClickUploadButton;
	/// <summary>
	/// Because one delegate serves every row, the clicked row is found from NGUI's current button;
	/// rows no longer in the list, or without a map, are ignored.
	/// </summary>
	void OnClickUploadButton() {
		UIListItem listItem = UIButton.current.GetComponentInParent<UIListItem>();
		int index = List.IndexOf(listItem);
		if (index == -1)
			return;
		UserMap userMap = List.Get(index) as UserMap;
		
		if (userMap == null)
			return;
		if (!userMap.IsClearable) {
			NotificationUIModule.ShowNotice (I17N.GetText("id1608"));
			return;
		}
		Chore.Execute<int> (UploadChore, index+1);
	}
	
	/// <summary>
	/// Gold is checked before asking for confirmation, and only a confirmed purchase under the
	/// 20-slot cap opens a slot and deducts the price.
	/// </summary>
	private IEnumerator AddNewSlot() {
		if (Storage.AccGoldCollected < InGameEditorOptions.SlotPrice) {
			// Show the resouce insufficient guide
			NotificationUIModule.ShowNotice (string.Format(I17N.GetText("id1610"), InGameEditorOptions.SlotPrice));
			yield break;
		}
		var dialog = NotificationUIModule.ShowDialog (string.Format(I17N.GetText("id1609"), InGameEditorOptions.SlotPrice), false, false);
		yield return dialog;
		if (!dialog.Req.Result)
			yield break;
		if (Storage.OpenSlotCount < 20) {
			// Going from 4 to 5 open slots inserts slot 5's map at index 4, where the add entry
			// was, pushing the add entry to index 5; the count is saved before the insert and
			// again after the deduction.
			++Storage.OpenSlotCount;
			StorageModule.SaveAllNow();
			UserMap userMap = userMapStorage.LoadFrom(Storage.OpenSlotCount);
			List.Insert (Storage.OpenSlotCount - 1, userMap, this);
			Storage.AccGoldCollected -= InGameEditorOptions.SlotPrice;
			StorageModule.SaveAllNow ();

			RefreshGoldInfo(false);

			// At 20 slots the trailing add entry is removed, matching the cap used in
			// InitializeChore.
			if (Storage.OpenSlotCount == 20) {
				List.RemoveAt(List.Count - 1);
			}
			List.Refresh ();
		}
	}
	#endregion


	/// <summary>
	/// Refreshs the subtitle.
	/// </summary>
	private void RefreshSubtitle () {
		SubtitleLabel.text = string.Format(I17N.GetText ("id1111"), userMapStorage.GetUploadedUserMapCount(), InGameEditorOptions.UserStageUploadLimit);
	}

	/// <summary>
	/// Keeps the level of the last row whose Exp is reached, stopping at the first row that isn't,
	/// so it expects rows sorted by Exp. With Exp 0, 10 and 30 for levels 1 to 3, 15 likes give
	/// level 2; fewer than the first row's Exp give 1.
	/// </summary>
	private int GetLevel(int accLikeCount) {
		int level = 1;
		foreach (CreatorLevelRow row in DB.CreatorLevelTable.Rows) {
			if (accLikeCount < row.Exp) 
				break;
			level = row.Level;
		}
		return level;
	}

	/// <summary>
	/// Returns the lowest level among rows not yet reached, scanning all rows in any order, or -1
	/// when every row is reached.
	/// </summary>
	private int GetNextLevel(int accLikeCount) {
		int nextLevel = -1;
		foreach (CreatorLevelRow row in DB.CreatorLevelTable.Rows) {
			if (accLikeCount >= row.Exp)
				continue;
			if (nextLevel == -1 || row.Level < nextLevel)
				nextLevel = row.Level;
		}
		return nextLevel;
	}

	private void RefreshExpInfo() {
		int currentLevel = GetLevel (Storage.AccLikeCount);
		int nextLevel = GetNextLevel (Storage.AccLikeCount);
		// -1 from GetNextLevel means max level: the total, capped at 99999999, is shown along with
		// any gain.
		if (nextLevel == -1) {
			maxLevelExpLabel.text = Mathf.Min(Storage.AccLikeCount, 99999999).ToString();
			if (Storage.AccLikeCount > Storage.LastAccLikeCount) {
				maxLevelExpLabel.text += string.Format ("(+{0})", Mathf.Min(Storage.AccLikeCount - Storage.LastAccLikeCount, 99999999));
			}
			ExpInfoWidget.SetActive(false);
			ExpMaxInfoWidget.SetActive(true);
		}
		else {
			currentLevelLabel.text = string.Format ("Lv.{0}", currentLevel);
			nextLevelLabel.text = string.Format ("Lv.{0}", nextLevel);
			
			CreatorLevelRow currentRow = DB.GetCreatorLevel (currentLevel);
			CreatorLevelRow nextRow = DB.GetCreatorLevel (nextLevel);

			// With current Exp 10, next Exp 30 and 15 likes, the label reads 5/20 and the fill
			// gets a quarter of the background width.
			expBarLabel.text = string.Format ("{0}/{1}", Storage.AccLikeCount - currentRow.Exp, nextRow.Exp - currentRow.Exp);
			float barWidth = Number.Proportion (currentRow.Exp, Storage.AccLikeCount, nextRow.Exp, 0, expBarBgSprite.width);
			expBarFillSprite.width = Mathf.RoundToInt(barWidth);
			ExpInfoWidget.SetActive(true);
			ExpMaxInfoWidget.SetActive(false);
		}
	}

}
