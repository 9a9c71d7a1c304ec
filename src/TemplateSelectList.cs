/*
 * Popup list from which the stage editor loads a starting stage: either a template row from the
 * stage table or a saved user map, depending on isUserStage. InitListItem builds both lists once
 * at setup and registers a thumbnail for each user map, under a key that UpdateListItem later
 * rebuilds from the slot number. OpenList always starts in template mode at the top. The change
 * button toggles modes and rebuilds the list with a pop-in scale animation. A selection loads
 * through StageEditorDomain and closes the popup only if the domain then reports it is
 * initialized.
 */
using System.Collections.Generic;
using Melvezo;
using LodeRunner;
using LodeRunner.Model;
using LodeRunner.Common;

public class TemplateSelectList : ResettableEntity, IListItemUpdater
{
	[Asset("TemplateSelectListItem")]
	private UnityEngine.Transform listItemPrefab;

	[SceneObject("UIRoot/EditorPanel/TemplateSelectPopupWidget")]
	private UIWidget templateSelectPopupWidget;

	[SceneObject("UIRoot/EditorPanel/TemplateSelectPopupWidget/ScreenCover")]
	private UIWidget screenCover;

	[SceneObject("UIRoot/EditorPanel/TemplateSelectPopupWidget/Frame")]
	private UIWidget frame;
	
	[SceneObject("UIRoot/EditorPanel/TemplateSelectPopupWidget/List")]
	private UIList templateSelectList;

	[SceneObject("UIRoot/EditorPanel/TemplateSelectPopupWidget/ChangeButton/Label")]
	private UILabel changeButtonLabel;

	[Injection]
	private UserMapStorageModule userMapStorage;

	[Injection]
	private StageEditorDomain stageEditorDomain;

	/// <summary>
	/// False shows templateList and true shows userStageList; OpenList resets it to false.
	/// </summary>
	private bool isUserStage = false;

	private List<object> templateList;

	private List<object> userStageList;

	/// <summary>
	/// Parallel to userStageList: entry i is the slot number of user map i, used both for loading
	/// and for the thumbnail key.
	/// </summary>
	private List<int> slotNumberList;

	private Chore listItemAnimChore;

	protected override bool OnSetup()
	{
		templateSelectPopupWidget.SetActive(false);
		
		templateSelectList.Initialize();
		templateSelectList.OnSelected += ListOnSelected;

		listItemAnimChore = Chore.Create(ListItemAnimChore);

		InitListItem();
		
		return true;
	}

	protected override void OnCleanup()
	{
		templateSelectList.OnSelected -= ListOnSelected;
		templateSelectList.Clear();

		Smart.Cleanup(ref listItemAnimChore);
	}
	
	public void OpenList()
	{
		isUserStage = false;

		RefreshListItem(false);
		
		templateSelectList.SetPosition(0);
		
		UITween.OpenWindow(frame, screenCover, templateSelectPopupWidget);
	}
	
	public void CloseList()
	{
		UITween.CloseWindow(frame, screenCover, templateSelectPopupWidget);
	}
	
	[Handler("EditorPanel/TemplateSelectPopupWidget/ChangeButton")]
	private void Handler_ChangeButton(UIAssistant.Clicked msg)
	{
		isUserStage = !isUserStage;

		RefreshListItem(true);
	}

	[Handler("EditorPanel/TemplateSelectPopupWidget/CloseButton")]
	private void Handler_CloseButton(UIAssistant.Clicked msg)
	{
		CloseList();
	}

	/// <summary>
	/// i indexes whichever list is currently shown, so isUserStage picks which loader reads it; a
	/// failed load leaves the popup open.
	/// </summary>
	private void ListOnSelected(int i, object o)
	{
		bool succeeded;

		if(isUserStage)
		{
			succeeded = LoadFromUserStage(i);
		}
		else
		{
			succeeded = LoadFromTemplate(i);
		}

		if(succeeded)
		{
			CloseList();
		}
	}

	private System.Collections.IEnumerator ListItemAnimChore()
	{
		// Visible items grow from 0.75 to full scale over 0.2 s with BackOut easing, then are set
		// exactly to one.
		UnityEngine.Vector3 from = new UnityEngine.Vector3(0.75f, 0.75f, 1f);
		UnityEngine.Vector3 to = UnityEngine.Vector3.one;

		TimeTracker tracker = TimeTracker.Create(0.2f, ClockType.DateTime);

		while(!tracker.IsIntervalOver)
		{
			float t = Easing.BackOut(tracker.IntervalRate01);

			UnityEngine.Vector3 scale = UnityEngine.Vector3.Lerp(from, to, t);
			SetListItemScale(scale);

			yield return WaitFor.Update();
		}

		SetListItemScale(to);
	}

