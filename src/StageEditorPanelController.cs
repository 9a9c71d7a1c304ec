/*
 * Drives the stage editor HUD: on registration it loads the tileset and sets up the tile, template
 * and stage-move lists, then shows either the editing widgets or a title-only view depending on
 * whether the map in the last edit slot is uploaded. Tile choices arrive as messages from the tile
 * list and are kept per tool, and UpdateSelectedTile pushes the active tool's tile into the stage
 * editor. Entity install and cleanup messages set a changed flag, which is checked before test
 * play and on app exit to decide whether to save. The same messages re-tint the test-play button,
 * which needs both a runner start and an exit installed. UpdateSelectedTile does nothing until
 * isInitialized is set near the end of OnRegistered.
 */
using System.Collections;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using Melvezo;
using LodeRunner;
using LodeRunner.Common;
using LodeRunner.Model;
using Newtonsoft.Json;
using UnityEngine;
using DialogRequest = NotificationUIModule.DialogRequest;

public class StageEditorPanelController : Module
{
	[SceneObject("UIRoot/EditorPanel")]
	UIPanel panel;
	[SceneObject("UIRoot/EditorPanel/MapOverlay")]
	UIPanel mapOverlay;
	[SceneObject("UIRoot/EditorPanel/TileSelectWidget")]
	UIWidget tileSelectWidget;
	[SceneObject("UIRoot/EditorPanel/Hud/EditWidget")]
	UIWidget editWidget;
	[SceneObject("UIRoot/EditorPanel/Hud/TileSelectWidget/StageMoveButton")]
	UIWidget stageMoveButton;
	[SceneObject("UIRoot/EditorPanel/Hud/TileSelectWidget/StageClearButton")]
	UIWidget stageClearButton;
	[SceneObject("UIRoot/EditorPanel/Hud/TitleWidget")]
	UIWidget titleWidget;
	[SceneObject("UIRoot/EditorPanel/Hud/SubtitleRibbon")]
	UIWidget subtitleRibbon;
	[SceneObject("UIRoot/EditorPanel/Hud/UploadButton")]
	UIWidget uploadButton;
	[SceneObject("UIRoot/EditorPanel/Hud/TileSelectWidget/GridAnchor")]
	Transform toolParentTr;
	[SceneObject("UIRoot/EditorPanel/Hud/TileSelectWidget/RunnerSelectToggle/Sprite")]
	Tk2DSpriteForExt runnerSelectToggleSprite;
	[SceneObject("UIRoot/EditorPanel/Hud/TileSelectWidget/TileSelectToggle/Sprite")]
	Tk2DSpriteForExt tileSelectToggleSprite;
	[SceneObject("UIRoot/EditorPanel/Hud/TileSelectWidget/GuardSelectToggle/Sprite")]
	Tk2DSpriteForExt guardSelectToggleSprite;
	[SceneObject("UIRoot/EditorPanel/Hud/MenuWidget/TestPlayButton")]
	UIButton testPlayButton;
	[SceneObject("UIRoot/EditorPanel/Hud/MenuWidget/TestPlayButton")]
	BoxCollider2D testPlayButtonCollider;

	[Injection] TransitionUIModule transitionModule;
	[Injection] UserMapStorageModule userMapStorage;
	[Injection] StageEditor stageEditor;
	[Injection] EditorMap map;
	[Injection] StageEditorDomain domain;

	TileSelectList tileSelectList = new TileSelectList();
	TemplateSelectList templateSelectList = new TemplateSelectList();
	StageMoveHud stageMoveHud = new StageMoveHud();
	/// <summary>
	/// The click handlers treat index 0 as the runner tool, 1 as the block tool and 2 as the guard
	/// tool, matching selectedTool and the switch in UpdateSelectedTile.
	/// </summary>
	List<UIToggle> toolToggles;
	int selectedTool;
	/// <summary>
	/// Last tile chosen for each tool. Each stays null until its selection message arrives, and
	/// until then UpdateSelectedTile logs a warning instead of selecting anything.
	/// </summary>
	TileRow selectedBasic;
	TileRow selectedBlock;
	TileRow selectedGuard;
	tk2dSpriteCollectionData tileset01SpritesCollectionData;
	/// <summary>
	/// Set only near the end of OnRegistered, so tool selection made during setup and entity
	/// messages that arrive before then are ignored.
	/// </summary>
	bool isInitialized;
	/// <summary>
	/// Set when an entity is installed, or an installed entity is cleaned up, after setup. It is
	/// checked before test play and on app exit to decide whether domain.Save runs.
	/// </summary>
	private bool changed;

