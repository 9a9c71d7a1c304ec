/*
 * Tests the framework runtime through its public calls: module registration and update order,
 * message dispatch with channel filters and handler priority, queries, requests with replies,
 * delayed dispatch, coroutine handlers resumed across frames, and config flags. Most tests begin
 * with Harness.StartFramework, which resets the engine and installs the boot object, then drive
 * frames with Harness.Step. The nested modules write to logs in call order, and the assertions
 * compare those logs.
 */
using System.Collections;
using System.Collections.Generic;
using Melvezo;
using UnityEngine;
using Xunit;

public class FrameworkTests {
	public class Ping : MessageBase { public int Value; }
	public class Ask : QueryBase { public int Answer; }
	/// <summary>
	/// OnEcho fills the Reply-marked field before calling GameSystem.Reply, and the callback given
	/// to GameSystem.Request reads that field back.
	/// </summary>
	public class Echo : RequestBase { public string Text; [Reply] public string Answer; }

	/// <summary>
	/// Several instances share one list, so a single log shows how the lifecycle calls of different
	/// modules interleave.
	/// </summary>
	class Recorder : Module {
		public readonly string Name;
		public readonly List<string> Log;
		public Recorder(string name, List<string> log) { Name = name; Log = log; }
		public override void OnRegistered() { Log.Add(Name + ".registered"); }
		public override void Update() { Log.Add(Name + ".update"); }
		public override void OnUnregistering() { Log.Add(Name + ".unregistering"); }
	}

	class Handlers : Module {
		public readonly List<string> Log = new List<string>();
		/// <summary>
		/// Late is declared before Early, so the expected order "left-early" then "left-late" can
		/// only come from priority and not from declaration order.
		/// </summary>
		[Handler("left", HandlerPriority.Late)] void LeftLate(Ping msg) { Log.Add("left-late " + msg.Value); }
		[Handler("left", HandlerPriority.Early)] void LeftEarly(Ping msg) { Log.Add("left-early " + msg.Value); }
		[Handler("right")] void Right(Ping msg) { Log.Add("right " + msg.Value); }
		[Handler] void Answer(Ask query) { query.Answer = 42; query.Success = true; }
		[RequestHandler] void OnEcho(Echo req) { req.Answer = req.Text + "!"; GameSystem.Reply(req); }
	}

	class Waiter : Module {
		public int Resumed = -1;
		/// <summary>
		/// At the 1/60 s harness frame, 0.1 game seconds is about 6 frames. The test therefore
		/// expects -1 after 3 steps and a frame between 6 and 8 after 13.
		/// </summary>
		[Handler] IEnumerator Wait(Ping msg) {
			yield return WaitFor.GameSeconds(0.1f);
			Resumed = Time.frameCount;
		}
	}

	[Fact]
	public void InitialExecutionWithoutBootstrapStopsBeforeSystemsStart() {
		Harness.Reset();
		GameObject boot = new GameObject("InitialExecution");
		// Both components are added while the object is inactive, so they exist before it
		// activates. An unknown bootstrap name then leaves GameSystem uninitialized.
		boot.SetActive(false);
		boot.AddComponent<LastExecution>();
		boot.AddComponent<InitialExecution>().BootstrapName = "NoSuchBootstrap";
		boot.SetActive(true);
		Harness.Step(2);
		Assert.False(GameSystem.IsInitialized);

		Assert.True(GameSystem.Initialize());
		Assert.False(GameSystem.Initialize());
		GameSystem.Cleanup();
		Assert.False(GameSystem.IsInitialized);
	}

	[Fact]
	public void ModulesUpdateByPriorityAndUnregisterInReverse() {
		Harness.StartFramework();
		var log = new List<string>();
		GameSystem.RegisterModule(new Recorder("default", log));
		GameSystem.RegisterModule(new Recorder("early", log), ModulePriority.Early);
		GameSystem.RegisterModule(new Recorder("late", log), ModulePriority.Late);
		// Clearing the log drops the registration entries, so only the update order is compared.
		log.Clear();
		Harness.Step();
		Assert.Equal(new[] { "early.update", "default.update", "late.update" }, log);
		Assert.NotNull(GameSystem.FindModule<Recorder>());

		log.Clear();
		GameSystem.UnregisterAllModules();
		Assert.Equal(new[] { "late.unregistering", "default.unregistering", "early.unregistering" }, log);
		Assert.Null(GameSystem.FindModule<Recorder>());
	}

	[Fact]
	public void DispatchFiltersHandlersAndOrdersByPriority() {
		Harness.StartFramework();
		var module = new Handlers();
		GameSystem.RegisterModule(module);

		Assert.True(GameSystem.Dispatch(new Ping { Value = 1 }, "left"));
		Assert.True(GameSystem.Dispatch(new Ping { Value = 2 }, "right"));
		// No handler listens on "nobody", so Dispatch reports false.
		Assert.False(GameSystem.Dispatch(new Ping { Value = 3 }, "nobody"));
		Assert.Equal(new[] { "left-early 1", "left-late 1", "right 2" }, module.Log);

		var ask = new Ask();
		Assert.True(GameSystem.Query(ask));
		Assert.Equal(42, ask.Answer);

		string reply = null;
		Assert.True(GameSystem.Request(new Echo { Text = "hi" }, r => reply = r.Answer));
		Assert.Equal("hi!", reply);

		GameSystem.UnregisterModule(module);
		Assert.False(GameSystem.Dispatch(new Ping(), "left"));
	}

	[Fact]
	public void DelayedDispatchArrivesAfterItsDelay() {
		Harness.StartFramework();
		var module = new Handlers();
		GameSystem.RegisterModule(module);
		GameSystem.DelayedDispatch(0.2f, new Ping { Value = 7 }, "right");
		Harness.Step();
		Assert.Empty(module.Log);
		// The sleep runs past the 0.2 s delay in wall-clock time. The next frame then delivers the
		// message, which the first frame had not.
		System.Threading.Thread.Sleep(250);
		Harness.Step();
		Assert.Equal(new[] { "right 7" }, module.Log);
	}

	[Fact]
	public void ChoreWaitsAcrossFramesAndResumesThroughLastExecution() {
		Harness.StartFramework();
		var waiter = new Waiter();
		GameSystem.RegisterModule(waiter);
		GameSystem.Dispatch(new Ping());
		Harness.Step(3);
		Assert.Equal(-1, waiter.Resumed);
		Harness.Step(10);
		Assert.InRange(waiter.Resumed, 6, 8);
	}

	[Fact]
	public void ConfigKeysReadAsOnAndOff() {
		Harness.StartFramework();
		GameSystem.Config.Add("DebugMenu", "True");
		GameSystem.Config.Add("UseFileLog", "False");
		Assert.True(GameSystem.IsConfigOn("DebugMenu"));
		Assert.False(GameSystem.IsConfigOn("UseFileLog"));
		Assert.False(GameSystem.IsConfigOn("Missing"));
		// A missing key returns the given default.
		Assert.True(GameSystem.IsConfigOn("Missing", true));
	}
}
