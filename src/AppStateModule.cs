/*
 * Runs the app's top-level flow as a state machine over Loading, Title, Stage and Editor, and
 * gives other code static entry points that look up the registered instance through
 * GameSystem.FindModule. Each state's BeginState handler builds that screen's modules into
 * moduleSet, and its EndState handler removes them all, so screen modules live only while their
 * state is current. StartStage and StartEditor store a number first, and the Begin handler reads
 * it when the switch runs. Every static call throws if the module is not registered.
 */
using UnityEngine;
using System;

public class AppStateModule : Melvezo.Module
{
	public enum State
	{
		Loading,
		Title,
		Stage,
		Editor,
	}

	/// <summary>
	/// The last requested stage starts at 1 and is kept exactly as passed, so GetLastPlayStage can
	/// return a value that the Stage handler clamps.
	/// </summary>
	int stageNumber = 1;
	/// <summary>
	/// The editor slot to load stays 0 until StartEditor sets it, and an EditorStart config launch
	/// also uses this value.
	/// </summary>
	int editSlotNumber;

	Melvezo.FSM<State> fsm = new Melvezo.FSM<State>();
	/// <summary>
	/// Holds only the current state's modules; each EndState handler empties it with UnregisterAll.
	/// </summary>
	Melvezo.ModuleSet moduleSet = new Melvezo.ModuleSet();

	// [Static]

	public AppStateModule()
	{
	}

	public State CurrentState
	{
		get { return fsm.CurrentState; }
	}

	public static State GetState()
	{
		var module = Melvezo.GameSystem.FindModule<AppStateModule>();
		if (module == null)
			throw new Exception("AppStateModule don't exist!");
		return module.fsm.CurrentState;
	}

	public static State GetPrevState()
	{
		var module = Melvezo.GameSystem.FindModule<AppStateModule>();
		if (module == null)
			throw new Exception("AppStateModule don't exist!");
		return module.fsm.PrevState;
	}


	public static bool IsTestPlay()
	{
		var module = Melvezo.GameSystem.FindModule<AppStateModule>();
		if (module == null)
			throw new Exception("AppStateModule don't exist!");

		// Stage number 7001 is the one treated as a test play.
		return module.stageNumber == 7001;
	}

	public static int GetLastPlayStage()
	{
		var module = Melvezo.GameSystem.FindModule<AppStateModule>();
		if (module == null)
			throw new Exception("AppStateModule don't exist!");

		return module.stageNumber;
	}

	public static int GetLastEditSlotNumber()
	{
		var module = Melvezo.GameSystem.FindModule<AppStateModule>();
		if (module == null)
			throw new Exception("AppStateModule don't exist!");

		return module.editSlotNumber;
	}

	public static void SwitchTo(State state)
	{
		var module = Melvezo.GameSystem.FindModule<AppStateModule>();
		if (module == null)
			throw new Exception("AppStateModule don't exist!");

		// Unlike the Loading handler, which calls fsm.SwitchTo in place, this passes the switch to
		// DPCModule.Reserve as a callback with a 0 delay.
		Melvezo.DPCModule.Reserve(0f, ()=> module.fsm.SwitchTo(state));
	}

	public static void StartStage(int stageNumber)
	{
		var module = Melvezo.GameSystem.FindModule<AppStateModule>();
		if (module == null)
			throw new Exception("AppStateModule don't exist!");

		// This is set before the switch so that Stage's BeginState sets up this number.
		module.stageNumber = stageNumber;

		SwitchTo(State.Stage);
	}

	public static void StartEditor(int slotNumber)
	{
		var module = Melvezo.GameSystem.FindModule<AppStateModule>();
		if (module == null)
			throw new Exception("AppStateModule don't exist!");

		module.editSlotNumber = slotNumber;

		SwitchTo(State.Editor);
	}

	public static void Exit()
	{
		// Exiting while on Title does nothing, and no Exited message is sent.
		if (GetState() == State.Title)
			return;

		// 타이틀로 갈때 이전 상황을 리셋시켜주어야한다.
		new Exited().Dispatch();

		// Goes back to Editor when the state being left was entered from Editor, so Stage reached
		// from Editor returns there; every other case goes to Title.
		if (GetPrevState() == State.Editor)
			SwitchTo(State.Editor);
		else
			SwitchTo(State.Title);
	}

	// [Override]

	public override void OnRegistered()
	{
		fsm.Setup(this, State.Loading);
	}

	public override void Update()
	{
		fsm.Update();
	}

	public override void OnUnregistering()
	{
		fsm.Cleanup();
	}

	// [Message Handler]

	[Melvezo.Handler]
	void Handler(Melvezo.InitialExecution.Quitting msg)
	{
		Melvezo.GameSystem.UnregisterModule(this);
	}