	public override void OnRegistered()
	{
		panel.ActivateDepthExclusively(true);
		UIHelper.CacheButtonDefaultColor(panel);

		toolToggles = toolParentTr.FindChilds<UIToggle>();

		tileset01SpritesCollectionData = tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>(map.Tileset);
		tileSelectList.Setup(map.Tileset);
		templateSelectList.Setup();
		stageMoveHud.Setup();
		// True when the slot has no map or its map is not uploaded, which is the mode that shows
		// the editing widgets.
		bool newMode = RefreshEditMode();

		if (newMode)
		{
			// 달리기 선택이 기본
			var runnerStarPart = EntitySystem.GetInstance<EditorRunnerStart>();
			// Picks the runner tool (0) if a runner start entity exists, otherwise the block tool
			// (1). isInitialized is still false at this point, so only the toggle and selectedTool
			// change; no tile reaches the editor yet.
			MakeToolSelected(runnerStarPart != null ? 0 : 1);
		}

		isInitialized = true;
		if (!newMode)
		{
			// In the uploaded mode the editor is given no block type.
			stageEditor.SetSelectedBlockType(null);
			stageEditor.RefreshSelectedEntity();
		}

		// Fades the screen back in only if a previous transition left it faded out.
		if (transitionModule.State == TransitionState.Out)
		{
			TransitionUIModule.Focus(TransitionDirection.In, 1f, Vector2.zero);
		}

		MasterAudio.FadePlaylistToVolume(1, 0.5f);
		MasterAudio.ChangePlaylistByName("EditorBGM");

		int slotNumber = AppStateModule.GetLastEditSlotNumber();
		var userMap = userMapStorage.LoadFrom(slotNumber);
		// A missing map, or one with empty data, opens the template list.
		if (userMap == null || string.IsNullOrEmpty(userMap.Data))
		{
			templateSelectList.OpenList();
		}

		RefreshTestPlayButtonState();
	}

	public override void Update()
	{
	}

	public override void OnUnregistering()
	{
		panel.SetActive(false);
		tileSelectList.Cleanup();
		templateSelectList.Cleanup();
		stageMoveHud.Cleanup();
	}

	[Handler]
	void Hanler(TileSelectList.BasicSelectedMsg msg)
	{
		selectedBasic = msg.SelectedBasic;
		runnerSelectToggleSprite.SetSprite(tileset01SpritesCollectionData, selectedBasic.TileName);
		UpdateSelectedTile();
	}

	[Handler]
	void Hanler(TileSelectList.BlockSelectedMsg msg)
	{
		selectedBlock = msg.SelectedBlock;
		tileSelectToggleSprite.SetSprite(tileset01SpritesCollectionData, selectedBlock.TileName);
		UpdateSelectedTile();
	}

	[Handler]
	void Handler(TileSelectList.GuardSelectedMsg msg)
	{
		selectedGuard = msg.SelectedGaurd;
		guardSelectToggleSprite.SetSprite(tileset01SpritesCollectionData, selectedGuard.TileName);
		UpdateSelectedTile();
	}

	[Handler("EditorPanel/Hud/RunnerSelectToggle")]
	void Handler_EditorPanel_RunnerSelectToggle(UIAssistant.Clicked msg)
	{
		// The tile list opens only when the clicked tool was not already active. Clicking the
		// active tool just reselects it.
		if (!toolToggles[0].value)
			tileSelectList.BasicListOpen();
		MakeToolSelected(0);
	}

