/*
 * Runs the editor's stage-move mode. A click on the hud's stage-move button hides the map overlay
 * and shows four shift buttons. It also slides the other hud widgets away and eases the map camera
 * to the map's centre at zoom 0. The back button reverses all of this and then dispatches Closed.
 * The back handler restores the camera position and zoom that were saved in pos and zoom on entry,
 * so the entry handler must run before it. Each shift button asks StageEditor to shift the stage
 * by its unit offset and then refreshes which directions remain possible.
 */
using Melvezo;
using DarkTonic.MasterAudio;
using LodeRunner;
using LodeRunner.Model;

public class StageMoveHud : ResettableEntity
{
	/// <summary>
	/// Dispatched as the very last step of the back handler, after input is allowed again, to
	/// signal that stage-move mode has ended.
	/// </summary>
	public class Closed : MessageBase {}

	[SceneObject("UIRoot/EditorPanel/MapOverlay")]
	private UIPanel mapOverlay;
	
	// Hud
	[SceneObject("UIRoot/EditorPanel/Hud")]
	private UIPanel hud;
	
	// Hud_StageMove
	[SceneObject("UIRoot/EditorPanel/Hud_StageMove")]
	private UIPanel hudStageMove;

	[SceneObject("UIRoot/EditorPanel/Hud_StageMove/Frame")]
	private UIWidget frame;

	[SceneObject("UIRoot/EditorPanel/Hud_StageMove/StageMoveLeft")]
	private UIButton stageMoveLeftButton;

	[SceneObject("UIRoot/EditorPanel/Hud_StageMove/StageMoveRight")]
	private UIButton stageMoveRightButton;

	[SceneObject("UIRoot/EditorPanel/Hud_StageMove/StageMoveUp")]
	private UIButton stageMoveUpButton;

	[SceneObject("UIRoot/EditorPanel/Hud_StageMove/StageMoveDown")]
	private UIButton stageMoveDownButton;

	[SceneObject("UIRoot/EditorPanel/Hud/TileSelectWidget")]
	private UIWidget tileSelectWidget;

	[SceneObject("UIRoot/EditorPanel/Hud/MenuWidget")]
	private UIWidget menuWidget;

	[SceneObject("UIRoot/EditorPanel/Hud/EditWidget")]
	private UIWidget editWidget;

	[SceneObject("UIRoot/EditorPanel/Hud_StageMove/GuideLabel")]
	private UILabel guideLabel;

	[Injection]
	private StageEditor stageEditor;

	[Injection]
	private EditorMap map;

	[Injection]
	private MapCamera mapCamera;
	
	/// <summary>
	/// Saved from the editor entity's centre on entry; the back handler eases the camera back to
	/// this point and then sets it exactly.
	/// </summary>
	private UnityEngine.Vector2 pos;

	private float zoom;

	/// <summary>
	/// Created in OnSetup and released in OnCleanup; it runs GuideLabelAnimChore.
	/// </summary>
	private Chore guideLabelAnimChore;

	protected override bool OnSetup()
	{
		guideLabelAnimChore = Chore.Create(GuideLabelAnimChore);
		return true;
	}
	
	protected override void OnCleanup()
	{
		Smart.Cleanup(ref guideLabelAnimChore);
	}

