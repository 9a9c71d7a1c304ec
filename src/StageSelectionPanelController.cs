/*
 * Shows the stage selection panel with one of five stage lists, chosen by the StageType in a
 * ShowCall, and closes it on the exit button or a CloseCall. The list objects are built once at
 * registration; only the current one is set up, updated each frame once initialized, and cleaned
 * up on close. The panel fades out while the stage entrance panel is open and back in when it
 * closes.
 */
using System.Collections;
using System.Collections.Generic;
using Melvezo;
using DarkTonic.MasterAudio;
using LodeRunner;

public class StageSelectionPanelController : Module
{
	[SceneObject("UIRoot/StageSelectionPanel")]
	private UIPanel panel;
	[SceneObject("UIRoot/StageSelectionPanel/StageSelectionList")]
	private UIList list;

	public enum StageType
	{
		Normal,
		Championship,
		Daily,
		Classic,
		UserStageSlot,
	}

	public class ShowCall : Melvezo.MessageBase
	{
		public bool Instant;
		public StageType StageType;
	}
	public class CloseCall : Melvezo.MessageBase { }
	public class ClosedMessage : Melvezo.MessageBase { }

	/// <summary>
	/// One list per StageType; currentList points at the one shown, or is null when the panel is
	/// closed.
	/// </summary>
	StageListBase normalStageList;
	StageListBase championshipStageList;
	StageListBase dailyStageList;
	StageListBase classicStageList;
	StageListBase userStageSlotList;
	StageListBase currentList;
	
	/// <summary>
	/// A single message instance is reused for every close.
	/// </summary>
	ClosedMessage closedMsg = new ClosedMessage();

	//-------------------------------------------------------------------------
	//  System handlers

	public override void OnRegistered()
	{
		list.Initialize();
		list.AllowAlignCenter = true;
		normalStageList = new NormalStageList
		{
			TitleIcon = "Mainmenu_Play",
			TitleTextId = "bt0028",
		};
		championshipStageList = new ChampionshipStageList
		{
			TitleIcon = "Mainmenu_Champion",
			TitleTextId = "bt0029",
		};

		dailyStageList = new DailyStageList
		{
			TitleIcon = "Mainmenu_Daily",
			TitleTextId = "bt0017",
		};
		
		classicStageList = new ClassicStageList
		{
			TitleIcon = "Mainmenu_Classic",
			TitleTextId = "bt0030",
		};

		userStageSlotList = new UserStageSlotList
		{
			TitleIcon = "Mainmenu_Editor",
			TitleTextId = "bt0005",
		};
	}

	public override void OnUnregistering()
	{
		ClearList();
	}
	
	public override void Update()
	{
		// Updates start only after Setup has initialized the current list.
		if(currentList != null && currentList.IsInitialized)
		{
			currentList.Update();
		}
	}

	
	//-------------------------------------------------------------------------
	//  Event handlers

	[Handler]
	private IEnumerator Handler(ShowCall msg)
	{
		// An instant show is fully opaque at once and skips both waits; otherwise it waits 0.3 s,
		// sets up the list, then fades in over 0.3 s.
		panel.alpha = msg.Instant ? 1 : 0;
		panel.SetActive(true);

		switch(msg.StageType)
		{
		case StageType.Normal:
			currentList = normalStageList;
			break;
		case StageType.Championship:
			currentList = championshipStageList;
			break;
		case StageType.Daily:
			currentList = dailyStageList;
			break;
		case StageType.Classic:
			currentList = classicStageList;
			break;
		case StageType.UserStageSlot:
			currentList = userStageSlotList;
			break;
		}

		if(!msg.Instant)
		{
			yield return WaitFor.Seconds(0.3f);
		}

		currentList.Setup();
		
		if(!msg.Instant)
		{
			yield return WaitFor.Chore(UITween.Fade(this.panel, true, 0.3f));
		}
	}

	[Handler("StageSelectionPanel/ExitButton")]
	private void Handler_StageSelectionPanel_ExitButton(UIAssistant.Clicked msg)
	{
		Close();
	}

	[Handler]
	private void Handler(CloseCall msg)
	{
		Close();
	}

	[Handler]
	private void Handler(StageEntrancePanelController.Opened msg)
	{
		UITween.Fade(panel, false, 0.2f);
	}
	
	[Handler]
	private void Handler(StageEntrancePanelController.Closed msg)
	{
		UITween.Fade(panel, true, 0.2f);
	}

	//-------------------------------------------------------------------------
	//  Functions

	private void Close()
	{
		// Input is blocked, the list is cleaned up and ClosedMessage is dispatched right away,
		// without waiting for the 0.2 s fade to end.
		InputBlockModule.BlockInput();
		UITween.Fade(this.panel, false, 0.2f);
		ClearList();
		closedMsg.Dispatch();
	}

	void ClearList()
	{
		if(currentList != null)
		{
			currentList.Cleanup();
			currentList = null;
		}
	}
}