	[Handler("EditorPanel/Hud/TileSelectToggle")]
	void Handler_EditorPanel_TileSelectToggle(UIAssistant.Clicked msg)
	{
		if (!toolToggles[1].value)
			tileSelectList.BlockListOpen();
		MakeToolSelected(1);
	}

	[Handler("EditorPanel/Hud/GuardSelectToggle")]
	void Handler_EditorPanel_GuardSelectToggle(UIAssistant.Clicked msg)
	{
		if (!toolToggles[2].value)
			tileSelectList.GuardListOpen();
		MakeToolSelected(2);
	}

	[Handler("EditorPanel/Hud/StageClearButton")]
	IEnumerator Handler_EeditorPanel_StageClearButton(UIAssistant.Clicked msg)
	{
		// Confirmation is asked only if at least one entity is installed. An empty stage is erased
		// and the template list opened without a dialog.
		bool isEmpty = true;
		var entities = EntitySystem.GetList<EditorEntity>();
		foreach (var entity in entities)
		{
			if (entity.IsInstalled)
			{
				isEmpty = false;
				break;
			}
		}

		bool dialogResult = false;
		if (!isEmpty)
		{
			var dialog = NotificationUIModule.ShowDialog(I17N.GetText("id1611"), false);
			yield return dialog;
			dialogResult = dialog.Req.Result;
		}

		if (isEmpty || dialogResult)
		{
			stageEditor.EraseAll();

			// The short wait happens only on the dialog path, after the user has confirmed.
			if (dialogResult)
			{
				yield return WaitFor.Seconds(0.3f);
			}

			templateSelectList.OpenList();
		}
	}

	[Handler("EditorPanel/Hud/TestPlayButton")]
	IEnumerator Handler_EditorPanel_InfoButton(UIAssistant.Clicked msg)
	{
		// Both a runner start and an exit are required. Each missing one shows its own notice and
		// ends the handler.
		if (!stageEditor.IsInstalled<EditorRunnerStart>())
		{
			NotificationUIModule.ShowNotice(I17N.GetText("id1623"));
			yield break;
		}

		if (!stageEditor.IsInstalled<EditorExit>())
		{
			NotificationUIModule.ShowNotice(I17N.GetText("id1624"));
			yield break;
		}

		TransitionUIModule.Focus(TransitionDirection.Out, 1f, Vector2.zero);
		yield return WaitFor.Message<TransitionUIModule.Ended>();

		// Saves only if entities changed since setup, then starts stage order 7001 with the Runner
		// character.
		if (changed)
		{
			Debug.Log("Save changes...");
			domain.Save();
		}
		Storage.SelectedCharacter = "Runner";
		AppStateModule.StartStage(7001);
	}

	[Handler]
	void Handler(EditorEntity.Installed msg)
	{
		if (isInitialized)
		{
			changed = true;
			RefreshTestPlayButtonState();
		}
	}

	[Handler]
	void Handler(EditorEntity.CleaningUp msg)
	{
		// Counts only the removal of an entity that was installed, so cleaning up an uninstalled
		// entity leaves changed as it was.
		if (isInitialized && msg.Entity.IsInstalled)
		{
			changed = true;
			RefreshTestPlayButtonState();
		}
	}

	[Handler]
	void Handler(AppStateModule.Exited msg)
	{
		// Same save rule as the test-play path, applied when the app state is exited.
		if (changed)
		{
			Debug.Log("Save changes...");
			domain.Save();
		}
	}

	[Handler("EditorPanel/DummyExitButton")]
	IEnumerator Handler_QuitButton(UIAssistant.Clicked msg)
	{
		TransitionUIModule.Focus(TransitionDirection.Out, 1f, Vector2.zero);
		yield return WaitFor.Message<TransitionUIModule.Ended>();

		AppStateModule.Exit();
	}

