/*
 * Writes logger entries to the Unity console by level, with Error and Critical both going to
 * Debug.LogError and exceptions to Debug.LogException; channel, timestamp and stack trace are not
 * used. Skipping Unity-sourced entries keeps console messages that reached the logger through its
 * callback from being logged a second time.
 */
using System;

using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// Log의 소스가 LogSource.Unity이면 무시함. 그 외에는 Unity 콘솔로 출력함.
	/// </summary>
	public class UnityLogOutput : Logger.IOutput {
		public UnityLogOutput() {

		}


		public static UnityLogOutput Register() {
			var output = new UnityLogOutput();
			GameSystem.Logger.AddOutput(output);
			return output;
		}


		public void Log(LogSource source, LogLevel level, DateTime ts, object channel, string message, string stacktrace) {
			if (source == LogSource.Unity) return;

			switch (level) {
				case LogLevel.Info:
				Debug.Log(message);
				break;

				case LogLevel.Warning:
				Debug.LogWarning(message);
				break;

				case LogLevel.Error:
				Debug.LogError(message);
				break;

				case LogLevel.Critical:
				Debug.LogError(message);
				break;
			}
		}


		public void LogException(LogSource source, DateTime ts, object channel, Exception e) {
			if (source == LogSource.Unity) return;
			Debug.LogException(e);
		}


		public void Cleanup() {
		}


		/// <summary>
		/// Empty; it does no work.
		/// </summary>
		public void BuildError(string message, string path, int line, int column) {
		}
	}
}
