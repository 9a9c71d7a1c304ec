/*
 * Popup palette for the stage editor's three tile groups (basic tiles, blocks and guards), all
 * shown in one shared UIList whose contents and meaning depend on mode. OnSetup loads the sprite
 * collection named by its argument, builds the three lists and dispatches the first entry of each
 * as the initial selection. When a tile is picked, StageEditor's per-tile maximum is checked. A
 * tile whose maximum is 0 is refused with a notice and the previous choice is reselected;
 * otherwise the index is stored, the matching message is dispatched and the popup closes. Each
 * item shows either a lock or a remaining/maximum count.
 */
using Melvezo;
using System.Collections.Generic;
using LodeRunner;
using LodeRunner.Model;

public class TileSelectList : ResettableEntity<string>, IListItemUpdater
{
	#region Constant, Enum

	/// <summary>
	/// Sets which list the shared UIList holds, and which stored index and message a selection
	/// updates; None applies until a list is first opened, and a pick then changes nothing.
	/// </summary>
	private enum Mode
	{
		None,
		BasicSelect,
		BlockSelect,
		GuardSelect,
	}
    #endregion

    #region Message
    public class BasicSelectedMsg : MessageBase
    {
        public TileRow SelectedBasic;
    }

    public class BlockSelectedMsg : MessageBase
    {
        public TileRow SelectedBlock;
    }

    public class GuardSelectedMsg : MessageBase
    {
        public TileRow SelectedGaurd;
    }

    #endregion

    #region Resource Fields
	
    // TileSelectPopupWidget
    [SceneObject("UIRoot/EditorPanel/TileSelectPopupWidget")]
	private UIWidget tileSelectPopupWidget;

    [SceneObject("UIRoot/EditorPanel/TileSelectPopupWidget/ScreenCover")]
	private UIWidget screenCover;

    [SceneObject("UIRoot/EditorPanel/TileSelectPopupWidget/Frame")]
	private UIWidget frame;

    [SceneObject("UIRoot/EditorPanel/TileSelectPopupWidget/List")]
	private UIList tileSelectList;

	[Injection]
	private StageEditor stageEditor;

    #endregion

    #region Fields

    // Resource
	private UnityEngine.Transform listItemPrfab;

    // Working Variables
	private Mode mode;

    /// <summary>
    /// These indices hold the last accepted choice in each list. They preselect and scroll to that
    /// item when the list is reopened, and restore the selection after a refused pick.
    /// </summary>
    private int selectedBasic;

    private int selectedBlock;

    private int selectedGuard;

    // Game Objects and Components
    private tk2dSpriteCollectionData editorSpirtesCollectionData;

	/// <summary>
	/// The message instances are reused: each selection overwrites the row field and dispatches the
	/// same object again.
	/// </summary>
	private BasicSelectedMsg basicSelectedMsg = new BasicSelectedMsg();

	private BlockSelectedMsg blockSelectedMsg = new BlockSelectedMsg();
	
	private GuardSelectedMsg guardSelectedMsg = new GuardSelectedMsg();

	private List<object> basicList = new List<object>();
	
	private List<object> blockList = new List<object>();
	
	private List<object> guardList = new List<object>();

	/// <summary>
	/// While false, CloseList does nothing, so the close tween never plays for a popup that was not
	/// opened.
	/// </summary>
	private bool opened;
	
	#endregion