	[Handler("EditorPanel/Hud/UploadButton")]
	IEnumerator Handler_EditorPanel_UploadButton(UIAssistant.Clicked msg)
	{
		int slotNumber = AppStateModule.GetLastEditSlotNumber();
		var userMap = userMapStorage.LoadFrom(slotNumber);
		// The flow runs only for an uploaded map. After the user confirms and login is ensured,
		// the server copy is deleted while local data is kept, and on success the panel is
		// refreshed from storage.
		if (userMap != null && userMap.IsUploaded)
		{
			var dialog = NotificationUIModule.ShowDialog(I17N.GetText("id1601"), false, false);
			yield return dialog;
			if (!dialog.Req.Result)
			{
				yield break;
			}

			yield return NotificationUIModule.ShowLoading(I17N.GetText("id1621"));
			yield return WaitFor.Update();

			yield return ServerModule.AssureLogin();

			var deleteReq = new UserMapStorageModule.DeleteRequest()
			{
				SlotNumber = slotNumber,
				// 서버 맵은 유저에게는 안 보여주지만 로컬 상에 저장해둔다. 서버와 동기화를 위해.
				KeepLocalData = true,
			};
			yield return WaitFor.Reply(deleteReq);
			yield return WaitFor.Seconds(1f);

			// The loading notice is dismissed before either result is shown.
			NotificationUIModule.Cancel();
			if (deleteReq.Success)
			{
				RefreshEditMode();
				UpdateSelectedTile();
			}
			else
			{
				// 서버 접속 실패
				NotificationUIModule.ShowError(I17N.GetText("id1622"));
			}
		}
	}

	[Handler]
	void Handler(StageMoveHud.Closed msg)
	{
		// Re-applies the current tool's tile once the move HUD closes.
		UpdateSelectedTile();
	}

	bool RefreshEditMode()
	{
		int slotNumber = AppStateModule.GetLastEditSlotNumber();
		var userMap = userMapStorage.LoadFrom(slotNumber);
		// Slot numbers start at 1 while ServerSlotStates is indexed from zero, so slot 1 reads
		// ServerSlotStates[0].
		var slotState = userMapStorage.ServerSlotStates[slotNumber - 1];
		var newMode = userMap == null || !userMap.IsUploaded;

		// Editing widgets show only in new mode, and the title only otherwise. The subtitle ribbon
		// follows the daily-map flag alone, and the upload button shows only for an uploaded map
		// that is not a daily map.
		mapOverlay.SetActive(newMode);
		tileSelectWidget.SetActive(newMode);
		editWidget.SetActive(newMode);
		stageMoveButton.SetActive(newMode);
		stageClearButton.SetActive(newMode);

		titleWidget.SetActive(!newMode);
		subtitleRibbon.SetActive(slotState.IsDailymap);
		uploadButton.SetActive(!newMode && !slotState.IsDailymap);

		return newMode;
	}

	void MakeToolSelected(int pos)
	{
		toolToggles[pos].Set(true, true);
		selectedTool = pos;
		UpdateSelectedTile();
	}

	void UpdateSelectedTile()
	{
		if (!isInitialized)
		{
			return;
		}

		TileRow selectedTile = null;

		// Example: selectedTool 2 picks selectedGuard. Any index outside 0 to 2 leaves
		// selectedTile null and hits the warning below.
		switch (selectedTool)
		{
		case 0: selectedTile = selectedBasic; break;
		case 1: selectedTile = selectedBlock; break;
		case 2: selectedTile = selectedGuard; break;
		}

		if (selectedTile == null)
		{
			Debug.LogWarning("selectedTile is null.");
			return;
		}

		stageEditor.SetSelectedBlockType(selectedTile);
		stageEditor.RefreshSelectedEntity();
	}

	void RefreshTestPlayButtonState()
	{
		var hasPlayerStart = stageEditor.IsInstalled<EditorRunnerStart>();
		var hasExit = stageEditor.IsInstalled<EditorExit>();
		var enabled = hasPlayerStart && hasExit;
		// Greys the button unless both a runner start and an exit are installed. The test-play
		// handler repeats both checks on click.
		UIHelper.SetDisabledColor(testPlayButton, !enabled);
	}
}
