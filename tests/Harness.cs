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

	public static void Reset() {
		GameSystem.Cleanup();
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
