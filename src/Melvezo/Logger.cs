/*
 * Sends each entry to every registered IOutput under one lock, after dropping entries below
 * OutputLevel and entries whose channel is blocked. Initialize hooks Unity's threaded log callback
 * so Unity messages enter the same path tagged LogSource.Unity, and Cleanup unhooks it after
 * cleaning up and removing all outputs. The many overloads format text with string.Format and
 * funnel into the two Log methods that take a LogSource, using Null.Value as the channel when none
 * is given. With the threaded callback and public log methods, entries may arrive from any thread,
 * which is why all output access is locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Melvezo {

	/// <summary>
	/// <para>강력한 기능을 지원하는 로거입니다.</para>
	/// <para>로깅 터미널 레벨과 출력 레벨을 별도로 구분하는 대신, 필터링 기능을 제공합니다.</para>
	/// <para>실제 작업은 로그를 플랫폼 별로 관리하는 IOutput에게 맡겨집니다.</para>
	/// </summary>
	public class Logger {


		/// <summary>
		/// Implementations are called while the logger's lock is held, so one output never receives
		/// two calls at once from this logger.
		/// </summary>
		public interface IOutput {
			void Log(LogSource source, LogLevel level, DateTime ts, object channel, string message, string stacktrace);
			void LogException(LogSource source, DateTime ts, object channel, Exception e);
			void Cleanup();
		}


		/// <summary>
		/// 이 레벨 미만은 버립니다.
		/// </summary>
		public LogLevel OutputLevel;
		/// <summary>
		/// Maps a channel to its blocked flag; lookups use GetOrDefault, so a channel never
		/// configured reads as the bool default, false.
		/// </summary>
		public Dictionary<object, bool> ChannelToBlock = new Dictionary<object, bool>();
		private List<IOutput> outputs = new List<IOutput>();
		/// <summary>
		/// Serializes access to outputs and ChannelToBlock within this class's methods.
		/// </summary>
		private object lockObj = new object();

		
		public bool IsInitialized {
			get;
			private set;
		}
		
		
		public void Initialize() {
			// Repeat calls return early so the callback is subscribed at most once.
			if (IsInitialized) return;
			Application.logMessageReceivedThreaded += UnityLogCallback;
			IsInitialized = true;
		}


		public void Cleanup() {
			if (!IsInitialized) return;
			// Teardown runs under the lock so no entry is being delivered while outputs are
			// cleaned up and removed.
			lock (lockObj) {
				for (int i = 0; i < outputs.Count; i++) {
					outputs[i].Cleanup();
				}
				outputs.Clear();
				Application.logMessageReceivedThreaded -= UnityLogCallback;
				IsInitialized = false;
			}
		}


		#region Log/Dispatch Method

		/// <summary>기본 채널("")로 로그를 출력합니다.</summary>
		public void Log(string log) {
			// Overloads without a channel log from LogSource.DebugSystem on the Null.Value
			// channel; the Warning, Error and Critical families repeat this pattern with their own
			// level.
			Log(LogSource.DebugSystem, LogLevel.Info, Null.Value, log);
		}

		/// <summary>기본 채널("")로 로그를 출력합니다.</summary>
		public void Log(string log, object p1) {
			// Formatting happens here, before the level and channel checks, so a filtered entry
			// still pays for string.Format.
			Log(LogSource.DebugSystem, LogLevel.Info, Null.Value, string.Format(log, p1));
		}

		/// <summary>기본 채널("")로 로그를 출력합니다.</summary>
		public void Log(string log, object p1, object p2) {
			Log(LogSource.DebugSystem, LogLevel.Info, Null.Value, string.Format(log, p1, p2));
		}

		/// <summary>기본 채널("")로 로그를 출력합니다.</summary>
		public void Log(string log, params object[] p) {
			Log(LogSource.DebugSystem, LogLevel.Info, Null.Value, string.Format(log, p));
		}


		/// <summary>
		/// Any object can serve as channel; it is the key into ChannelToBlock, so the channel
		/// type's equality decides which block setting applies.
		/// </summary>
		public void Log(object channel, string log) {
			Log(LogSource.DebugSystem, LogLevel.Info, channel, log);
		}
		
		public void Log(object channel, string log, object p1) {
			Log(LogSource.DebugSystem, LogLevel.Info, channel, string.Format(log, p1));
		}
		
		public void Log(object channel, string log, object p1, object p2) {
			Log(LogSource.DebugSystem, LogLevel.Info, channel, string.Format(log, p1, p2));
		}
		
		public void Log(object channel, string log, params object[] p) {
			Log(LogSource.DebugSystem, LogLevel.Info, channel, string.Format(log, p));
		}
		
		public void LogWarning(string log) {
			Log(LogSource.DebugSystem, LogLevel.Warning, Null.Value, log);
		}
		
		public void LogWarning(string log, object p1) {
			Log(LogSource.DebugSystem, LogLevel.Warning, Null.Value, string.Format(log, p1));
		}
		
		public void LogWarning(string log, object p1, object p2) {
			Log(LogSource.DebugSystem, LogLevel.Warning, Null.Value, string.Format(log, p1, p2));
		}
		
		public void LogWarning(string log, params object[] p) {
			Log(LogSource.DebugSystem, LogLevel.Warning, Null.Value, string.Format(log, p));
		}
		
		public void LogWarning(object channel, string log) {
			Log(LogSource.DebugSystem, LogLevel.Warning, channel, log);
		}
		
		public void LogWarning(object channel, string log, object p1) {
			Log(LogSource.DebugSystem, LogLevel.Warning, channel, string.Format(log, p1));
		}
		
		public void LogWarning(object channel, string log, object p1, object p2) {
			Log(LogSource.DebugSystem, LogLevel.Warning, channel, string.Format(log, p1, p2));
		}
		
		public void LogWarning(object channel, string log, params object[] p) {
			Log(LogSource.DebugSystem, LogLevel.Warning, channel, string.Format(log, p));
		}
		
		public void LogError(string log) {
			Log(LogSource.DebugSystem, LogLevel.Error, Null.Value, log);
		}
		
		public void LogError(string log, object p1) {
			Log(LogSource.DebugSystem, LogLevel.Error, Null.Value, string.Format(log, p1));
		}
		
		public void LogError(string log, object p1, object p2) {
			Log(LogSource.DebugSystem, LogLevel.Error, Null.Value, string.Format(log, p1, p2));
		}
		
		public void LogError(string log, params object[] p) {
			Log(LogSource.DebugSystem, LogLevel.Error, Null.Value, string.Format(log, p));
		}
		
		public void LogError(object channel, string log) {
			Log(LogSource.DebugSystem, LogLevel.Error, channel, log);
		}
		
		public void LogError(object channel, string log, object p1) {
			Log(LogSource.DebugSystem, LogLevel.Error, channel, string.Format(log, p1));
		}
		
		public void LogError(object channel, string log, object p1, object p2) {
			Log(LogSource.DebugSystem, LogLevel.Error, channel, string.Format(log, p1, p2));
		}
		
		public void LogError(object channel, string log, params object[] p) {
			Log(LogSource.DebugSystem, LogLevel.Error, channel, string.Format(log, p));
		}
		
		public void LogCritical(string log) {
			Log(LogSource.DebugSystem, LogLevel.Critical, Null.Value, log);
		}
		
		public void LogCritical(string log, object p1) {
			Log(LogSource.DebugSystem, LogLevel.Critical, Null.Value, string.Format(log, p1));
		}
		
		public void LogCritical(string log, object p1, object p2) {
			Log(LogSource.DebugSystem, LogLevel.Critical, Null.Value, string.Format(log, p1, p2));
		}
		
		public void LogCritical(string log, params object[] p) {
			Log(LogSource.DebugSystem, LogLevel.Critical, Null.Value, string.Format(log, p));
		}
		
		public void LogCritical(object channel, string log) {
			Log(LogSource.DebugSystem, LogLevel.Critical, channel, log);
		}
		
		public void LogCritical(object channel, string log, object p1) {
			Log(LogSource.DebugSystem, LogLevel.Critical, channel, string.Format(log, p1));
		}
		
		public void LogCritical(object channel, string log, object p1, object p2) {
			Log(LogSource.DebugSystem, LogLevel.Critical, channel, string.Format(log, p1, p2));
		}
		
		public void LogCritical(object channel, string log, params object[] p) {
			Log(LogSource.DebugSystem, LogLevel.Critical, channel, string.Format(log, p));
		}
		
		/// <summary>
		/// Exceptions carry no level, so OutputLevel never filters them; only channel blocking
		/// applies.
		/// </summary>
		public void LogException(Exception e) {
			Log(LogSource.DebugSystem, Null.Value, e);
		}
		
		public void LogException(object channel, Exception e) {
			Log(LogSource.DebugSystem, channel, e);
		}


		/// <summary>
		/// 명시적인 입력 소스를 지정해야 하는 경우 호출해 주십시오.
		/// </summary>
		public void Log(LogSource source, LogLevel level, object channel, string log, string stacktrace = null) {
			// times는 lock 이전에 캡처합니다. 출력이 늦는다고 해도, 로그 상의 시간 간격은 조작되어서는 안됩니다.
			var now = DateTime.Now;

			lock (lockObj) {
				// Compared by the enum's underlying values; an entry below OutputLevel reaches no
				// output.
				if (level < OutputLevel) return;
				// A channel set to true through ConfigureChannel is silenced for every output.
				if (ChannelToBlock.GetOrDefault(channel)) return;

				for (int i = 0; i < outputs.Count; i++) {
					// Outputs run in the order they were added, each inside the lock, so a slow
					// output holds up other threads that log; Monitor is reentrant, so an output
					// calling back into Log on the same thread does not block itself.
					outputs[i].Log(source, level, now, channel, log, stacktrace);
				}
			}
		}
		
		/// <summary>
		/// 명시적인 입력 소스를 지정해야 하는 경우 호출해 주십시오.
		/// </summary>
		public void Log(LogSource source, object channel, Exception e) {
			// times는 lock 이전에 캡처합니다. 출력이 늦는다고 해도, 로그 상의 시간 간격은 조작되어서는 안됩니다.
			var now = DateTime.Now;

			lock (lockObj) {
				if (ChannelToBlock.GetOrDefault(channel)) return;

				for (int i = 0; i < outputs.Count; i++) {
					outputs[i].LogException(source, now, channel, e);
				}
			}
		}
		#endregion Log/Dispatch Method

		/// <summary>
		/// <para>로거 황실요!</para>
		/// <para>여러개의 아웃풋으로 동시에 출력할 수 있습니다. 또한 이 아웃풋들은 IOutput할 수만 있으면 뭐든지 가능합니다. FileOutput, MelvezoConsoleOutput, TextMeshOutput 같은거 가능</para>
		/// </summary>
		public void AddOutput(Logger.IOutput output) {
			lock (lockObj) {
				// Nothing prevents adding the same output twice, which would then receive every
				// entry twice.
				outputs.Add(output);
			}
		}


		/// <summary>
		/// 로거에 달아준 아웃풋을 제거합니다.
		/// </summary>
		/// <param name="output">제거할 Output 객체</param>
		/// <returns>성공 여부를 반환합니다.</returns>
		public bool RemoveOutput(Logger.IOutput output) {
			lock (lockObj) {
				// Removes only the first occurrence and does not call the output's Cleanup.
				return outputs.Remove(output);
			}
		}



		/// <summary>
		/// 로거가 가지고 있는 아웃풋을 타입을 비교해서 알아냅니다.
		/// </summary>
		/// <typeparam name="T">찾을 인스턴스 타입</typeparam>
		/// <returns>찾어낸 인스턴스를 반환합니다. 없으면 null 반환.</returns>
		public T FindOutput<T>() where T : class {
			// Returns the first output in addition order that is a T, so asking for a base or
			// interface type finds the earliest compatible output.
			lock (lockObj) {
				for (int i = 0; i < outputs.Count; i++) {
					T type = outputs[i] as T;
					if (type != null) {
						return type;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// 채널의 로그 차단 설정을 변경합니다.
		/// </summary>
		public void ConfigureChannel(object channel, bool block) {
			lock (lockObj) {
				// Null is stored as Null.Value, the key the channel-less overloads log under, so
				// ConfigureChannel(null, true) blocks them.
				ChannelToBlock.AddOrUpdate(channel ?? Null.Value, block);
			}
		}

		/// <summary>
		/// Any level other than Info, Warning or Error, Critical included, maps to 'C'.
		/// </summary>
		public static char LevelToChar(LogLevel level) {
			switch (level) {
				case LogLevel.Info: return 'L';
				case LogLevel.Warning: return 'W';
				case LogLevel.Error: return 'E';
				default: return 'C';
			}
		}


		/// <summary>
		/// Assert is treated as Error, and Exception or any unlisted type as Critical; Unity's own
		/// stack trace is forwarded. Tagging these entries LogSource.Unity lets outputs such as
		/// UnityLogOutput skip them instead of writing them back into the console.
		/// </summary>
		private void UnityLogCallback(string condition, string stacktrace, LogType type) {
			switch (type) {
				case LogType.Error:
				case LogType.Assert:
				Log(LogSource.Unity, LogLevel.Error, Null.Value, condition, stacktrace);
				break;

				case LogType.Warning:
				Log(LogSource.Unity, LogLevel.Warning, Null.Value, condition, stacktrace);
				break;

				case LogType.Log:
				Log(LogSource.Unity, LogLevel.Info, Null.Value, condition, stacktrace);
				break;

				case LogType.Exception:
				default:
				Log(LogSource.Unity, LogLevel.Critical, Null.Value, condition, stacktrace);
				break;
			}
		}
	}
}
