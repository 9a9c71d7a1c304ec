using System.IO;
using Melvezo;
using UnityEngine;

/// <summary>
/// Starts the framework as the boot object does and steps frames through the engine stand-in.
/// </summary>
static class Harness {
	public const float Frame = 1f / 60f;

	/// <summary>
	/// A fresh engine and GameSystem, with InitialExecution and LastExecution driving the frames.
	/// The bootstrap is left unnamed so that only GameSystem itself is set up.
	/// </summary>
	public static void StartFramework() {
		Reset();
		GameSystem.Initialize();
		GameObject boot = new GameObject("InitialExecution");
		boot.SetActive(false);
		boot.AddComponent<LastExecution>();
		boot.AddComponent<InitialExecution>().BootstrapName = "NoBootstrapInTests";
		boot.SetActive(true);
	}

	/// <summary>
	/// The whole game, as the start boots it: LodeRunnerBootstrap registers every module and
	/// AppStateModule begins in Loading. Frames are stepped until the Title state. Config keys
	/// that are read later (at their use) can be set in GameSystem.Config after this.
	/// </summary>
	public static void BootGame() {
		Reset();
		GameObject boot = new GameObject("InitialExecution");
		boot.SetActive(false);
		boot.AddComponent<LastExecution>();
		boot.AddComponent<InitialExecution>().BootstrapName = "LodeRunnerBootstrap";
		boot.SetActive(true);
		StepUntil(() => AppStateModule.GetState() == AppStateModule.State.Title, 600);
	}

	/// <summary>
	/// Steps frames until the condition holds; fails after the given number of frames.
	/// </summary>
	public static void StepUntil(System.Func<bool> condition, int maxFrames = 600, float dt = Frame) {
		for(int i = 0; i < maxFrames; i++) {
			if(condition()) {
				return;
			}
			PlayerLoop.Step(dt);
		}
		Xunit.Assert.True(condition(), "condition not reached in " + maxFrames + " frames");
	}

	/// <summary>
	/// Steps frames while real time passes, for what runs on the wall clock (sockets, HTTP,
	/// WaitFor.Seconds, DateTime clocks); fails after maxSeconds.
	/// </summary>
	public static void WaitUntil(System.Func<bool> condition, double maxSeconds = 5, string what = "condition") {
		var clock = System.Diagnostics.Stopwatch.StartNew();
		while(!condition()) {
			Xunit.Assert.True(clock.Elapsed.TotalSeconds < maxSeconds, what + " not reached in " + maxSeconds + " s");
			PlayerLoop.Step(Frame);
			System.Threading.Thread.Sleep(2);
		}
	}

	/// <summary>
	/// A fresh engine and GameSystem, as a new process would have them.
	/// </summary>
	public static void Reset() {
		GameSystem.Cleanup();
		LodeRunner.Model.Storage.AccGoldCollected = 0;
		PlayerLoop.Reset();
		string dir = Path.Combine(Path.GetTempPath(), "melvezo-tests", System.Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		Application.persistentDataPath = dir;
	}

	public static void Step(int frames = 1, float dt = Frame) {
		for(int i = 0; i < frames; i++) {
			PlayerLoop.Step(dt);
		}
	}
}
