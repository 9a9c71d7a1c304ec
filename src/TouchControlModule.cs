/*
 * Turns screen taps into runner movement. The first tap on a tile picks it as the target, and
 * SearchPath, MakeViewSteps and DrawPath must run in that order because each reads what the
 * previous one wrote into path, viewSteps and validViewStepCount. A second tap on the same tile
 * sets followPath, and from then on ProcessFollowPath steers the runner each frame, tile by tile.
 * It also digs at the end when the tapped tile was a diggable brick. A state machine with
 * Disabled, TargetSelect, FollowPath, Hold and Paused is driven by the Active flag and by the
 * press, drag and release handlers. While a target is being chosen, slow mode lowers the stage
 * time scale, tints the screen, and shows gold and guard icons.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melvezo;
using LodeRunner;
using UnityEngine;
using tk2dRuntime;
using MoveAspect = LodeRunner.MoveAspect;
using Model = LodeRunner.Model;

public class TouchControlModule : ControlModeModule
{
	#region Private Types

	/// <summary>
	/// States of fsm; each handler method below is named after the state it serves.
	/// </summary>
	protected enum State
	{
		Disabled,
		TargetSelect,
		FollowPath,
		Hold,
		Paused,
	}

	#endregion

	#region Serialized Members

	[Melvezo.SceneObject("2DRoot/Camera")]
	private Camera camera;

	[Melvezo.SceneObject("UIRoot/ScreenPanel/VignettingEffectSprite")]
	private UISprite vignettingEffect;

	#endregion

	#region Injection Members

	[Melvezo.Injection]
	private Runner runner;

	[Melvezo.Injection]
	private RunnerController runnerController;

	[Melvezo.Injection]
	private PathFinder pathFinder;

	[Melvezo.Injection]
	private OccupancyMap occupancyMap;

	[Melvezo.Injection]
	private TileMap map;

	[Melvezo.Injection]
	private Stage stage;

	[Melvezo.Injection]
	private CameraController01 cameraController01;

	[Melvezo.Injection]
	private CameraController02 cameraController02;

	#endregion

	#region Private Members

	private FSM<State> fsm = new FSM<State>();

	/// <summary>
	/// True from MoveTo until EndFollow or Cancel; it stops the PathBlink loop and gates
	/// ProcessFollowPath.
	/// </summary>
	private bool followPath;
	/// <summary>
	/// Reused for every search; its Aspect and GuardAware are set once in OnRegistered, and
	/// ClearPath empties it.
	/// </summary>
	private PathFinder.Path path = new PathFinder.Path();
	private bool targetSelected;
	private PointI targetPos;
	/// <summary>
	/// True when the tapped tile is diggable, so the walk target becomes a neighbour of digPos and
	/// digPos holds the brick.
	/// </summary>
	private bool makeHole;
	/// <summary>
	/// True when the path's last stand tile is diagonally one row above digPos and the brick is
	/// still diggable.
	/// </summary>
	private bool diggable;
	/// <summary>
	/// Number of viewSteps cells that come from the path and dig cells; cells past it are the
	/// straight extension toward an unreachable target and are drawn in the negative colour.
	/// </summary>
	private int validViewStepCount;
	private PointI digPos;
	private tk2dSprite focus;
	private tk2dSprite digIcon;
	/// <summary>
	/// Drawn path sprites keyed by tile, so FadeOutPathTile can pick out the one the runner is
	/// entering.
	/// </summary>
	private Dictionary<PointI, tk2dSprite> navTiles = new Dictionary<PointI, tk2dSprite>(PointIEqualityComparer.Default);
	private PointIList viewSteps = new PointIList();
	/// <summary>
	/// Sprites taken out of navTiles whose alpha ProcessTileFadeOut lowers each frame until they
	/// are despawned.
	/// </summary>
	private List<tk2dSprite> fadeOutPathTiles = new List<tk2dSprite>();
	/// <summary>
	/// goldInfo and goldInfoSprites are parallel lists with matching indices, as are enemyInfo and
	/// enemyInfoSprites.
	/// </summary>
	private List<Gold> goldInfo = new List<Gold>();
	private List<tk2dSprite> goldInfoSprites = new List<tk2dSprite>();
	private List<Guard> enemyInfo = new List<Guard>();
	private List<tk2dSprite> enemyInfoSprites = new List<tk2dSprite>();
	private tk2dSpriteCollectionData spriteCollection;
	private Transform navLayer;
	private bool isDragged;
	private bool isSlowMode;
	private bool prevSlowMode;
	/// <summary>
	/// For each column that has a brick, the largest y holding a brick; columns with no brick have
	/// no entry.
	/// </summary>
	private Dictionary<int, int> maxYLimit = new Dictionary<int, int>();
	private Chore pathBlinkChore;
	private Chore slowModeWaitChore;
	private Chore targetSelectWaitChore;

	private Chore invalidTouchChore;
	private tk2dSprite invalidTouchFocus;
	private Vector2 invalidTouchPos;

	private ControlModeModule.Slowed slowed = new ControlModeModule.Slowed();
	private tk2dSprite touchGuideSprite;
	/// <summary>
	/// leftLimit and rightLimit start at opposite infinities, so the first brick column sets both;
	/// on a map with no brick every x fails the range test in SelectPos.
	/// </summary>
	private float leftLimit;
	private float rightLimit;
	/// <summary>
	/// State at press time; Released handlers ignore a release that began in another state, so the
	/// press that switched state does not also select.
	/// </summary>
	private State pressedState;
	private bool fadeInFirst;
	private bool isSlowModeBeforePause;
	/// <summary>
	/// Set in Paused BeginState so that EndState can restart the blink.
	/// </summary>
	private bool isBlinkPathBeforoePause;

	#endregion

	#region ControlModeModule Overrides

	/// <summary>
	/// Scans every column from the largest y downward and records the first brick found. Example: a
	/// column 3 with bricks at y=5 and y=9 gets maxYLimit[3]=9 and widens the left and right limits
	/// to include 3.
	/// </summary>
	public override void OnRegistered()
	{
		leftLimit = float.PositiveInfinity;
		rightLimit = float.NegativeInfinity;
		var mapData = this.map.Data;

		for (var i = 0; i < mapData.Size.x; i++)
		{
			var findBrick = false;
			for (var j = mapData.Size.y - 1; j > -1; j--)
			{
				PointI pos = new PointI(i, j);
				if (mapData.GetTileName(LayerType.Brick, pos) != null)
				{
					findBrick = true;
					this.maxYLimit.Add(i, j);
					break;
				}
			}

			if (findBrick == true)
			{
				this.leftLimit = Mathf.Min(this.leftLimit, i);
				this.rightLimit = Mathf.Max(this.rightLimit, i);
			}
		}

		// Reuses an existing NavLayer; all nav sprites are parented here at a z offset of -4.
		this.navLayer = TransformEx.Find("2DRoot/StageOrigin/NavLayer") ?? TransformEx.Create("NavLayer", "2DRoot/StageOrigin");
		this.navLayer.localPosition = new Vector3(0, 0, -4);

		// A missing collection only logs; later SetSprite calls receive null.
		this.spriteCollection = tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>("StageAdditiveSprites");
		if (this.spriteCollection == null)
		{
			Debug.LogWarning("Collection not found. StageAdditiveSprites");
		}

		this.pathBlinkChore = Chore.Create(this.PathBlink);
		this.slowModeWaitChore = Chore.Create(this.SlowModeWait);
		this.invalidTouchChore = Chore.Create(this.InvalidPosFocusBlinkEndRemove);
		this.targetSelectWaitChore = Chore.Create(this.TargetSelectWaitChore);

		this.path.Aspect = MoveAspect.MovableInHole | MoveAspect.MovableAboveActiveGuard;
		this.path.GuardAware = true;

		// The machine starts in Disabled and moves on once Active is true.
		fsm.Setup(this, State.Disabled);
	}

	/// <summary>
	/// The state handlers run first, then the fade-outs and the slowed dispatch. The icons are
	/// repositioned each frame so they track moving gold and guards, with carried gold placed at
	/// captor.Pos+(0,-1) and guard icons at guard.Pos+(0,1).
	/// </summary>
	public override void Update()
	{
		this.fsm.Update();
		this.ProcessTileFadeOut();

		this.DispatchSlowed();

		for (var i = 0; i < this.goldInfoSprites.Count; ++i)
		{
			if (this.goldInfo[i].Captor != null)
			{
				this.goldInfoSprites[i].transform.localPosition = Coordinates.MapToWorld(this.goldInfo[i].Captor.Pos + new Vector2(0, -1), 0);
			}
			else
			{
				this.goldInfoSprites[i].transform.localPosition = Coordinates.TileToWorld(this.goldInfo[i].Pos, 0);
			}
		}

		for (var i = 0; i < this.enemyInfoSprites.Count; ++i)
		{
			this.enemyInfoSprites[i].transform.localPosition = Coordinates.MapToWorld(this.enemyInfo[i].Pos + new Vector2(0, 1), 0);
		}
	}

	public override void OnUnregistering()
	{
		// Cancel(true) also resets the time scale and the grayscale tint, so leaving the module
		// does not keep the stage slowed.
		fsm.Cleanup(false);
		this.Cancel(true);
		this.ClearFadeOutPathTiles();
	}

	#endregion

	#region Private Methods

	/// <summary>
	/// Alternates 0.5 s fades on a real-time clock, so the blink rate ignores the slowed stage.
	/// With fadeIn true, alpha rises 0→1 by CircOut over 0.5 s, then falls 1→0 by CircIn over the
	/// next 0.5 s. The loop ends once followPath becomes true and leaves the path fully opaque; a
	/// Cancel stops it before that final line.
	/// </summary>
	private IEnumerator PathBlink()
	{
		TimeTracker tracker = TimeTracker.Create(0.5f, ClockType.UnityRealtime);

		bool fadeIn = this.fadeInFirst;
		while (this.followPath == false) //Normal Loop
		{
			while (this.followPath == false && tracker.IsIntervalOver == false)
			{
				if (fadeIn == true)
				{
					float alpha = Easing.CircOut(tracker.IntervalRate, 0, 1);
					this.SetPathAlpha(alpha);

					if (this.touchGuideSprite)
					{
						this.touchGuideSprite.SetAlpha(alpha);
					}
				}
				else
				{
					float alpha = Easing.CircIn(tracker.InverseIntervalRate01, 0, 1);
					this.SetPathAlpha(alpha);

					if (this.touchGuideSprite)
					{
						this.touchGuideSprite.SetAlpha(alpha);
					}
				}
				yield return null;
			}
			fadeIn = !fadeIn;
			tracker.Reset();
		}

		this.SetPathAlpha(1);
	}

	/// <summary>
	/// Runs after EndFollow and pauses longer (0.8 s rather than 0.2 s) when the path, dig and hole
	/// flags were all set. It then re-enters slow mode and starts blinking from full alpha.
	/// </summary>
	private IEnumerator SlowModeWait()
	{
		var digged = this.path.Found && this.diggable && this.makeHole;
		yield return WaitFor.Seconds(digged ? 0.8f : 0.2f);
		this.EnableSlowMode();
		yield return WaitFor.Seconds(0.1f);
		this.StartPathBlink(false);
	}

	/// <summary>
	/// Started by Hold. If no new press cancels it, the tint starts a 2 s fade after 1.5 s, and 1 s
	/// later normal speed and the follow camera return.
	/// </summary>
	private IEnumerator TargetSelectWaitChore()
	{
		yield return WaitFor.Seconds(1.5f);
		GrayScaleEffector.Deactive(2.0f);
		yield return WaitFor.Seconds(1f);
		this.DisableSlowMode();
		this.ChangeToFollowCamera();
	}

	/// <summary>
	/// Reuses a focus sprite left by an earlier blink, blinks it on-off-on-off at 0.1 s steps and
	/// despawns it. With no target left, it reselects the runner's tile so a path display returns.
	/// </summary>
	private IEnumerator InvalidPosFocusBlinkEndRemove()
	{
		if (this.invalidTouchFocus == null)
		{
			this.invalidTouchFocus = this.DrawPathTile(this.invalidTouchPos, "T_Navi_Focus", false, false, false);
		}
		else
		{
			this.invalidTouchFocus.transform.SetPositionXY(Coordinates.MapToWorld(this.invalidTouchPos));
		}

		this.invalidTouchFocus.SetAlpha(1f);

		yield return WaitFor.Seconds(0.1f);
		this.invalidTouchFocus.SetAlpha(0f);

		yield return WaitFor.Seconds(0.1f);
		this.invalidTouchFocus.SetAlpha(1f);

		yield return WaitFor.Seconds(0.1f);
		this.invalidTouchFocus.SetAlpha(0f);

		PrefabPool.Despawn(this.invalidTouchFocus);
		this.invalidTouchFocus = null;

		if (this.targetSelected == false)
		{
			this.SelectPos(this.runner.TilePos);
		}
	}
	#endregion

	#region FSM Handlers
	[Melvezo.Handler("ScreenPanel/ScreenWidget")]
	private void Handler_ScreenWidget(UIAssistant.Pressed msg)
	{
		// Recorded here and compared in the Released handlers.
		this.pressedState = this.fsm.CurrentState;
		this.isDragged = false;
	}

	/// <summary>
	/// A drag between press and release turns the release into a no-select.
	/// </summary>
	[Melvezo.Handler("ScreenPanel/ScreenWidget")]
	private void Handler_ScreenWidget(UIAssistant.Dragged msg)
	{
		this.isDragged = true;
	}

	[Melvezo.FSM]
	private void Disabled(BeginState e)
	{
		// Restores the follow camera and drops any target, path, icons and slow mode.
		this.ChangeToFollowCamera();
		this.Cancel(true);
	}

	[Melvezo.FSM]
	private void Disabled(Updating e)
	{
		if (Active == true)
		{
			this.fsm.SwitchTo(State.TargetSelect);
		}
	}

	/// <summary>
	/// Only the entry from Disabled selects the runner's own tile, which shows the focus and starts
	/// slow mode; a return from following leaves SlowModeWait to restore them.
	/// </summary>
	[Melvezo.FSM]
	private void TargetSelect(BeginState e)
	{
		if (this.fsm.PrevState == State.Disabled)
		{
			this.SelectPos(this.runner.TilePos);
		}

		this.ChangeToTouchControlCamera();
	}

	[Melvezo.FSM]
	private void TargetSelect(Updating e)
	{
		// The ClearPath and ClearFocus steps here do not touch slow mode.
		if (Active != true)
		{
			this.ClearPath(false);
			this.ClearFocus();
			this.HideTouchGuide();
			this.targetSelected = false;
			this.fsm.SwitchTo(State.Disabled);
		}
	}

	[Melvezo.FSM]
	[Melvezo.Handler("ScreenPanel/ScreenWidget")]
	private void TargetSelect(UIAssistant.Released msg)
	{
		if (this.pressedState != this.fsm.CurrentState) return;

		if (this.isDragged == false)
		{
			this.SelectPos();
		}

		if (this.followPath == true)
		{
			this.fsm.SwitchTo(State.FollowPath);
		}
	}

	[Melvezo.FSM]
	private void FollowPath(BeginState e)
	{
		this.ChangeToFollowCamera();
		this.DisableSlowMode();
	}

	/// <summary>
	/// Both checks run in the same frame; if the path ended and Active is false, the later SwitchTo
	/// to Disabled is the one made last.
	/// </summary>
	[Melvezo.FSM]
	private void FollowPath(Updating e)
	{
		this.ProcessFollowPath();

		if (this.followPath != true)
		{
			this.fsm.SwitchTo(State.TargetSelect);
		}

		if (Active != true)
		{
			this.fsm.SwitchTo(State.Disabled);
		}
	}

	[Melvezo.FSM]
	[Melvezo.Handler("ScreenPanel/ScreenWidget")]
	private void FollowPath(UIAssistant.Pressed msg)
	{
		this.ChangeToTouchControlCamera();
		this.fsm.SwitchTo(State.Hold);
	}

	[Melvezo.FSM]
	private void Hold(BeginState e)
	{
		this.EnableSlowMode();
		this.targetSelectWaitChore.Execute();
	}

	[Melvezo.FSM]
	private void Hold(Updating e)
	{
		this.ProcessFollowPath();

		if (this.followPath != true)
		{
			this.fsm.SwitchTo(State.TargetSelect);
		}

		if (Active != true)
		{
			this.fsm.SwitchTo(State.Disabled);
		}
	}

	[Melvezo.FSM]
	private void Hold(EndState e)
	{
		this.CancelTargetSelectWait();
	}

	[Melvezo.FSM]
	[Melvezo.Handler("ScreenPanel/ScreenWidget")]
	private void Hold(UIAssistant.Pressed msg)
	{
		this.CancelTargetSelectWait();
		this.EnableSlowMode();
		this.ChangeToTouchControlCamera();
	}

	[Melvezo.FSM]
	[Melvezo.Handler("ScreenPanel/ScreenWidget")]
	private void Hold(UIAssistant.Released msg)
	{
		if (this.pressedState != this.fsm.CurrentState) return;

		if (this.isDragged == true)
		{
			this.targetSelectWaitChore.Execute();
		}
		else
		{
			this.SelectPos();
			this.fsm.SwitchTo(this.followPath == true ? State.FollowPath : State.TargetSelect);
		}
	}

	/// <summary>
	/// Converts the last UI event to map and tile coordinates. A tap within distance 1 of a shown,
	/// unconfirmed target snaps onto it. Example: with the target at (4,7), a tap at map (5.2,7.6)
	/// is offset to (4.7,7.1), whose distance is about 0.71, so the target is confirmed even if
	/// ToTile gives another tile.
	/// </summary>
	private void SelectPos()
	{
		Vector3 uiPos = Coordinates.UIToWorld(this.camera, UICamera.lastEventPosition);
		Vector2 pos = Coordinates.WorldToMap(uiPos);
		PointI tilePos = Coordinates.ToTile(pos);

		if (this.targetSelected == true && this.followPath == false && this.targetPos != this.runner.TilePos && Vector2.Distance(this.targetPos.ToVector2(), pos - new Vector2(0.5f, 0.5f)) < 1)
		{
			tilePos = this.targetPos;
		}

		this.SelectPos(tilePos);
	}

	/// <summary>
	/// Remembers slow mode and blinking so EndState can restore them, and hides the path by setting
	/// alpha 0.
	/// </summary>
	[Melvezo.FSM]
	private void Paused(BeginState e)
	{
		if (this.isSlowMode == true)
		{
			this.isSlowModeBeforePause = true;
			this.DisableSlowMode();
		}

		if (this.pathBlinkChore.IsExecuting == true)
		{
			this.isBlinkPathBeforoePause = true;
			this.pathBlinkChore.Cancel();
		}

		this.SetPathAlpha(0);
	}

	[Melvezo.FSM]
	private void Paused(EndState e)
	{
		if (this.isSlowModeBeforePause == true)
		{
			this.EnableSlowMode();
		}

		if (this.isBlinkPathBeforoePause == true)
		{
			this.StartPathBlink(true);
		}
		else
		{
			this.SetPathAlpha(1);
		}
	}

	/// <summary>
	/// The guard stops a second Pause from making Paused its own previous state.
	/// </summary>
	public override void Pause()
	{
		if (this.fsm.CurrentState != State.Paused)
		{
			this.fsm.SwitchTo(State.Paused);
		}
	}

	/// <summary>
	/// Returns to the state held before the pause, and falls back to Disabled when that state is
	/// Paused itself.
	/// </summary>
	public override void Resume()
	{
		if (this.fsm.CurrentState == State.Paused)
		{
			if (this.fsm.PrevState == State.Paused)
			{
				this.fsm.SwitchTo(State.Disabled);
				Debug.LogWarning("The previous state is already paused.");
				return;
			}

			this.fsm.SwitchTo(this.fsm.PrevState);
		}

	}
	#endregion

	#region Accociate Methods

	/// <summary>
	/// Sets the starting alpha at once, 0 for a fade-in and 1 for a fade-out, so nothing shows at
	/// the wrong alpha before the coroutine's first frame.
	/// </summary>
	private void StartPathBlink(bool startFadeIn)
	{
		this.fadeInFirst = startFadeIn;
		this.SetPathAlpha(this.fadeInFirst ? 0 : 1);
		this.pathBlinkChore.Execute();
	}

	/// <summary>
	/// The range test runs only once a target exists, so the first runner-tile selection skips it.
	/// A tile outside the brick columns, in a column with no brick, with y above that column's
	/// largest brick y, or with negative y clears the path and blinks an invalid mark. Otherwise a
	/// new tile rebuilds the path, the current target confirms it through MoveTo (unless it is the
	/// runner's own tile), and anything during following is ignored.
	/// </summary>
	private void SelectPos(PointI pos)
	{
		if (this.targetSelected == true)
		{
			int maxY;
			if (pos.x < this.leftLimit || pos.x > this.rightLimit || !this.maxYLimit.TryGetValue(pos.x, out maxY) || pos.y > maxY || pos.y < 0)
			{
				this.targetSelected = false;
				this.ClearPath(false);
				this.ClearFocus();

				this.invalidTouchPos = pos.ToVector2();
				this.invalidTouchChore.Execute();
				return;
			}
		}

		if (this.targetPos != pos || this.targetSelected == false)
		{
			this.targetPos = pos;
			// Cancel(true) also turns slow mode off; EnableSlowMode below turns it back on and
			// redraws the assist icons.
			this.Cancel(true);
			this.SearchPath(this.targetPos);
			this.MakeViewSteps();
			this.DrawPath();
			if (this.targetPos != runner.TilePos) { this.ShowTouchGuide(); }
			this.targetSelected = true;
			this.EnableSlowMode();
			this.StartPathBlink(true);
		}
		else if (this.followPath == true)
		{
			return;
		}
		else if (this.targetSelected == true)
		{
			if (this.runner.TilePos != pos)
			{
				MoveTo();
				this.HideTouchGuide();
			}
		}
	}

	/// <summary>
	/// A diggable tapped tile becomes digPos and the walk target becomes its NextTop. y grows
	/// downward, as CommandByPos shows, so the stand tile for digging is diagonal at y one less
	/// than digPos.
	/// </summary>
	private void SearchPath(PointI pos)
	{
		var newTarget = false;
		if (this.occupancyMap.IsDiggable(pos))
		{
			this.digPos = pos;
			pos = pos.NextTop;
			this.makeHole = true;
			newTarget = true;
		}
		else
		{
			this.makeHole = false;
		}

		// If user touched the currently located place, the dig position is changed to be near the runner.
		// Specifically, the diggable side is preferred to dig, but if both sides are diggable, the left is preferred.
		if (makeHole && pos == this.runner.TilePos)
		{
			var leftPos = this.runner.TilePos.NextLeft;
			var rightPos = this.runner.TilePos.NextRight;

			if (this.occupancyMap.IsPassable(leftPos) && this.occupancyMap.IsHoldable(leftPos, MoveAspect.MovableInHole | MoveAspect.MovableAboveActiveGuard, false))
			{
				pos = leftPos;
			}
			else if (this.occupancyMap.IsPassable(rightPos) && this.occupancyMap.IsHoldable(rightPos, MoveAspect.MovableInHole | MoveAspect.MovableAboveActiveGuard, false))
			{
				pos = rightPos;
			}
			else
			{
				makeHole = false;
				return;
			}
			// The runner steps aside to a holdable neighbour and digs the tile it stood on.
			// Example: from (6,4) it walks to (5,4), which passes the diggable test for digPos
			// (6,5); newTarget false keeps that last step.
			newTarget = false;
			this.digPos = this.runner.TilePos.NextBottom;
		}

		// On false the path holds a partial route, which is trimmed back to its last holdable
		// step.
		var result = this.pathFinder.Search(this.path, this.runner.TilePos, pos);

		if (result == false)
		{
			// Trim path.
			// Last step hold to leftside or rightside brick.
			for (var i = this.path.Steps.Count - 1; i > -1; --i)
			{
				if (this.occupancyMap.IsHoldable(this.path.Steps[i], MoveAspect.MovableInHole | MoveAspect.MovableAboveActiveGuard, false) == false)
				{
					this.path.Steps.RemoveAt(i);
				}
				else
				{
					break;
				}
			}
		}

		// With a new target that was found, the path ends on the tile above the brick, so the step
		// before it is tested as the stand tile. Example: dig (5,8) with steps …(4,7),(5,7) gives
		// lastPos (4,7), which is diggable, so (5,7) is dropped and the runner stops at (4,7).
		if (this.makeHole == true)
		{
			// Path contains last part.
			var lastPos = this.path.Steps[this.path.Steps.Count - ((newTarget == true && result == true) ? 2 : 1)];

			var diggable = Mathf.Abs(lastPos.x - digPos.x) == 1 && lastPos.y == digPos.y - 1;

			if (newTarget == true && diggable == true && result == true)
			{
				this.path.Steps.RemoveLast();
				this.path.TargetPos = this.path.Steps.LastElement();
			}

			// Checked again because digPos may have moved beside the runner; a possible dig counts
			// the path as found even after trimming.
			this.diggable = diggable && this.occupancyMap.IsDiggable(this.digPos);
			if (this.diggable == true)
			{
				this.path.Found = true;
			}
		}
	}

	/// <summary>
	/// Expands the waypoint steps into every tile between them by unit moves on each axis. Example:
	/// (2,3)→(5,3) adds (3,3), (4,3) and (5,3). Dig cells are appended next. For an unreachable
	/// target a two-leg line runs from the last cell to the target, going vertical first when the
	/// cell one step toward it on x is already in the list, and horizontal first otherwise.
	/// </summary>
	private void MakeViewSteps()
	{
		this.viewSteps.Clear();

		this.viewSteps.Add(this.path.StartPos);

		for (var i = 0; i < this.path.Steps.Count - 1; ++i)
		{
			var current = this.path.Steps[i];
			var next = this.path.Steps[i + 1];
			var dir = next - current;

			dir.x = dir.x != 0 ? dir.x / Mathf.Abs(dir.x) : 0;
			dir.y = dir.y != 0 ? dir.y / Mathf.Abs(dir.y) : 0;

			while (current != next)
			{
				current = current + dir;
				this.viewSteps.Add(current);
			}
		}

		if (this.path.Found == true && this.makeHole == true)
		{
			if (this.viewSteps.Contains(this.digPos.NextTop) == false)
			{
				this.viewSteps.Add(this.digPos.NextTop);
			}

			this.viewSteps.Add(this.digPos);
		}

		this.validViewStepCount = this.viewSteps.Count;

		if (this.path.Found == true)
		{
			return;
		}

		var pos = this.viewSteps.LastElement();
		var dir2 = this.targetPos - pos;
		dir2.x = dir2.x != 0 ? dir2.x / Mathf.Abs(dir2.x) : 0;
		dir2.y = dir2.y != 0 ? dir2.y / Mathf.Abs(dir2.y) : 0;

		if (this.viewSteps.Contains(new PointI(pos.x + dir2.x, pos.y)) == true)
		{
			while (pos.y != this.targetPos.y)
			{
				pos.y += dir2.y;
				this.viewSteps.Add(pos);
			}

			while (pos.x != this.targetPos.x)
			{
				pos.x += dir2.x;
				this.viewSteps.Add(pos);
			}
		}
		else
		{
			while (pos.x != this.targetPos.x)
			{
				pos.x += dir2.x;
				this.viewSteps.Add(pos);
			}

			while (pos.y != this.targetPos.y)
			{
				pos.y += dir2.y;
				this.viewSteps.Add(pos);
			}
		}
	}

	private void MoveTo()
	{
		// followPath is the flag the Released handlers test to switch into FollowPath.
		this.followPath = true;
		CameraController.Activate<CameraController02>();
	}

	/// <summary>
	/// Clears the target, path, focus, chores, invalid mark, icons and guide. With false, slow mode
	/// and the Hold wait timer are left as they are.
	/// </summary>
	private void Cancel(bool slowModeDisable = true)
	{
		this.ClearPath(false);
		this.ClearFocus();

		targetSelected = false;
		followPath = false;

		if (slowModeDisable == true)
		{
			this.DisableSlowMode();
			this.targetSelectWaitChore.SafeCancel();
		}

		this.pathBlinkChore.Cancel();
		this.slowModeWaitChore.Cancel();

		if (this.invalidTouchFocus != null)
		{
			this.invalidTouchChore.Cancel();
			PrefabPool.Despawn(this.invalidTouchFocus);
			this.invalidTouchFocus = null;
		}

		this.ClearAssistIcon();
		this.HideTouchGuide();
	}

	/// <summary>
	/// Called each frame in FollowPath and Hold. While the runner is between tiles, it keeps moving
	/// along whichever axis has a fractional coordinate. On an exact tile, it ends at the last step
	/// (digging toward digPos first if allowed), ends when the next tile is blocked, or ends when
	/// no step matches and the tile is holdable; otherwise it commands the next move.
	/// </summary>
	private void ProcessFollowPath()
	{
		if (this.followPath == false)
		{
			return;
		}

		var curTile = this.runner.TilePos;

		// Fades the drawn tile the runner is heading into, so the line shrinks behind it.
		FadeOutPathTile(this.runner.DestPos);

		// While the runner does not take user control, only the arrival check runs, and it ends
		// following only when no dig is pending.
		if (this.runner.IsUserControllable() == false)
		{
			if (this.path.Steps.Count == 0 || curTile == this.path.Steps.LastElement())
			{
				if (this.makeHole == false && this.diggable == false)
				{
					this.EndFollow();
				}
			}
			return;
		}

		PointI nextTile = this.FindNextPos(curTile);

		if (Coordinates.IsAtExactTile(this.runner.Pos) == false)
		{
			if (this.runner.Pos.y.IsInt() == false)
			{
				if (this.runner.Pos.y < nextTile.y)
				{
					this.runner.CommandDown();
				}
				else
				{
					this.runner.CommandUp();
				}
			}
			else
			{
				if (this.runner.Pos.x < nextTile.x)
				{
					this.runner.CommandRight();
				}
				else
				{
					this.runner.CommandLeft();
				}
			}
		}
		else if (this.path.Steps.Count == 0 || curTile == this.path.Steps.LastElement())
		{
			if (this.makeHole == true && this.diggable == true && this.path.Found == true)
			{
				if (this.digPos.x > curTile.x)
				{
					this.runnerController.DigRight();
				}
				else
				{
					this.runnerController.DigLeft();
				}
			}

			this.EndFollow();
		}
		else if (this.occupancyMap.IsPathBlocked(nextTile, MoveAspect.MovableInHole) == true)
		{
			this.EndFollow();
		}
		else if (curTile == nextTile && this.occupancyMap.IsHoldable(nextTile, this.runner.MoveAspect, false))
		{
			this.EndFollow();
		}
		else if (curTile != nextTile)
		{
			this.CommandByPos(curTile, nextTile);
		}
	}

	private void EndFollow()
	{
		// The path fades out instead of vanishing, and slowModeWaitChore brings back slow mode
		// shortly after.
		this.followPath = false;
		this.targetSelected = false;
		this.slowModeWaitChore.Execute();
		this.ClearPath(true);
	}

	/// <summary>
	/// Finds the step equal to curPos and returns the tile one unit toward the following step.
	/// Example: steps (2,3),(5,3) with the runner at (2,3) give (3,3). It returns curPos when
	/// curPos matches no step before the last.
	/// </summary>
	private PointI FindNextPos(PointI curPos)
	{
		for (var i = 0; i < this.path.Steps.Count - 1; ++i)
		{
			var curStep = this.path.Steps[i];

			if (curStep == curPos)
			{
				var dir = this.path.Steps[i + 1] - curStep;

				dir.x = dir.x != 0 ? dir.x / Mathf.Abs(dir.x) : 0;
				dir.y = dir.y != 0 ? dir.y / Mathf.Abs(dir.y) : 0;

				return curStep + dir;
			}
		}

		return curPos;
	}

	/// <summary>Find next position of accroding to curPos and nextPos. And move.</summary>
	/// <param name="curPos">Current position</param>
	/// <param name="nextPos">Next position want to move except by path.</param>
	private void CommandByPos(PointI curPos, PointI nextPos)
	{
		// Equal y means a horizontal move; otherwise a larger target y moves Down and a smaller
		// one moves Up.
		if (curPos.y == nextPos.y)
		{
			if (curPos.x < nextPos.x)
			{
				runnerController.Move(MoveDirection.Right);
			}
			else
			{
				runnerController.Move(MoveDirection.Left);
			}
		}
		else
		{
			if (curPos.y < nextPos.y)
			{
				runnerController.Move(MoveDirection.Down);
			}
			else
			{
				runnerController.Move(MoveDirection.Up);
			}
		}
	}
	#endregion

	#region Effect Methods

	private void EnableSlowMode()
	{
		// The time scale is registered under this module and ResetTimeScale(this) undoes it; each
		// enable also rebuilds the assist icons.
		this.stage.SetTimeScale(this, Model.StageOptions.TouchControlTimeScale);
		GrayScaleEffector.Activate(new Color32(255, 219, 131, 153), 0.1f);
		UITween.Fade(this.vignettingEffect, true, 0.1f);
		this.DrawAssistIcon();
		this.isSlowMode = true;
	}

	private void DisableSlowMode()
	{
		this.stage.ResetTimeScale(this);
		GrayScaleEffector.Deactive(0.1f);
		UITween.Fade(this.vignettingEffect, false, 0.1f);
		this.ClearAssistIcon();
		this.isSlowMode = false;
	}

	/// <summary>
	/// Only sprites still in navTiles at a viewSteps cell change; tiles already fading out keep
	/// their own alpha.
	/// </summary>
	private void SetPathAlpha(float value)
	{
		for (var i = 0; i < this.viewSteps.Count; ++i)
		{
			var pos = this.viewSteps[i];
			tk2dSprite path;

			if (this.navTiles.TryGetValue(pos, out path) == true)
			{
				path.SetAlpha(value);
			}
		}

		if (focus)
		{
			focus.SetAlpha(value);
		}

		if (digIcon)
		{
			digIcon.SetAlpha(value);
		}

		if (this.touchGuideSprite)
		{
			this.touchGuideSprite.SetAlpha(value);
		}
	}

	/// <summary>
	/// Each switch acts only when the other controller is active, so repeated calls change nothing.
	/// </summary>
	private void ChangeToTouchControlCamera()
	{
		if (this.cameraController01.Active == true)
		{
			CameraController.Activate<CameraController02>();
		}
	}

	private void ChangeToFollowCamera()
	{
		if (this.cameraController02.Active == true)
		{
			CameraController.Activate<CameraController01>();
		}
	}

	/// <summary>
	/// Alpha falls by 1 per 0.3 s of Time.deltaTime, so a fully opaque tile goes in about 0.3 s.
	/// RemoveAt(i--) keeps the loop from skipping the next tile.
	/// </summary>
	private void ProcessTileFadeOut()
	{
		for (var i = 0; i < this.fadeOutPathTiles.Count; ++i)
		{
			var tile = this.fadeOutPathTiles[i];

			tile.SetAlpha(tile.color.a - Time.deltaTime / 0.3f);

			if (tile.color.a < 0.01f)
			{
				PrefabPool.Despawn(tile);
				this.fadeOutPathTiles.RemoveAt(i--);
			}
		}
	}

	/// <summary>
	/// Sends Slowed only when isSlowMode has changed since the last Update, so several toggles in
	/// one frame give at most one message.
	/// </summary>
	private void DispatchSlowed()
	{
		if (this.prevSlowMode == this.isSlowMode)
		{
			return;
		}

		this.prevSlowMode = this.isSlowMode;

		this.slowed.On = this.isSlowMode;
		this.slowed.Dispatch();
	}

	/// <summary>
	/// Clears first, so index i in goldInfoSprites matches the gold being drawn; gold held by a
	/// captor is moved to captor.Pos+(0,-1).
	/// </summary>
	private void DrawAssistIcon()
	{
		this.ClearAssistIcon();
		var goldInfoList = EntitySystem.GetNewList<Gold>();
		if (goldInfoList != null)
		{
			for (var i = 0; i < goldInfoList.Count; ++i)
			{
				var gold = goldInfoList[i];
				tk2dSprite goldSprite = this.DrawPathTile(gold.Pos, "T_Navi_Info_Gold", true, false, false);
				this.goldInfo.Add(gold);
				this.goldInfoSprites.Add(goldSprite);

				if (gold.Captor != null)
				{
					this.goldInfoSprites[i].transform.localPosition = Coordinates.MapToWorld(gold.Captor.Pos + new Vector2(0, -1), 0);
				}
			}
		}

		var enemyInfoList = EntitySystem.GetNewList<Guard>();
		if (enemyInfoList != null)
		{
			for (var i = 0; i < enemyInfoList.Count; ++i)
			{
				var enemy = enemyInfoList[i];
				tk2dSprite enemySprite = this.DrawPathTile(enemy.Pos + new Vector2(0, 1), "T_Navi_Info_Enemy", false, false, false);
				this.enemyInfo.Add(enemy);
				this.enemyInfoSprites.Add(enemySprite);
			}
		}
	}

	/// <summary>
	/// Despawns only sprites that still exist, then empties both pairs of parallel lists.
	/// </summary>
	private void ClearAssistIcon()
	{
		for (var i = 0; i < this.goldInfoSprites.Count; ++i)
		{
			tk2dSprite sprite = this.goldInfoSprites[i];
			if (sprite)
			{
				PrefabPool.Despawn(sprite);
			}
		}
		this.goldInfoSprites.Clear();
		this.goldInfo.Clear();

		for (var i = 0; i < this.enemyInfoSprites.Count; ++i)
		{
			tk2dSprite sprite = this.enemyInfoSprites[i];
			if (sprite)
			{
				PrefabPool.Despawn(sprite);
			}
		}
		this.enemyInfoSprites.Clear();
		this.enemyInfo.Clear();
	}

	private void ClearFadeOutPathTiles()
	{
		for (var i = 0; i < this.fadeOutPathTiles.Count; ++i)
		{
			PrefabPool.Despawn(this.fadeOutPathTiles[i]);
		}

		this.fadeOutPathTiles.Clear();
	}

	/// <summary>
	/// Restarts the tint quickly, because the cancelled wait may already have begun its 2 s
	/// fade-out.
	/// </summary>
	private void CancelTargetSelectWait()
	{
		this.targetSelectWaitChore.Cancel();
		GrayScaleEffector.Activate(new Color32(255, 219, 131, 153), 0.05f);
	}
	#endregion

	#region Path / Partical Handling
	/// <summary>
	/// Draws the focus (and the dig X when a hole is planned) at the target. It then draws a sprite
	/// for each viewSteps cell except the first and last, choosing it from the previous and next
	/// cells: a line when the direction stays the same, a corner when it turns, and an end cap on
	/// the second-to-last cell. Without a found path, or when digging, that end cap stays straight.
	/// Cells before validViewStepCount use the positive colour.
	/// </summary>
	private void DrawPath()
	{
		this.focus = this.DrawPathTile(this.targetPos, "T_Navi_Focus", this.path.Found, false, false);

		if (this.makeHole == true)
		{
			this.digIcon = this.DrawPathTile(this.targetPos, "T_Navi_X", this.path.Found && this.diggable, this.GetLastFlipX(), false);
		}

		if (this.viewSteps.Count < 3)
		{
			return;
		}

		for (var i = 1; i < this.viewSteps.Count - 1; ++i)
		{
			PointI cur = this.viewSteps[i - 1];
			PointI curDraw = this.viewSteps[i];
			PointI next = this.viewSteps[i + 1];
			string spriteName;
			bool flipX = false;
			bool flipY = false;
			var isEnd = i == this.viewSteps.Count - 2;
			var isComputable = !(isEnd && (this.makeHole || !path.Found));

			if (cur.x == curDraw.x)
			{
				if (next.x != curDraw.x && isComputable)
				{
					spriteName = isEnd ? "T_Navi_End_toTopLeft" : "T_Navi_Corner_CCW_RT";
					flipX = next.x > curDraw.x;
					flipY = cur.y < curDraw.y;
				}
				else
				{
					spriteName = isEnd ? "T_Navi_End_toBottom" : "T_Navi_Line_toBottom";
					flipY = cur.y > curDraw.y;
				}
			}
			else
			{
				if (next.y != curDraw.y && isComputable)
				{
					spriteName = isEnd ? "T_Navi_End_toLeftBottom" : "T_Navi_Corner_CCW_LT";
					flipX = cur.x < curDraw.x;
					flipY = next.y < curDraw.y;
				}
				else
				{
					spriteName = isEnd ? "T_Navi_End_toRight" : "T_Navi_Line_toRight";
					flipX = cur.x > curDraw.x;
				}
			}

			tk2dSprite tileSprite = this.DrawPathTile(curDraw, spriteName, i < this.validViewStepCount, flipX, flipY);
			this.navTiles.Add(curDraw, tileSprite);
		}
	}

	/// <summary>
	/// Places the GO or Dig label beside the target on the first side whose nearby cells hold no
	/// path. Above is checked first (three cells at y-1), then three cells to the left, three to
	/// the right and three below, with above as the fallback. Non-Korean settings use the _EN
	/// sprite names.
	/// </summary>
	private void ShowTouchGuide()
	{
		this.HideTouchGuide();

		var local = string.Empty;
		if (Model.I17N.Code != I17NCode.Korean)
		{
			local = "_EN";
		}

		this.touchGuideSprite = this.GetPathSprite(this.makeHole ? "T_Navi_Icon_Dig" + local : "T_Navi_Icon_GO" + local, false, false);

		var pos = Coordinates.TileToWorld(this.targetPos);
		pos.z = -5;

		var bounds = this.touchGuideSprite.GetUntrimmedBounds();

		if (this.viewSteps.Contains(this.targetPos + new PointI(0, -1)) == false &&
		    this.viewSteps.Contains(this.targetPos + new PointI(-1, -1)) == false &&
		    this.viewSteps.Contains(this.targetPos + new PointI(1, -1)) == false)
		{
			pos += Coordinates.MapToWorld(Coordinates.TILE_TOP_OFFSET);
			pos.y += bounds.size.y / 2 + 0.14f;
		}
		else if (this.viewSteps.Contains(this.targetPos + new PointI(-1, 0)) == false &&
		         this.viewSteps.Contains(this.targetPos + new PointI(-2, 0)) == false &&
		         this.viewSteps.Contains(this.targetPos + new PointI(-3, 0)) == false)
		{
			pos += Coordinates.MapToWorld(Coordinates.TILE_LEFT_OFFSET);
			pos.x -= bounds.size.x / 2 + 0.14f;
		}
		else if (this.viewSteps.Contains(this.targetPos + new PointI(1, 0)) == false &&
		         this.viewSteps.Contains(this.targetPos + new PointI(2, 0)) == false &&
		         this.viewSteps.Contains(this.targetPos + new PointI(3, 0)) == false)
		{
			pos += Coordinates.MapToWorld(Coordinates.TILE_RIGHT_OFFSET);
			pos.x += bounds.size.x / 2 + 0.14f;
		}
		else if (this.viewSteps.Contains(this.targetPos + new PointI(0, 1)) == false &&
		         this.viewSteps.Contains(this.targetPos + new PointI(-1, 1)) == false &&
		         this.viewSteps.Contains(this.targetPos + new PointI(1, 1)) == false)
		{
			pos += Coordinates.MapToWorld(Coordinates.TILE_BOTTOM_OFFSET);
			pos.y -= bounds.size.y / 2 + 0.14f;
		}
		else
		{
			pos += Coordinates.MapToWorld(Coordinates.TILE_TOP_OFFSET);
			pos.y += bounds.size.y / 2 + 0.14f;
		}

		this.touchGuideSprite.transform.localPosition = pos;

		this.touchGuideSprite.color = GetPathColor(this.path.Found && (!this.makeHole || this.diggable));
		this.touchGuideSprite.SetActive(true);
	}

	private void HideTouchGuide()
	{
		if (this.touchGuideSprite)
		{
			PrefabPool.Despawn(this.touchGuideSprite);
			this.touchGuideSprite = null;
		}
	}

	/// <summary>
	/// Scans back from the last step to the first step at a different x; the result is true when
	/// that step has a smaller x than the target, which mirrors the dig X.
	/// </summary>
	private bool GetLastFlipX()
	{
		for (var i = this.path.Steps.Count - 1; i > -1; --i)
		{
			if (this.targetPos.x == this.path.Steps[i].x)
			{
				continue;
			}

			return this.path.Steps[i].x < this.targetPos.x;
		}

		return false;
	}

	private tk2dSprite DrawPathTile(PointI pos, string spriteName, bool positive, bool flipX, bool flipY)
	{
		return this.DrawPathTile(pos.ToVector2(), spriteName, positive, flipX, flipY);
	}

	/// <summary>
	/// A flipped axis also shifts the sprite one tile along that axis; for example (3,4) with flipX
	/// is placed at map (4,4).
	/// </summary>
	private tk2dSprite DrawPathTile(Vector2 pos, string spriteName, bool positive, bool flipX, bool flipY)
	{
		var offset = new Vector2(flipX ? 1 : 0, flipY ? 1 : 0);
		var tileSprite = this.GetPathSprite(spriteName, flipX, flipY);
		tileSprite.color = GetPathColor(positive);
		tileSprite.transform.localPosition = Coordinates.MapToWorld(pos + offset);

		return tileSprite;
	}

	private tk2dSprite GetPathSprite(string spriteName, bool flipX, bool flipY)
	{
		// Sprites come from a pool under navLayer and are named after the current navTiles count.
		var spriteObject = PrefabPool.Spawn("NaviTileUnit", this.navLayer, "Path" + this.navTiles.Count);
		var tileSprite = spriteObject.GetComponent<tk2dSprite>();
		tileSprite.SetSprite(this.spriteCollection, spriteName);
		tileSprite.FlipX = flipX;
		tileSprite.FlipY = flipY;
		tileSprite.SetActive(true);
		tileSprite.SetAlpha(1);

		return tileSprite;
	}

	/// <summary>
	/// Selects between two fixed colours: the first for positive (valid) and the second for
	/// everything else.
	/// </summary>
	private static Color32 GetPathColor(bool positive)
	{
		return positive ? new Color32(0, 122, 109, 255) : new Color32(230, 46, 0, 255);
	}

	/// <summary>
	/// Despawns at once, while FadeOutPathTile instead hands the sprite to the fade list; both
	/// remove the key from navTiles.
	/// </summary>
	private void ClearPathTile(PointI pos)
	{
		tk2dSprite sprite;

		if (this.navTiles.TryGetValue(pos, out sprite) == true && sprite)
		{
			PrefabPool.Despawn(sprite);
			this.navTiles.Remove(pos);
		}
	}

	private void FadeOutPathTile(PointI pos)
	{
		tk2dSprite sprite;

		if (this.navTiles.TryGetValue(pos, out sprite) == true && sprite)
		{
			this.fadeOutPathTiles.Add(sprite);
			this.navTiles.Remove(pos);
		}
	}

	private void ClearPath(bool fadeOut)
	{
		if (this.navTiles.Count > 0)
		{
			// The keys are copied because each call removes its entry from navTiles while the loop
			// runs.
			var keys = this.navTiles.Keys.ToList();

			for (var i = 0; i < keys.Count; ++i)
			{
				if (fadeOut == true)
				{
					this.FadeOutPathTile(keys[i]);
				}
				else
				{
					this.ClearPathTile(keys[i]);
				}
			}
		}

		// The path is reset even when no tiles were drawn, so the Found and Steps checks later see
		// no route.
		this.path.Found = false;
		this.path.Steps.Clear();
	}

	/// <summary>
	/// Focus and dig icon live outside navTiles, so ClearPath never removes them.
	/// </summary>
	private void ClearFocus()
	{
		if (this.digIcon)
		{
			PrefabPool.Despawn(this.digIcon);
			this.digIcon = null;
		}

		if (this.focus)
		{
			PrefabPool.Despawn(this.focus);
			this.focus = null;
		}
	}
	#endregion
}
