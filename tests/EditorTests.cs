using System.Linq;
using LodeRunner;
using LodeRunner.Common;
using LodeRunner.Model;
using Melvezo;
using UnityEngine;
using Xunit;

/// <summary>
/// The stage editor as AppStateModule's Editor state sets it up: StageEditorDomain from a user
/// slot, with StageEditorPanelController and EditorInputModule beside it.
/// </summary>
public class EditorTests {
	static StageEditorDomain OpenEditor(int slot) {
		Harness.BootGame();
		return EnterEditor(slot);
	}

	static StageEditorDomain EnterEditor(int slot) {
		AppStateModule.StartEditor(slot);
		Harness.StepUntil(() => AppStateModule.GetState() == AppStateModule.State.Editor);
		Harness.Step(2);
		return GameSystem.FindModule<DomainModule<StageEditorDomain>>().Domain;
	}

	static void ExitToTitle() {
		AppStateModule.Exit();
		Harness.StepUntil(() => AppStateModule.GetState() == AppStateModule.State.Title);
	}

	// Installed map entities as "Type@pos", sorted; the floating cursor is not installed.
	static string[] Installed() {
		return EntitySystem.GetList<EditorEntity>().Where(e => e.IsInstalled)
			.Select(e => e.GetType().Name + "@" + e.Pos).OrderBy(s => s, System.StringComparer.Ordinal).ToArray();
	}

	static void Press(KeyCode key) {
		Input.SetKey(key, true);
		Harness.Step();
		Input.SetKey(key, false);
		Harness.Step();
	}

	// Selects a tile as StageEditorPanelController.UpdateSelectedTile does and puts the cursor at pos.
	static void Select(StageEditorDomain domain, string tileName, PointI pos) {
		var tile = DB.TileTable.Rows.First(r => r.TileName == tileName);
		domain.Editor.SetSelectedBlockType(tile);
		domain.Editor.RefreshSelectedEntity();
		Assert.True(domain.Editor.Entity.Move(pos));
	}

	[Fact]
	public void OpeningASlotGivesABlankMapOrFillsItFromATemplateOrAnotherSlot() {
		var domain = OpenEditor(1);
		Assert.Equal(new PointI(40, 30), domain.Map.Size);
		Assert.Empty(Installed());
		Assert.Equal("DefaultBrick", domain.Editor.SelectedTile.EditorAttr);

		// TemplateSelectList.LoadFromTemplate: stage 7001's map.
		domain.SetupFromStage(7001);
		Assert.Equal(new PointI(12, 8), domain.Map.Size);
		var template = Installed();
		Assert.Contains("EditorRunnerStart@(1, 5)", template);
		Assert.Contains("EditorExit@(8, 4)", template);
		Assert.Equal(12, template.Count(s => s.StartsWith("EditorBrick@")));
		Assert.Equal(BlockType.RunnerStart, domain.Editor.SelectedTile.Block);
		// The cursor starts on the runner start.
		Assert.IsType<EditorRunnerStart>(domain.Editor.Entity);
		Assert.Equal(new PointI(1, 5), domain.Editor.Entity.Pos);

		// TemplateSelectList.LoadFromUserStage: another slot holding the same map.
		var userMaps = GameSystem.FindModule<UserMapStorageModule>();
		userMaps.SaveTo(5, new UserMap { Data = ResourcesEx.LoadTextResource("Maps/Template001") });
		domain.SetupFromSlot(2);
		Assert.Empty(Installed());
		domain.SetupFromSlot(5);
		Assert.Equal(template, Installed());
	}

	[Fact]
	public void TheCreatorLevelRefusesATilePastItsCount() {
		var domain = OpenEditor(1);
		Assert.Equal(1, Storage.CreatorLevel);
		var editor = domain.Editor;

		// Level 1 allows two DullHead guards and no Dog.
		for (int x = 0; x < 3; x++) {
			Select(domain, "T01_L2_GuardStart_DullHead", new PointI(10 + x * 2, 10));
			editor.Install();
		}
		Assert.Equal(new[] { "EditorGuardStart@(10, 10)", "EditorGuardStart@(12, 10)" }, Installed());
		Assert.False(editor.IsInStock(BlockType.GuardStart, "DullHead"));

		Select(domain, "T01_L2_GuardStart_Dog", new PointI(20, 10));
		editor.Install();
		Assert.Equal(2, editor.GetInstalledEntityCount(BlockType.GuardStart));
		Assert.Equal(0, editor.GetMaxEntityCount(BlockType.GuardStart, "Dog"));

		// The runner start is limited to one whatever the level.
		Select(domain, "T01_L2_RunnerStart01", new PointI(5, 5));
		editor.Install();
		Assert.True(editor.Entity.Move(new PointI(7, 5)));
		editor.Install();
		Assert.Equal(1, editor.GetInstalledEntityCount(BlockType.RunnerStart));
	}