	[Handler("EditorPanel/Hud/StageMoveButton")]
	private System.Collections.IEnumerator Handler_EeditorPanel_StageMoveButton(UIAssistant.Clicked msg)
	{
		// Begin block
		InputBlockModule.BlockInput(0f);
		
		// Show guide label
		guideLabelAnimChore.Reset();
		// The same Chore is reused on every visit to this mode, so Reset is called before each
		// Execute.
		guideLabelAnimChore.Execute();
		
		// Activate StageMoveHud and inactivate the others
		mapOverlay.SetActive(false);
		hudStageMove.SetActive(true);

		// Refresh button states
		stageMoveLeftButton.isEnabled = stageEditor.IsStageShiftable(new PointI(-1, 0));
		// Each button is enabled only if the stage can shift by its offset: (-1,0) for left above,
		// (1,0) right, (0,-1) up, (0,1) down.
		stageMoveRightButton.isEnabled = stageEditor.IsStageShiftable(new PointI(1, 0));
		stageMoveUpButton.isEnabled = stageEditor.IsStageShiftable(new PointI(0, -1));
		stageMoveDownButton.isEnabled = stageEditor.IsStageShiftable(new PointI(0, 1));
		
		// Remember camera position and zoom
		pos = stageEditor.Entity.Center;
		// Read before the camera tween below changes LinearZoom, so the back handler can return to
		// the pre-entry zoom.
		zoom = mapCamera.LinearZoom;
		
		// Unselect all
		stageEditor.SetSelectedBlockType(null);
		stageEditor.RefreshSelectedEntity();

		MasterAudio.PlaySound("MessageBoxShow");
		
		// Animation
		frame.alpha = 0f;
		// The frame starts invisible at 1.2 times its size, then fades in and tweens down to unit
		// scale with QuintOut.
		frame.cachedTransform.localScale = new UnityEngine.Vector3(1.2f, 1.2f, 1f);
		UITween.Fade(frame, true, 0.05f, 0.15f);
		UITween.Scale(frame, UnityEngine.Vector3.one, 0.2f, Easing.QuintOut, 0.15f);
		
		// Animate other widget's positions
		UnityEngine.Vector3 tileSelectWidgetToPos = tileSelectWidget.cachedTransform.localPosition;
		UnityEngine.Vector3 menuWidgetToPos = menuWidget.cachedTransform.localPosition;
		UnityEngine.Vector3 editWidgetToPos = editWidget.cachedTransform.localPosition;
		// The tile select and menu widgets move up 200 units and the edit widget moves down 280,
		// over 0.2 s with QuintIn; the back handler uses the same offsets.
		tileSelectWidgetToPos.y += 200f;
		menuWidgetToPos.y += 200f;
		editWidgetToPos.y -= 280f;
		
		UITween.Move(tileSelectWidget, tileSelectWidgetToPos, 0.2f, Easing.QuintIn);
		UITween.Move(menuWidget, menuWidgetToPos, 0.2f, Easing.QuintIn);
		UITween.Move(editWidget, editWidgetToPos, 0.2f, Easing.QuintIn);
		
		// Animate camera
		TimeTracker tracker = TimeTracker.Create(0.3f, ClockType.DateTime);

		UnityEngine.Vector2 posFrom = mapCamera.MapPos;
		// The target is the map's centre in map units; for example, a 28x16 map gives (14, 8).
		UnityEngine.Vector2 posTo = map.Size.ToVector2() / 2f;
		
		float zoomFrom = mapCamera.LinearZoom;

		while(!tracker.IsIntervalOver)
		{
			// A 0.3 s wall-clock interval with CubicOut easing drives both the pan and the
			// zoom-out to LinearZoom 0, one step per frame.
			float t = Easing.CubicOut(tracker.IntervalRate01);
			mapCamera.MapPos = UnityEngine.Vector2.Lerp(posFrom, posTo, t);
			mapCamera.LinearZoom = UnityEngine.Mathf.Lerp(zoomFrom, 0f, t);
			yield return WaitFor.Update();
		}
		
		// Sets the exact end values, since the loop's last frame can stop with t just below 1.
		mapCamera.MapPos = posTo;
		mapCamera.LinearZoom = 0f;
		
		// Inactivate Hud
		hud.SetActive(false);

		// End block
		InputBlockModule.AllowInput();
	}
	