	//
	//	ResetableEntity overridings
	//
	protected override bool OnSetup(string tileset)
	{
		// Load Resources
		listItemPrfab = UnityEngine.Resources.Load<UnityEngine.Transform>("TileListItem");

		// Sprite collection named by the tileset argument; UpdateListItem draws every item's
		// sprite from it.
		editorSpirtesCollectionData = tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>(tileset);

		// Game Objects and Components
		tileSelectPopupWidget.SetActive(false);

		tileSelectList.Initialize();
		tileSelectList.OnSelected += TileSelectListOnOnSelected;
		tileSelectList.AllowAlignCenter = false;

        // Working Variables
		this.selectedBasic = 0;
		this.selectedBlock = 0;
		this.selectedGuard = 0;

		// Basic Tile List
		basicList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.RunnerStart));
		basicList.Add(DB.FindTile("Tileset01EditorSprites", "T01_L2_Exit01"));
		basicList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.Gold));

		// Block Tile List
		blockList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.Brick));
		blockList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.Solid));
		blockList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.Ladder));
		blockList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.Bar));
		blockList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.PortalIn));
		blockList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.PortalOut));
		blockList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.UDDoor));
		blockList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.UDDoorSwitch));
		blockList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.LRDoor));
		blockList.Add(DB.FindTile("Tileset01EditorSprites", BlockType.LRDoorSwitch));

		// Guard Tile List
		List<TileRow> rows = DB.TileTable.Rows;

		for(int i=0; i<rows.Count; ++i)
		{
			TileRow row = rows[i];

			// The guard list takes every GuardStart row with a non-empty PlayAttr, in table order,
			// except a PlayAttr of "TimePunisher".
			if(row.Block == BlockType.GuardStart &&
			   row.PlayAttr.IsNullOrEmpty() == false)
			{
				if(row.PlayAttr == "TimePunisher") continue;

				guardList.Add(row);
			}
		}
		
		// The initial selections are the first entry of each list; guardList must hold at least
		// one row, or indexing [0] throws.
		OnSelectedBasic(basicList[0] as TileRow);
		OnSelectedBlock(blockList[0] as TileRow);
		OnSelectedGuard(guardList[0] as TileRow);

		opened = false;
		
		return true;
	}



	// List의 Item선택시
	private void TileSelectListOnOnSelected(int i, object o)
	{
		TileRow selectedTile = o as TileRow;

		// 현재 에디트 가능한 Tile 인지 Check
		if(stageEditor.GetMaxEntityCount(selectedTile.Block, selectedTile.PlayAttr) == 0)
		{
			NotificationUIModule.ShowNotice(I17N.GetText("id1642"));
			
			switch(mode)
			{
				case Mode.BasicSelect:
					tileSelectList.SetSelect(selectedBasic);
					break;
				case Mode.BlockSelect:
					tileSelectList.SetSelect(selectedBlock);
					break;
				case Mode.GuardSelect:
					tileSelectList.SetSelect(selectedGuard);
					break;
			}
			
			return;
		}
		
		// The stored index changes only for an accepted pick, so reopening that list preselects
		// this item.
		switch(mode)
		{
			case Mode.BasicSelect:
				this.selectedBasic = i;
				OnSelectedBasic(selectedTile);			
				break;
			case Mode.BlockSelect:
				this.selectedBlock = i;
				OnSelectedBlock(selectedTile);
				break;
			case Mode.GuardSelect:
				this.selectedGuard = i;
				OnSelectedGuard(selectedTile);
				break;
		}
	}

	/// <summary>
	/// Each of the three OnSelected methods publishes its row through the matching reused message
	/// and then closes the popup.
	/// </summary>
	private void OnSelectedBasic(TileRow selectedbasic_)
	{
		this.basicSelectedMsg.SelectedBasic = selectedbasic_;
        this.basicSelectedMsg.Dispatch();

		this.CloseList();
	}

    private void OnSelectedBlock(TileRow selectedBlock_)
	{
		this.blockSelectedMsg.SelectedBlock = selectedBlock_;
        this.blockSelectedMsg.Dispatch();

		this.CloseList();
	}

	private void OnSelectedGuard(TileRow selectedGuard_)
	{
		this.guardSelectedMsg.SelectedGaurd = selectedGuard_;
        this.guardSelectedMsg.Dispatch();

		this.CloseList();
	}

		

    //
    //	ResetableEntity overridings
    //

    protected override void OnCleanup()
	{
		tileSelectList.OnSelected -= TileSelectListOnOnSelected;
		tileSelectList.Clear();
	}
	
	

	//
	//	Public Methods
	//
	public void BasicListOpen()
	{
		// The three open methods differ only in mode and list. Each refills the shared list,
		// preselects and scrolls to the stored index, and sets opened before the open tween.
		this.mode = Mode.BasicSelect;
		this.tileSelectList.Clear();
		this.tileSelectList.AddRange(this.basicList, this);
		this.tileSelectList.SetSelect(selectedBasic);
		this.tileSelectList.SetPosition(selectedBasic);
		opened = true;
		UITween.OpenWindow(frame, screenCover, tileSelectPopupWidget);
	}

	public void BlockListOpen()
	{
		this.mode = Mode.BlockSelect;
		this.tileSelectList.Clear();
		this.tileSelectList.AddRange(this.blockList, this);
		this.tileSelectList.SetSelect(selectedBlock);
		this.tileSelectList.SetPosition(selectedBlock);
		opened = true;
		UITween.OpenWindow(frame, screenCover, tileSelectPopupWidget);
	}
	
	public void GuardListOpen()
	{
		this.mode = Mode.GuardSelect;
		this.tileSelectList.Clear();
		this.tileSelectList.AddRange(this.guardList, this);
		this.tileSelectList.SetSelect(selectedGuard);
		this.tileSelectList.SetPosition(selectedGuard);
		opened = true;
		UITween.OpenWindow(frame, screenCover, tileSelectPopupWidget);
	}

	// TileSelectPopupWidget의 함수

	[Melvezo.Handler("EditorPanel/TileSelectPopupWidget/CloseButton")]
	private void Handler_EditorPanel_TileSelectPopupWidget_CloseButton(UIAssistant.Clicked msg)
	{
		CloseList();
	}

	[Melvezo.Handler("EditorPanel/TileSelectPopupWidget/ScreenCover")]
	private void Handler_EditorPanel_TileSelectPopupWidget_ScreenCover(UIAssistant.Clicked msg)
	{
		CloseList();
	}

	public UnityEngine.Transform GetListItemPrefab(object data)
	{
		return this.listItemPrfab;
	}

	public void UpdateListItem(UIList list, int index, UIListItem listItem)
	{
		// The row is read from the list itself, so it matches whichever mode filled the list.
		TileRow row = (TileRow)list.Get(index);

		UnityEngine.Transform t = listItem.cachedTransform;

		int maxItemCount = stageEditor.GetMaxEntityCount(row.Block, row.PlayAttr);

		UISprite background = t.FindChildByName<UISprite>("Background");
		Tk2DSpriteForExt sprite = t.FindChildByName<Tk2DSpriteForExt>("Sprite");
		UILabel countLabel = t.FindChildByName<UILabel>("Label");
		UnityEngine.Transform lockedTransform = t.FindChildByName("Locked");
		UnityEngine.Transform selectedTransform = t.FindChildByName("Selected");

		// With a maximum of 0 only the lock is shown. Otherwise the background, sprite and count
		// are shown, with the selected mark only on the list's selected index.
		background.SetActive(maxItemCount > 0);
		sprite.SetActive(maxItemCount > 0);
		countLabel.SetActive(maxItemCount > 0);
		lockedTransform.SetActive(maxItemCount == 0);
		selectedTransform.SetActive(maxItemCount > 0 && list.Selected == index);

		if(maxItemCount > 0)
		{
			sprite.SetSprite(editorSpirtesCollectionData, row.TileName);

			int installedEntityCount = stageEditor.GetInstalledEntityCount(row.Block, row.PlayAttr);
			// The count reads remaining/maximum, with remaining clamped at 0: a maximum of 5 with
			// 2 placed shows "3/5", and with 7 placed shows "0/5".
			countLabel.text = string.Format("{0}/{1}", UnityEngine.Mathf.Max(0, maxItemCount - installedEntityCount), maxItemCount);
		}
	}

	public void RecycleListItem(UIList list, int index, UIListItem listItem)
	{
	}

	private void CloseList()
	{
		// Called from both close buttons, every accepted pick and OnSetup; the flag stops repeated
		// calls from replaying the close tween.
		if(false == opened) return;
		opened = false;
		UITween.CloseWindow(frame, screenCover, tileSelectPopupWidget);
	}
}
