/*
 * Exercises the Melvezo framework through the test Harness. Each test starts the framework afresh,
 * registers modules or entities, advances frames with Harness.Step and then asserts on what its
 * test types recorded. The test types write every call the framework makes on them into shared
 * lists, so the assertions check both which calls happened and their order. Areas covered: entity
 * and domain lifetimes, prefab and scene injection, JSON storage, dev variables and commands, file
 * logging, UIList filling, and a chore that waits on a tween.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DG.Tweening;
using Melvezo;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class MelvezoTests {
	//------------------------------------------------------------------------------------------
	// Entities: set up, updated through their class and interface lists, cleaned up.
	public interface ITicking : IEntityUpdate { }

	/// <summary>
	/// Logs its name on each Update and its name plus .cleanup on cleanup. With QuitOnTick it
	/// cleans itself up inside its own Update, which exercises removal during an update pass.
	/// </summary>
	class Ticker : ResettableEntity<string>, ITicking {
		readonly List<string> log;
		string name;
		public bool QuitOnTick;
		public Ticker(List<string> log) { this.log = log; }
		/// <summary>
		/// Returning false for a null name makes Setup fail, so an entity set up with null stays
		/// uninitialized and is never updated.
		/// </summary>
		protected override bool OnSetup(string n) { name = n; return n != null; }
		/// <summary>
		/// The name is logged before Cleanup, so a QuitOnTick ticker writes its name and then its
		/// cleanup entry within the same update.
		/// </summary>
		public override void Update() { log.Add(name); if(QuitOnTick) Cleanup(); }
		protected override void OnCleanup() { log.Add(name + ".cleanup"); }
	}

	/// <summary>
	/// Updates every Ticker through the class list in Update and again through the ITicking list in
	/// LateUpdate, so a ticker that stays alive logs twice per step.
	/// </summary>
	class TickModule : LateModule {
		public override void Update() { EntitySystem.Update<Ticker>(); }
		public override void LateUpdate() { EntitySystem.UpdateInterface<ITicking>(); }
	}

	/// <summary>
	/// Checks update order across the class and interface passes, removal in mid-pass, a failed
	/// setup and the final cleanup of whatever is left.
	/// </summary>
	[Fact]
	public void EntitiesUpdateThroughTheirListsAndCleanUp() {
		Harness.StartFramework();
		var log = new List<string>();
		GameSystem.RegisterModule(new TickModule());
		var a = new Ticker(log);
		a.Setup("a");
		new Ticker(log) { QuitOnTick = true }.Setup("b");
		var failed = new Ticker(log);
		failed.Setup(null);
		Assert.False(failed.IsInitialized);
		// Clearing after setup leaves only what the updates and cleanups write.
		log.Clear();

		// b leaves during the class pass: it is skipped afterwards and gone from the interface list.
		Harness.Step();
		// In one step the class pass logs a, then b, which cleans itself up at once. The
		// LateUpdate interface pass then logs only a, since b is gone from both lists.
		Assert.Equal(new[] { "a", "b", "b.cleanup", "a" }, log);
		Assert.Single(EntitySystem.GetList<Ticker>());
		// GetUniqueInstance returning a shows it is the only ITicking left after b's removal.
		Assert.Same(a, EntitySystem.GetUniqueInstance<ITicking>());

		log.Clear();
		// EntitySystem.Cleanup cleans up the one remaining entity and empties the interface list
		// as well.
		EntitySystem.Cleanup();
		Assert.Equal(new[] { "a.cleanup" }, log);
		Assert.Empty(EntitySystem.GetList<ITicking>());
	}

	//------------------------------------------------------------------------------------------
	// Domain: [DomainSetup] members set up and cleaned up in reverse, [Pulser] members pulsed.
	class Member : ResettableEntity<List<string>> {
		readonly string name;
		List<string> log;
		public Member(string name) { this.name = name; }
		/// <summary>
		/// Keeps the list passed to Setup and logs into it. Setup always succeeds.
		/// </summary>
		protected override bool OnSetup(List<string> l) { log = l; log.Add(name + ".setup"); return true; }
		/// <summary>
		/// Update is what a [Pulser] member receives on each pulse. Only Second carries that
		/// attribute, so only second.pulse is logged.
		/// </summary>
		public override void Update() { log.Add(name + ".pulse"); }
		protected override void OnCleanup() { log.Add(name + ".cleanup"); }
	}

	class TestDomain : Domain {
		[DomainSetup] public Member First = new Member("first");
		[DomainSetup, Pulser] public Member Second = new Member("second");

		/// <summary>
		/// Brackets the member setups between BeginSetup and EndSetup. With fail set, RevokeSetup
		/// runs after First alone; the test expects First to be cleaned back up and the domain to
		/// stay uninitialized and unpublished.
		/// </summary>
		public void Setup(List<string> log, bool fail) {
			BeginSetup();
			First.Setup(log);
			if(fail) {
				RevokeSetup();
				return;
			}
			Second.Setup(log);
			EndSetup();
		}
	}

	[Fact]
	public void DomainSetsUpPulsesAndCleansUpItsMembers() {
		Harness.StartFramework();
		var log = new List<string>();
		// The domain is set up before its module is registered. Registration then makes it
		// findable through both FindDomain and EntitySystem.GetInstance.
		var module = new DomainModule<TestDomain> { Domain = new TestDomain() };
		module.Domain.Setup(log, false);
		GameSystem.RegisterModule(module);
		Assert.Same(module.Domain, GameSystem.FindDomain<TestDomain>());
		Assert.Same(module.Domain, EntitySystem.GetInstance<TestDomain>());
		// Two steps give two pulses of Second. First is not a Pulser and logs nothing after setup.
		Harness.Step(2);
		Assert.Equal(new[] { "first.setup", "second.setup", "second.pulse", "second.pulse" }, log);

		log.Clear();
		// Unregistering cleans the members up in reverse of setup order: second before first.
		GameSystem.UnregisterModule(module);
		Assert.Equal(new[] { "second.cleanup", "first.cleanup" }, log);
		Assert.False(module.Domain.IsInitialized);
		Assert.Null(EntitySystem.GetInstance<TestDomain>());

		// A revoked setup cleans up what was set up and leaves the domain unpublished.
		log.Clear();
		var failed = new TestDomain();
		failed.Setup(log, true);
		Assert.Equal(new[] { "first.setup", "first.cleanup" }, log);
		Assert.False(failed.IsInitialized);
		Assert.Null(EntitySystem.GetInstance<TestDomain>());
	}

	//------------------------------------------------------------------------------------------
	// Prefab injection: one pooled instance per prefab name, ChildPath members inside it.
	class BadgeUser : Module {
		/// <summary>
		/// All three members name the same prefab, so they share one pooled instance. Root is the
		/// instance itself, parented under the scene path given as the second argument. ChildPath
		/// selects a descendant by its path inside that instance.
		/// </summary>
		[PrefabPool("Widgets/Badge", "UIRoot/Layer")] public Transform Root;
		[PrefabPool("Widgets/Badge", ChildPath = "Icon/Glow")] public GameObject Glow;
		/// <summary>
		/// A component-typed member is taken from the object at Icon. Glow, one level further down,
		/// is injected as its GameObject.
		/// </summary>
		[PrefabPool("Widgets/Badge", ChildPath = "Icon")] public UISprite Icon;
	}

	[Fact]
	public void PrefabPoolInjectsAPooledInstanceAndItsChildren() {
		Harness.StartFramework();
		var user = new BadgeUser();
		GameSystem.RegisterModule(user);
		Transform root = user.Root;
		// The instance is expected to carry the last segment of the prefab path as its name.
		Assert.Equal("Badge", root.name);
		Assert.Same(GameObject.Find("UIRoot/Layer").transform, root.parent);
		// Glow's parent is Icon and its grandparent is the root, matching ChildPath Icon/Glow.
		Assert.Same(root, user.Glow.transform.parent.parent);
		Assert.Same(user.Glow.transform.parent, user.Icon.transform);

		GameSystem.UnregisterModule(user);
		// Unregistering clears the injected members and deactivates the instance rather than
		// destroying it. That is what lets the next user get it back.
		Assert.Null(user.Root);
		Assert.Null(user.Glow);
		Assert.False(root.gameObject.activeSelf);

		// The next user gets the pooled instance back.
		var next = new BadgeUser();
		GameSystem.RegisterModule(next);
		Assert.Same(root, next.Root);
		Assert.True(root.gameObject.activeSelf);
	}

	//------------------------------------------------------------------------------------------
	// Scene objects: members filled from scene paths on registration and cleared on removal.
	class SceneUser : Module {
		/// <summary>
		/// Camera is taken by component type from UIRoot/Camera. Title's path carries a leading and
		/// a trailing slash and still resolves to the HUD/Title object built below.
		/// </summary>
		[SceneObject("UIRoot/Camera")] public Camera Camera;
		[SceneObject("/HUD/Title/")] public GameObject Title;
		[SceneObject("HUD/Title")] public UILabel Label;
	}

	[Fact]
	public void SceneObjectsAreInjectedByPath() {
		Harness.StartFramework();
		// HUD/Title must exist in the scene before RegisterModule, because injection happens at
		// registration.
		var hud = new GameObject("HUD");
		var title = new GameObject("Title");
		title.transform.SetParent(hud.transform, false);

		var user = new SceneUser();
		GameSystem.RegisterModule(user);
		Assert.Same(GameObject.Find("UIRoot/Camera"), user.Camera.gameObject);
		Assert.Same(title, user.Title);
		// A real object keeps the engine's rules: a missing component is not invented.
		Assert.Null(user.Label);

		GameSystem.UnregisterModule(user);
		// Removal clears every injected member.
		Assert.Null(user.Camera);
		Assert.Null(user.Title);
	}

	//------------------------------------------------------------------------------------------
	// Storage: saved as JSON under persistentDataPath and loaded back by the next module.
	class Notes : LocalJsonStorage {
		public int Count;
		public string Title;
		/// <summary>
		/// SavePath is relative; the test expects FullPath to start with persistentDataPath.
		/// </summary>
		public override string SavePath { get { return "Saves/notes.json"; } }
		/// <summary>
		/// SaveVersion is written with the data and read back into LoadedVersion. Version exposes
		/// it so the reload can check for 2.
		/// </summary>
		public override int SaveVersion { get { return 2; } }
		public int Version { get { return LoadedVersion; } }
		/// <summary>
		/// Defaults of 1 and new can be told apart from the values the test saves.
		/// </summary>
		public override void MakeDefault() { Count = 1; Title = "new"; }
		/// <summary>
		/// Serialize writes one object with Count and then Title. Deserialize reads the properties
		/// back in that same order, so the two methods must change together.
		/// </summary>
		protected override void Serialize(JsonTextWriter w) {
			w.WriteStartObject();
			w.WriteProperty("Count", Count);
			w.WriteProperty("Title", Title);
			w.WriteEndObject();
		}
		protected override void Deserialize(JsonTextReader r) {
			r.ReadStartObject();
			r.ReadProperty("Count", out Count);
			r.ReadProperty("Title", out Title);
			r.ReadEndObject();
		}
	}

	[Fact]
	public void StorageModuleSavesOnRequestAndLoadsOnRegistration() {
		Harness.StartFramework();
		// With SaveLingerTime 0 a requested save runs on the next step. It does not run inside
		// Dispatch, as the File.Exists check right after shows.
		var module = new StorageModule<Notes> { SaveLingerTime = 0f };
		GameSystem.RegisterModule(module);
		Assert.Equal(1, module.Storage.Count);
		string path = module.Storage.FullPath;
		Assert.StartsWith(Application.persistentDataPath, path);

		module.Storage.Count = 5;
		module.Storage.Title = "kept";
		new StorageModule.SaveCall().Dispatch();
		Assert.False(File.Exists(path));
		System.Threading.Thread.Sleep(5);
		Harness.Step();
		Assert.True(File.Exists(path));
		GameSystem.UnregisterModule(module);

		// A new module for the same storage type loads the saved file on registration, version
		// included.
		var reloaded = new StorageModule<Notes>();
		GameSystem.RegisterModule(reloaded);
		Assert.Equal(5, reloaded.Storage.Count);
		Assert.Equal("kept", reloaded.Storage.Title);
		Assert.Equal(2, reloaded.Storage.Version);

		// An unreadable file falls back to the defaults.
		GameSystem.UnregisterModule(reloaded);
		// Text that is not valid JSON makes the next load fail. The test expects the defaults
		// (Count 1) instead.
		File.WriteAllText(path, "{ broken");
		var fresh = new StorageModule<Notes>();
		GameSystem.RegisterModule(fresh);
		Assert.Equal(1, fresh.Storage.Count);
	}

	//------------------------------------------------------------------------------------------
	// Dev variables: a [DevVariableGroup] class found through the assembly catalog and edited.
	[DevVariableGroup]
	public static class DevVar_Tuning {
		public static int Lives = 3;
		/// <summary>
		/// The range attribute is what makes Speed a float-ranged slider.
		/// </summary>
		[DevVariableRange(0f, 2f)] public static float Speed = 1f;
	}

	class VariableListener : Module {
		public readonly List<string> Log = new List<string>();
		/// <summary>
		/// Keyed to Tuning.Lives, this handler receives IntChanged synchronously inside
		/// EditVariable, as the assertion straight after the edit shows.
		/// </summary>
		[Handler("Tuning.Lives")] void OnLives(Watcher.IntChanged msg) { Log.Add("lives " + msg.Value); }
		/// <summary>
		/// VariableEdited carries the serialized variable, whose text before the first '|' is the
		/// full name. It arrives only after steps, not inside EditVariable.
		/// </summary>
		[Handler] void OnEdited(Watcher.VariableEdited msg) { Log.Add(msg.SerializedVariable.Split('|')[0] + " edited"); }
	}

	[Fact]
	public void DevVariablesRegisterFromTheCatalogAndChangeThroughWatcher() {
		Harness.StartFramework();
		// The static fields keep their values between tests, so they are reset before anything
		// registers.
		DevVar_Tuning.Lives = 3;
		DevVar_Tuning.Speed = 1f;
		var listener = new VariableListener();
		GameSystem.RegisterModule(listener);
		// The catalog must be told which attribute to collect before Build scans this assembly.
		// RegisterDevVariableGroups then registers the classes the catalog found.
		GameSystem.AssemblyCatalog.AddAttribute<DevVariableGroupAttribute>();
		GameSystem.AssemblyCatalog.Build(typeof(MelvezoTests).Assembly);
		GameSystem.Watcher.RegisterDevVariableGroups();

		var group = GameSystem.Watcher.FindGroup("Tuning");
		Assert.Equal(new[] { "Lives", "Speed" }, group.DevVariables.Select(v => v.Name));
		Assert.True(GameSystem.Watcher.FindVariable("Tuning", "Speed").SliderInfo.IsFloatRanged);

		Assert.True(GameSystem.Watcher.EditVariable("Tuning.Lives", 7));
		Assert.Equal(7, DevVar_Tuning.Lives);
		Assert.Equal(new[] { "lives 7" }, listener.Log);
		Harness.Step(2);
		Assert.Equal(new[] { "lives 7", "Tuning.Lives edited" }, listener.Log);

		// A command line of a variable name and a value sets that variable, here parsing 1.5 into
		// the float.
		new Watcher.ExecuteCommandLine { Command = "Tuning.Speed 1.5" }.Dispatch();
		Assert.Equal(1.5f, DevVar_Tuning.Speed);
		Assert.False(GameSystem.Watcher.EditVariable("Tuning.Missing", 1));
		// A second class under the same group name is refused.
		Assert.False(GameSystem.Watcher.RegisterStaticClass(typeof(DevVar_Tuning)));
	}

	//------------------------------------------------------------------------------------------
	// Dev commands: by name (built-in ones too), with arguments, and by key bind.
	class KeyCommands : Module {
		public int Reloads;
		public int Sum;
		[DevCommand("Test"), KeyBind(KeyCode.F5)] void Dev_Reload() { Reloads++; }
		/// <summary>
		/// Invoked by command line as Add, with each argument parsed from the line's words.
		/// </summary>
		[DevCommand("Test")] void Command_Add(int a, int b) { Sum = a + b; }
	}

	class FileReceiver : Module {
		public DevCommandManager.SaveFileCall Received;
		[Handler] void OnSave(DevCommandManager.SaveFileCall msg) { Received = msg; }
	}

	[Fact]
	public void DevCommandsRunByNameAndByKey() {
		Harness.StartFramework();
		var logs = new List<string>();
		// Captures engine log text so the printbuildinfo output can be checked. The finally block
		// detaches the handler so later tests do not write into this list.
		Application.LogCallback onLog = (text, stack, type) => logs.Add(text);
		Application.logMessageReceived += onLog;
		try {
			// These config values appear in the build info line in the order host, host id,
			// timestamp.
			GameSystem.Config.Add("BuildHost", "ci");
			GameSystem.Config.Add("BuildHostId", "7");
			GameSystem.Config.Add("BuildTimestamp", "20260101");
			GameSystem.RegisterModule(new InputModule());
			GameSystem.RegisterModule(new BuiltInDevCommandModule());
			var commands = new KeyCommands();
			var receiver = new FileReceiver();
			GameSystem.RegisterModule(commands);
			GameSystem.RegisterModule(receiver);

			Assert.True(GameSystem.CommandManager.Execute("printbuildinfo"));
			Assert.Contains("BuildEnv: ci / 7 / 20260101", logs);
			Assert.True(GameSystem.CommandManager.Execute("Add 2 3"));
			Assert.Equal(5, commands.Sum);
			// two does not parse as an int, so Add does not run and Sum stays at 5.
			GameSystem.CommandManager.Execute("Add two 3");
			Assert.Equal(5, commands.Sum);
			Assert.False(GameSystem.CommandManager.Execute("Missing"));

			// The screenshot completes over later frames. After ten steps the test expects a
			// SaveFileCall for Scr0001.png and the file under persistentDataPath/Screenshot.
			Assert.True(GameSystem.CommandManager.Execute("TakeScreenshot"));
			Harness.Step(10);
			Assert.NotNull(receiver.Received);
			Assert.Equal("Scr0001.png", receiver.Received.Filename);
			Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Screenshot", "Scr0001.png")));

			// Holding F5 for three steps runs the command once, so the bind fires on the press
			// rather than on each held frame. Releasing for one step and pressing again runs it a
			// second time.
			Input.SetKey(KeyCode.F5, true);
			Harness.Step(3);
			Assert.Equal(1, commands.Reloads);
			Input.SetKey(KeyCode.F5, false);
			Harness.Step();
			Input.SetKey(KeyCode.F5, true);
			Harness.Step();
			Assert.Equal(2, commands.Reloads);

			// Once unregistered, neither the name nor the key reaches it.
			GameSystem.UnregisterModule(commands);
			Assert.False(GameSystem.CommandManager.Execute("Reload"));
			Input.SetKey(KeyCode.F5, false);
			Harness.Step();
			Input.SetKey(KeyCode.F5, true);
			Harness.Step();
			Assert.Equal(2, commands.Reloads);
		}
		finally {
			Application.logMessageReceived -= onLog;
		}
	}

	//------------------------------------------------------------------------------------------
	[Fact]
	public void FileLogOutputWritesEngineLogLines() {
		Harness.StartFramework();
		string path = Path.Combine(Application.persistentDataPath, "Logs", "run.log");
		// Level Warning filters out Debug.Log. PrintLevel adds a level marker at the start of each
		// line, which is why the two lines differ in their first character.
		var output = FileLogOutput.Register(path);
		output.PrintLevel = true;
		output.Level = LogLevel.Warning;
		Debug.Log("too quiet");
		Debug.LogWarning("disk almost full");
		Debug.LogError("disk full");
		// The file is read only after GameSystem.Cleanup; the expected content is the warning line
		// and then the error line.
		GameSystem.Cleanup();

		var lines = File.ReadAllLines(path);
		Assert.Equal(2, lines.Length);
		Assert.EndsWith("disk almost full", lines[0]);
		Assert.EndsWith("disk full", lines[1]);
		Assert.NotEqual(lines[0][0], lines[1][0]);
	}

	//------------------------------------------------------------------------------------------
	// UIList: items made from the updater's prefab and filled by it, only as many as the view shows.
	class RowFiller : IListItemUpdater {
		/// <summary>
		/// Returns the same prefab for every data item, names each filled item after its data
		/// string, and records the indices it fills and recycles.
		/// </summary>
		public Transform Prefab;
		public readonly List<int> Filled = new List<int>();
		public readonly List<int> Recycled = new List<int>();
		public Transform GetListItemPrefab(object data) { return Prefab; }
		public void UpdateListItem(UIList list, int index, UIListItem listItem) {
			listItem.name = (string)list.Get(index);
			Filled.Add(index);
		}
		public void RecycleListItem(UIList list, int index, UIListItem listItem) { Recycled.Add(index); }
	}

	[Fact]
	public void UIListFillsTheVisibleItemsThroughItsUpdater() {
		Harness.StartFramework();
		// Each row is 200 by 100 and has a 2D collider. The prefab is left inactive; the items
		// made from it are expected to be active.
		var prefab = new GameObject("Row");
		prefab.AddComponent<BoxCollider2D>();
		var row = prefab.AddComponent<UIListItem>();
		row.width = 200;
		row.height = 100;
		prefab.SetActive(false);

		var go = new GameObject("List");
		var panel = go.AddComponent<UIPanel>();
		panel.clipping = UIDrawCall.Clipping.ConstrainButDontClip;
		// The view is 250 high with vertical scrolling. Rows span 0–100, 100–200 and 200–300, so
		// rows 0 and 1 are fully visible and row 2 partly, giving three filled rows.
		panel.baseClipRegion = new Vector4(0f, 0f, 200f, 250f);
		go.AddComponent<UIScrollView>().movement = UIScrollView.Movement.Vertical;
		var list = go.AddComponent<UIList>();

		var filler = new RowFiller { Prefab = prefab.transform };
		// All ten data items are added, but only the rows in view get items after a step.
		list.AddRange(Enumerable.Range(0, 10).Select(i => (object)("row" + i)).ToList(), filler);
		Harness.Step();

		// A 250-high view over 100-high rows shows rows 0 to 2.
		Assert.Equal(new[] { 0, 1, 2 }, filler.Filled);
		Assert.Equal("row1", list.GetItem(1).name);
		Assert.True(list.GetItem(1).gameObject.activeSelf);
		// Row 3 starts at 300, past the 250-high view, so it has no item.
		Assert.Null(list.GetItem(3));

		// Clear hands each made item back through RecycleListItem and empties the data.
		list.Clear();
		Assert.Equal(new[] { 0, 1, 2 }, filler.Recycled);
		Assert.Equal(0, list.Count);
	}

	//------------------------------------------------------------------------------------------
	// A chore waits on a DOTween tween that runs over frame time.
	[Fact]
	public void ChoreWaitsForTweenCompletion() {
		Harness.StartFramework();
		float value = 0f;
		var log = new List<string>();
		// Starts a half-second tween of value to 10, waits on it, then logs the frame count so the
		// test can tell when the chore resumed.
		IEnumerator Routine() {
			var tween = DOTween.To(() => value, v => value = v, 10f, 0.5f).OnComplete(() => log.Add("tween"));
			yield return WaitFor.TweenCompletion(tween);
			log.Add("chore " + Time.frameCount);
		}
		Chore.Execute(Routine());
		// After 20 steps the tween is partway and neither log entry exists yet.
		Harness.Step(20);
		Assert.Empty(log);
		Assert.InRange(value, 0.1f, 9.9f);
		Harness.Step(20);
		Assert.Equal(10f, value);
		Assert.Equal(2, log.Count);
		Assert.Equal("tween", log[0]);
		// The tween's OnComplete logs before the chore resumes, and the chore resumes at a frame
		// count between 30 and 33.
		Assert.InRange(int.Parse(log[1].Split(' ')[1]), 30, 33);
	}
}