	/// <summary>
	/// Reverses the entry. The frame grows to 1.2 and fades out, the hud is shown again and its
	/// widgets slide back, and the camera returns to pos and zoom, with input blocked throughout.
	/// </summary>
	[Handler("EditorPanel/Hud_StageMove/BackButton")]
	private System.Collections.IEnumerator Handler_EeditorPanel_BackButton(UIAssistant.Clicked msg)
	{
		// Begin block
		InputBlockModule.BlockInput(0f);

		// Animation
		UITween.Scale(frame, new UnityEngine.Vector3(1.2f, 1.2f, 1f), 0.15f, Easing.QuintIn);
		UITween.Fade(frame, false, 0.05f, 0.1f);

		MasterAudio.PlaySound("MessageBoxClose");
		
		// Activate hud
		hud.SetActive(true);
		
		// Animate other widget's positions
		UnityEngine.Vector3 tileSelectWidgetToPos = tileSelectWidget.cachedTransform.localPosition;
		UnityEngine.Vector3 menuWidgetToPos = menuWidget.cachedTransform.localPosition;
		UnityEngine.Vector3 editWidgetToPos = editWidget.cachedTransform.localPosition;
		// Each widget is placed 200 units higher (the edit widget 280 lower) than where it now
		// sits, then tweened back to the position read just above over 0.25 s with QuintOut.
		tileSelectWidget.cachedTransform.localPosition = tileSelectWidgetToPos.OverrideY(tileSelectWidgetToPos.y + 200f);
		menuWidget.cachedTransform.localPosition = menuWidgetToPos.OverrideY(menuWidgetToPos.y + 200f);
		editWidget.cachedTransform.localPosition = editWidgetToPos.OverrideY(editWidgetToPos.y - 280f);
		
		UITween.Move(tileSelectWidget, tileSelectWidgetToPos, 0.25f, Easing.QuintOut, 0.05f);
		UITween.Move(menuWidget, menuWidgetToPos, 0.25f, Easing.QuintOut, 0.05f);
		UITween.Move(editWidget, editWidgetToPos, 0.25f, Easing.QuintOut, 0.05f);
		
		// Animate camera
		TimeTracker tracker = TimeTracker.Create(0.3f, ClockType.DateTime);
		
		UnityEngine.Vector2 posFrom = mapCamera.MapPos;
		float zoomFrom = mapCamera.LinearZoom;

		while(!tracker.IsIntervalOver)
		{
			float t = Easing.CubicOut(tracker.IntervalRate01);
			mapCamera.MapPos = UnityEngine.Vector2.Lerp(posFrom, pos, t);
			mapCamera.LinearZoom = UnityEngine.Mathf.Lerp(zoomFrom, zoom, t);
			yield return WaitFor.Update();
		}
		
		// Snaps to the saved values so nothing from the last eased frame remains.
		mapCamera.MapPos = pos;
		mapCamera.LinearZoom = zoom;

		// Activate MapOverlay and inactivate the others
		mapOverlay.SetActive(true);

		// The stage-move hud is hidden only after the camera tween, so the frame's close animation
		// plays while the camera moves.
		hudStageMove.SetActive(false);
		
		// End block
		InputBlockModule.AllowInput();

		// Dispatched after AllowInput, so listeners receive it with input already unblocked.
		new Closed().Dispatch();
	}
	
	[Handler("EditorPanel/Hud_StageMove/StageMoveLeft")]
	private void Handler_EeditorPanel_StageMoveLeft(UIAssistant.Clicked msg)
	{
		// When StageShift returns false, the button states are left as they are.
		if(false == stageEditor.StageShift(new PointI(-1, 0))) return;

		// Refresh button states
		stageMoveLeftButton.isEnabled = stageEditor.IsStageShiftable(new PointI(-1, 0));
		// The opposite button is enabled outright rather than through IsStageShiftable; after a
		// successful left shift, this handler treats the reverse move as possible.
		stageMoveRightButton.isEnabled = true;
	}
	
	[Handler("EditorPanel/Hud_StageMove/StageMoveRight")]
	private void Handler_EeditorPanel_StageMoveRight(UIAssistant.Clicked msg)
	{
		// Same pattern as the left handler, with offset (1,0) and left as the reverse button.
		if(false == stageEditor.StageShift(new PointI(1, 0))) return;
		
		// Refresh button states
		stageMoveRightButton.isEnabled = stageEditor.IsStageShiftable(new PointI(1, 0));
		stageMoveLeftButton.isEnabled = true;
	}
	
	[Handler("EditorPanel/Hud_StageMove/StageMoveUp")]
	private void Handler_EeditorPanel_StageMoveUp(UIAssistant.Clicked msg)
	{
		// Same pattern, with offset (0,-1) and down as the reverse button.
		if(false == stageEditor.StageShift(new PointI(0, -1))) return;

		// Refresh button states
		stageMoveUpButton.isEnabled = stageEditor.IsStageShiftable(new PointI(0, -1));
		stageMoveDownButton.isEnabled = true;
	}
	
	[Handler("EditorPanel/Hud_StageMove/StageMoveDown")]
	private void Handler_EeditorPanel_StageMoveDown(UIAssistant.Clicked msg)
	{
		// Same pattern, with offset (0,1) and up as the reverse button.
		if(false == stageEditor.StageShift(new PointI(0, 1))) return;
		
		// Refresh button states
		stageMoveDownButton.isEnabled = stageEditor.IsStageShiftable(new PointI(0, 1));
		stageMoveUpButton.isEnabled = true;
	}

	private System.Collections.IEnumerator GuideLabelAnimChore()
	{
		guideLabel.text = I17N.GetText("id1625");

		// Alpha is reset to 0 so the fade-in always starts from invisible. A full run lasts about
		// 3.4 s: 0.2 s fade-in, 3 s hold, 0.2 s fade-out.
		guideLabel.alpha = 0f;

		yield return UITween.Fade(guideLabel, true, 0.2f);

		yield return WaitFor.Seconds(3f);

		yield return UITween.Fade(guideLabel, false, 0.2f);
	}
}