	[Fact]
	public void InstallEraseEraseAllAndShiftTheMap() {
		var domain = OpenEditor(1);
		var editor = domain.Editor;
		Select(domain, "T01_L2_Brick01", new PointI(10, 10));

		// EditorInputModule: Z installs; held while moving it installs along the path.
		Press(KeyCode.Z);
		Input.SetKey(KeyCode.Z, true);
		Harness.Step();
		Press(KeyCode.RightArrow);
		Press(KeyCode.RightArrow);
		Input.SetKey(KeyCode.Z, false);
		Harness.Step();
		Assert.Equal(new[] { "EditorBrick@(10, 10)", "EditorBrick@(11, 10)", "EditorBrick@(12, 10)" }, Installed());

		// X erases under the cursor.
		Press(KeyCode.LeftArrow);
		Assert.Equal(new PointI(11, 10), editor.Entity.Pos);
		Press(KeyCode.X);
		Assert.Equal(new[] { "EditorBrick@(10, 10)", "EditorBrick@(12, 10)" }, Installed());

		// The whole map shifts by one tile, but not past its edge.
		Assert.True(editor.StageShift(new PointI(-1, 1)));
		Assert.Equal(new[] { "EditorBrick@(11, 11)", "EditorBrick@(9, 11)" }, Installed());
		for (int i = 0; i < 9; i++)
			Assert.True(editor.StageShift(new PointI(-1, 0)));
		Assert.False(editor.IsStageShiftable(new PointI(-1, 0)));
		Assert.False(editor.StageShift(new PointI(-1, 0)));
		Assert.Equal(new[] { "EditorBrick@(0, 11)", "EditorBrick@(2, 11)" }, Installed());

		editor.EraseAll();
		Assert.Empty(Installed());
		Assert.Null(domain.OccupancyMap.GetOccupiedEntityAt(new PointI(0, 11)));
	}

	[Fact]
	public void SavingWritesTheSlotWithItsHashAndItOpensAgainUnchanged() {
		var domain = OpenEditor(3);
		Select(domain, "T01_L2_RunnerStart01", new PointI(4, 20));
		domain.Editor.Install();
		Select(domain, "T01_L2_Solid01", new PointI(3, 22));
		domain.Editor.Install();
		Select(domain, "T01_L2_Ladder01", new PointI(6, 20));
		domain.Editor.Install();
		var edited = Installed();
		Assert.Equal(3, edited.Length);

		domain.Save();
		var saved = Storage.UserMaps[3];
		Assert.Equal(40, saved.Width);
		Assert.Equal(30, saved.Height);
		Assert.StartsWith("Slot_3_", saved.Title);
		Assert.NotEqual(default(HashValue128), saved.Hash);

		ExitToTitle();
		domain = EnterEditor(3);
		Assert.Equal(edited, Installed());

		// Saving the reopened map unchanged gives the same data and hash; a save always drops the
		// clearable mark.
		saved.IsClearable = true;
		domain.Save();
		Assert.False(Storage.UserMaps[3].IsClearable);
		Assert.Equal(saved.Data, Storage.UserMaps[3].Data);
		Assert.Equal(saved.Hash, Storage.UserMaps[3].Hash);

		// An empty map is saved as size 0 with no data.
		domain.Editor.EraseAll();
		domain.Save();
		Assert.Equal(0, Storage.UserMaps[3].Width);
		Assert.Equal(string.Empty, Storage.UserMaps[3].Data);
	}

	[Fact]
	public void ATestPlayClearMarksTheSlotClearable() {
		var domain = OpenEditor(1);
		domain.SetupFromStage(7001);
		domain.Save();
		Assert.False(Storage.UserMaps[1].IsClearable);

		// StageEditorPanelController's test play button: save, then stage 7001.
		AppStateModule.StartStage(7001);
		Harness.StepUntil(() => AppStateModule.GetState() == AppStateModule.State.Stage);
		Harness.Step(10);
		Assert.True(AppStateModule.IsTestPlay());
		Assert.Equal("UserStage_1", EntitySystem.GetInstance<TileMap>().Data.Name);

		// No gold: the first move opens the exit (StageDirector's door chore), then the runner walks
		// right along the floor into it.
		var stage = EntitySystem.GetInstance<Stage>();
		var exit = EntitySystem.GetInstance<Exit>();
		Press(KeyCode.RightArrow);
		Harness.WaitUntil(() => exit.CurrentState == Exit.State.Opened && stage.TimeScale == 1f, 10);
		Input.SetKey(KeyCode.RightArrow, true);
		Harness.StepUntil(() => Storage.UserMaps[1].IsClearable, 1200);
		Input.SetKey(KeyCode.RightArrow, false);

		// Leaving the test play returns to the editor on the same slot.
		AppStateModule.Exit();
		Harness.StepUntil(() => AppStateModule.GetState() == AppStateModule.State.Editor);
		Harness.Step(2);
		Assert.Contains("EditorExit@(8, 4)", Installed());
	}
}
