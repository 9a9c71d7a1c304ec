using System;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// 최근에 발생한 로그를 일정 수 까지만 메모리에 저장하늠 로그 아웃풋.
	/// </summary>
	public class StorageLogOutput : Logger.IOutput {
		public readonly int Capacity;


		/// <summary>
		/// Logs and Stacktraces are appended in step for Log, so index i in each refers to the same
		/// entry.
		/// </summary>
		public Lines<string> Logs;
		public Lines<string> Stacktraces;
		
		
		/// <summary>
		/// capacity_의 수만큼 로그를 보관합니다.
		/// </summary>
		public StorageLogOutput(int capacity_) {
			Capacity = capacity_;
			Logs = new Lines<string>(capacity_);
			Stacktraces = new Lines<string>(capacity_);
		}


		/// <summary>
		/// 로깅 출력을 받는 아웃풋을 등록합니다.
		/// </summary>
		/// <param name="capacity">최대로 쌓이는 양</param>
		public static StorageLogOutput Register(int capacity = 200) {
			var output = new StorageLogOutput(capacity);
			GameSystem.Logger.AddOutput(output);
			return output;
		}


		public void Log(LogSource source, LogLevel level, DateTime ts, object channel, string message, string stacktrace) {
			Logs.Append(message);
			Stacktraces.Append(stacktrace);
		}


		public void LogException(LogSource source, DateTime ts, object channel, Exception e) {
			Logs.Append(e.Message);
			Stacktraces.Append(e.StackTrace);

			// Exception trace lines are also appended to Logs only, so after an exception the two
			// collections are no longer aligned by index.
			var lines = (e.StackTrace ?? string.Empty).Split(Separator.LINE_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < lines.Length; i++) {
				Logs.Append(lines[i]);
			}
		}
		


		/// <summary>
		/// Only Logs is cleared; Stacktraces keeps its contents.
		/// </summary>
		public void Cleanup() {
			Logs.Clear();
		}
	}
}