	private void SetListItemScale(UnityEngine.Vector3 scale)
	{
		// Only items from HeadIndex to TailIndex are touched, and an index with no item is
		// skipped.
		for(int i = templateSelectList.HeadIndex; i <= templateSelectList.TailIndex; ++i)
		{
			UIListItem item = templateSelectList.GetItem(i);
			if(item) item.cachedTransform.localScale = scale;
		}
	}

	public UnityEngine.Transform GetListItemPrefab(object data)
	{
		return listItemPrefab;
	}

	public void UpdateListItem(UIList list_, int index, UIListItem listItem)
	{
		// Resets the scale so an item filled in during or after an animation does not keep a
		// partial scale.
		listItem.cachedTransform.localScale = UnityEngine.Vector3.one;

		StageThumbnailSprite thumbnail = listItem.cachedTransform.FindChildByPath<StageThumbnailSprite>("StageThumbnail/StageThumbnailSprite");

		if(isUserStage)
		{
			// Rebuilds the key registered in InitListItem; for example, slot 7 gives
			// "UserMap_007".
			thumbnail.TileMap = "UserMap_" + slotNumberList[index].ToString("000");
		}
		else
		{
			StageRow row = templateList[index] as StageRow;
			thumbnail.TileMap = row.TileMap;
		}
	}

	public void RecycleListItem(UIList list, int index, UIListItem listItem)
	{
	}

	private void InitListItem()
	{
		templateList = new List<object>();

		List<StageRow> rows = DB.StageTable.Rows;

		for(int i = 0; i < rows.Count; ++i)
		{
			StageRow row = rows[i];

			// Only stage rows with Order from 7001 to 7999 inclusive go into the template list, in
			// table order.
			if(row.Order >= 7001 && row.Order <= 7999)
			{
				templateList.Add(row);
			}
		}

		userStageList = new List<object>();
		slotNumberList = new List<int>();

		StageThumbnailData thumbnailData = UnityEngine.Resources.Load<StageThumbnailData>("StageThumbnail");

		// Scans one slot past the open slot count, capped at 20. Slots are numbered from 1, so an
		// OpenSlotCount of 3 checks slots 1 to 4.
		int slotCount = UnityEngine.Mathf.Min(20, Storage.OpenSlotCount + 1);

		for(int i = 0; i < slotCount; ++i)
		{
			int slotNumber = i + 1;

			UserMap userMap = userMapStorage.LoadFrom(slotNumber);

			// Slots with a null map or empty Data are left out, so list indices need not match
			// slot numbers; slotNumberList keeps the mapping.
			if(userMap != null && false == string.IsNullOrEmpty(userMap.Data))
			{
				userStageList.Add(userMap);
				slotNumberList.Add(slotNumber);

				MapData data = MapDataUtility.Parse(userMap.Data);

				thumbnailData.AddStage("UserMap_" + slotNumber.ToString("000"), data, 20, 25);
			}
		}
	}

	private void RefreshListItem(bool anim)
	{
		templateSelectList.Clear();
		// The list is cleared and refilled on every refresh, with this object passed as the item
		// updater.
		templateSelectList.AddRange(isUserStage ? userStageList : templateList, this);

		changeButtonLabel.text = isUserStage ? I17N.GetText("bt0013") : I17N.GetText("bt0012");
		
		templateSelectList.Update();

		if(anim)
		{
			listItemAnimChore.Execute();
		}
	}
	
	private bool LoadFromUserStage(int index)
	{
		bool ret = false;

		if(index >= 0 && index < slotNumberList.Count)
		{
			stageEditorDomain.SetupFromSlot(slotNumberList[index]);

			// Success is read from IsInitialized after setup, since SetupFromSlot returns nothing
			// here.
			ret = stageEditorDomain.IsInitialized;
		}

		return ret;
	}

	private bool LoadFromTemplate(int index)
	{
		bool ret = false;

		if(index >= 0 && index < templateList.Count)
		{
			StageRow stage = templateList[index] as StageRow;
			stageEditorDomain.SetupFromStage(stage.Order);

			// Same success check as for user stages, with the row's Order identifying the stage.
			ret = stageEditorDomain.IsInitialized;
		}

		return ret;
	}
}