	// [Loading]

	[Melvezo.FSM]
	void Loading(Melvezo.BeginState e)
	{
		// 로딩 패널은 Setup시 다른 모듈로 부터 데이터를 인출해야해 다른 업데이터 루틴에서
		// 실행되지 않도록 순위가 높게 배치되어 있어야한다.

		moduleSet.Register(new LoadingPanelController());
		// These two register straight with GameSystem, not moduleSet, so Loading's EndState leaves
		// them registered.
		Melvezo.GameSystem.RegisterModule(new OptionPanelController());
		Melvezo.GameSystem.RegisterModule(new LoadingController());
	}

	[Melvezo.FSM]
	void Loading(LoadingPanelController.ProgressCompleted msg)
	{
		// Note
		// # 런칭 레벨에 따라 로딩이 끝난 다음 상태를 스위칭할 수 있느나 그렇게 사용하지 말고
		// # 타이틀 상태를 거쳐 올라가도록 할 것

		if (Melvezo.GameSystem.IsConfigOn("StageStart", false))
		{
			// StageStart config wins over EditorStart, and its stage comes from the StartStage
			// config, or 1 when that is absent.
			stageNumber = Melvezo.GameSystem.Config.GetInt("StartStage", 1);
			fsm.SwitchTo(State.Stage);
		}
		else if (Melvezo.GameSystem.IsConfigOn("EditorStart", false))
		{
			fsm.SwitchTo(State.Editor);
		}
		else
		{
			fsm.SwitchTo(State.Title);
		}
	}

	[Melvezo.FSM]
	void Loading(Melvezo.EndState e)
	{
		moduleSet.UnregisterAll();
	}

	[Melvezo.FSM]
	void Title(Melvezo.BeginState e)
	{
		var stageDomain = new Melvezo.DomainModule<LodeRunner.StageDomain>();
		stageDomain.Domain = new LodeRunner.StageDomain();
		stageDomain.Domain.Setup(9001);
		moduleSet.Register(stageDomain);

		moduleSet.Register(new CharacterSelectionPanelController());
		moduleSet.Register(new StageEntrancePanelController());
		moduleSet.Register(new StageSelectionPanelController());
		moduleSet.Register(new TitlePanelController());
		moduleSet.Register(new OptionSubPanelController());
	}

	[Melvezo.FSM]
	void Title(Melvezo.EndState e)
	{
		moduleSet.UnregisterAll();
	}

	[Melvezo.FSM]
	void Stage(Melvezo.BeginState e)
	{
		var stageDomain = new Melvezo.DomainModule<LodeRunner.StageDomain>();
		stageDomain.Domain = new LodeRunner.StageDomain();
		// Max turns non-positive numbers into 1: StartStage(0) sets up stage 1, while
		// GetLastPlayStage still returns 0.
		stageDomain.Domain.Setup(Mathf.Max(stageNumber, 1));
		moduleSet.Register(stageDomain);

		// NOTE FSM쪽에 DataUpdate()를 붙여서 쓸 수도 있으나 때로는 주된 작업은 FSM
		// 내에서 하고 UI만을 다룰 목적이라면 이벤트를 쏴주는게 나을 수도 있다. 각
		// 상황에 따라 가장 단순하고 명확한 모양새를 고려해 작업을 진행할 것.

		// NOTE 순서 중요: StagePanelController가 화면 세팅을 하고 StageDirector가 화면 세팅에 패치 차징을 하므로 순서는 바뀌어선 안된다.(중요)

		moduleSet.Register(new CharacterSelectionPanelController());
		moduleSet.Register(new StagePanelController());
		moduleSet.Register(new DebugPanelController());
		moduleSet.Register(new DevVariablesWidgetController());

		moduleSet.Register(new StageDirector());
	}

	[Melvezo.FSM]
	void Stage(Melvezo.EndState e)
	{
		moduleSet.UnregisterAll();
	}

	[Melvezo.FSM]
	void Editor(Melvezo.BeginState e)
	{
		var editorDomain = new Melvezo.DomainModule<LodeRunner.StageEditorDomain>();
		editorDomain.Domain = new LodeRunner.StageEditorDomain();
		editorDomain.Domain.SetupFromSlot(editSlotNumber);
		moduleSet.Register(editorDomain);

		moduleSet.Register(new StageEditorPanelController());
		moduleSet.Register(new EditorInputModule());
	}

	[Melvezo.FSM]
	void Editor(Melvezo.EndState e)
	{
		moduleSet.UnregisterAll();
	}

	// [Message]

	public class TitleBegined : Melvezo.MessageBase
	{}

	/// <summary>
	/// Exit dispatches this before it requests the switch away from the current state.
	/// </summary>
	public class Exited : Melvezo.MessageBase
	{}
}
