// The start: does the engine's part and no more. It sets the Application values, creates the boot
// GameObject with LastExecution and InitialExecution, runs frames at the target frame rate, feeds the
// keys typed in its terminal to the stand-in's Input, and on Ctrl+C or end of input calls
// OnApplicationQuit and exits.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Melvezo;
using UnityEngine;

namespace Host {
	static class Program {
		// A terminal sends no key-up: a key stays down this long after its last press (or repeat).
		const double KeyHoldSeconds = 0.15;

		static readonly object keyLock = new object();
		static readonly Dictionary<KeyCode, double> keyUntil = new Dictionary<KeyCode, double>();
		static volatile bool quit;
		static readonly Stopwatch clock = Stopwatch.StartNew();

		static int Main(string[] args) {
			string bootstrapName = "LodeRunnerBootstrap";
			for(int i = 0; i < args.Length; ++i) {
				if(args[i] == "--bootstrap" && i + 1 < args.Length) {
					bootstrapName = args[++i];
				}
			}

			Application.productName = "Game";
			Application.dataPath = AppContext.BaseDirectory.TrimEnd('/');
			Application.persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melvezo", Application.productName);
			Directory.CreateDirectory(Application.persistentDataPath);

			Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit = true; };
			new Thread(ReadKeys) { IsBackground = true }.Start();

			// As in a scene: the object is inactive while its fields are set, so Awake sees BootstrapName.
			GameObject boot = new GameObject("InitialExecution");
			boot.SetActive(false);
			boot.AddComponent<LastExecution>();
			boot.AddComponent<InitialExecution>().BootstrapName = bootstrapName;
			boot.SetActive(true);

			double last = 0;
			while(!quit) {
				int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
				double now = clock.Elapsed.TotalSeconds;
				double wait = last + 1.0 / fps - now;
				if(wait > 0) {
					Thread.Sleep(TimeSpan.FromSeconds(wait));
					now = clock.Elapsed.TotalSeconds;
				}
				FeedKeys(now);
				PlayerLoop.Step((float)Math.Min(now - last, 0.1));
				last = now;
			}
			PlayerLoop.Quit();
			return 0;
		}

		static void FeedKeys(double now) {
			lock(keyLock) {
				List<KeyCode> released = new List<KeyCode>();
				foreach(var pair in keyUntil) {
					bool down = now < pair.Value;
					Input.SetKey(pair.Key, down);
					if(!down) {
						released.Add(pair.Key);
					}
				}
				foreach(KeyCode key in released) {
					keyUntil.Remove(key);
				}
			}
		}

		static void Press(KeyCode key) {
			lock(keyLock) {
				keyUntil[key] = clock.Elapsed.TotalSeconds + KeyHoldSeconds;
			}
		}

		static void ReadKeys() {
			try {
				if(Console.IsInputRedirected) {
					int c;
					while((c = Console.In.Read()) >= 0) {
						KeyCode key = FromChar((char)c);
						if(key != KeyCode.None) {
							Press(key);
						}
					}
				}
				else {
					while(true) {
						KeyCode key = FromConsoleKey(Console.ReadKey(true));
						if(key != KeyCode.None) {
							Press(key);
						}
					}
				}
			}
			catch(InvalidOperationException) {
			}
			quit = true;
		}

		static KeyCode FromConsoleKey(ConsoleKeyInfo info) {
			ConsoleKey k = info.Key;
			if(k >= ConsoleKey.A && k <= ConsoleKey.Z) {
				return KeyCode.A + (k - ConsoleKey.A);
			}
			if(k >= ConsoleKey.D0 && k <= ConsoleKey.D9) {
				return KeyCode.Alpha0 + (k - ConsoleKey.D0);
			}
			if(k >= ConsoleKey.F1 && k <= ConsoleKey.F12) {
				return KeyCode.F1 + (k - ConsoleKey.F1);
			}
			switch(k) {
			case ConsoleKey.LeftArrow:	return KeyCode.LeftArrow;
			case ConsoleKey.RightArrow:	return KeyCode.RightArrow;
			case ConsoleKey.UpArrow:	return KeyCode.UpArrow;
			case ConsoleKey.DownArrow:	return KeyCode.DownArrow;
			case ConsoleKey.Spacebar:	return KeyCode.Space;
			case ConsoleKey.Escape:		return KeyCode.Escape;
			case ConsoleKey.Enter:		return KeyCode.Return;
			case ConsoleKey.Pause:		return KeyCode.Break;
			}
			return KeyCode.None;
		}

		static KeyCode FromChar(char c) {
			c = char.ToUpperInvariant(c);
			if(c >= 'A' && c <= 'Z') {
				return KeyCode.A + (c - 'A');
			}
			if(c >= '0' && c <= '9') {
				return KeyCode.Alpha0 + (c - '0');
			}
			switch(c) {
			case ' ':	return KeyCode.Space;
			case '\n':	return KeyCode.Return;
			case '\x1b':	return KeyCode.Escape;
			}
			return KeyCode.None;
		}
	}
}
