/*
 * Turns logger entries into messages sent through GameSystem.Dispatch, so other handlers can
 * observe logging. One Log and one Exception message instance are reused for every entry, so the
 * next entry overwrites their fields and a handler must copy anything it keeps. Channel objects
 * are turned into strings once and cached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// GameSystem의 Dispatch로 로그 메시지를 출력함.
	/// </summary>
	public class MessageLogOutput : Logger.IOutput {
		[Serializable]
		public class Log : MessageBase {
			public LogSource Source;
			public LogLevel Level;
			public DateTime Timestamp;
			public string Channel;
			public string Message;
			public string StackTrace;
		}


		[Serializable]
		public class Exception : MessageBase {
			public LogSource Source;
			public DateTime Timestamp;
			public string Channel;
			public string Message;
			public string StackTrace;
		}


		private Dictionary<object, string> channelToString = new Dictionary<object, string>();
		private Log logMsg = new Log();
		private Exception exceptionMsg = new Exception();
		

		public MessageLogOutput() {
			// Maps the Null.Value channel to string.Empty in advance, so channel-less entries
			// never call ToString.
			channelToString.Add(Null.Value, string.Empty);
		}


		public static MessageLogOutput Register() {
			var output = new MessageLogOutput();
			GameSystem.Logger.AddOutput(output);
			return output;
		}


		void Logger.IOutput.Log(LogSource source, LogLevel level, DateTime ts, object channel, string message, string stacktrace) {
			logMsg.Source = source;
			logMsg.Level = level;
			logMsg.Timestamp = ts;
			logMsg.Channel = ToChannelString(channel);
			logMsg.Message = message;
			// Unity entries bring their own trace; for the others the trace defaults to null and
			// is built here.
			logMsg.StackTrace = stacktrace ?? GetStackTrace();

			GameSystem.Dispatch(logMsg);
		}


		public void LogException(LogSource source, DateTime ts, object channel, System.Exception e) {
			exceptionMsg.Source = source;
			exceptionMsg.Timestamp = ts;
			exceptionMsg.Channel = ToChannelString(channel);
			exceptionMsg.Message = e.Message;
			exceptionMsg.StackTrace = e.StackTrace;

			GameSystem.Dispatch(exceptionMsg);
		}


		public void Cleanup() {
		}


		private string ToChannelString(object channel) {
			// 이왕이면 실제 구현에 문자열 화가 필요한 채널은 채널 타입 쪽에 ToString()으로 구현해주는 걸 권장
			var result = channelToString.GetOrDefault(channel);
			// A null lookup means the channel is new; its ToString result is stored so later
			// entries on that channel skip the conversion.
			if (result == null) {
				result = channel.ToString();
				channelToString.Add(channel, result);
			}
			return result;
		}


		private string GetStackTrace() {
			System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace();

			string stackstr = trace.ToString();
			// Cuts the trace through the end of the first line that mentions Unity's Debug.Log, or
			// failing that Melvezo.DebugSystem, so it starts at the frame after it; with neither
			// marker, or when that line is last, the full trace is kept.
			int logOffset = stackstr.IndexOf("at UnityEngine.Debug.Log");
			if (logOffset == -1) logOffset = stackstr.IndexOf("at Melvezo.DebugSystem.");
			if (logOffset != -1) {
				logOffset = stackstr.IndexOf('\n', logOffset);
				if (logOffset != -1 && logOffset + 1 < stackstr.Length) {
					stackstr = stackstr.Substring(logOffset + 1);
				}
			}

			return stackstr;
		}
	}
}
