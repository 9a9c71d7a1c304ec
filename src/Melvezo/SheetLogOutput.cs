using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// 로그를 구글 스프레드시트로 보내는 로그 출력 객체. 충돌 리포팅이 필요한 게임의 경우 무조건 필수적임.
	/// </summary>
	public class SheetLogOutput : Logger.IOutput {
		/// <summary>
		/// 로그 전송 동작의 단일 스케줄링 최대 당 로그 수
		/// </summary>
		public const int LOG_PACK_MAX = 10;
		
		
		private struct LogEntry {
			public LogLevel Level;
			public string Log;
		}
		

		public string Url;		// 스프레드시트 주소
		public string Id;       // 현재 세션의 고유 ID

		public int UrlEncodedThreshold = 1024;		// 최대 m0(스택 트레이스)까지 가면 800자가 넘어갈 수 있습니다. 현재는 구글 어플리케이션 접근 제한으로 로그가 유실 될 수 있는데, 이를 위해 트래픽수를 줄임.
		private System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
		private Queue<LogEntry> logs = new Queue<LogEntry>(128);
		private Chore processChore;


		/// <summary>
		/// 구글 스프레드시트 url 제공은 필수. 세션 Id는 겹치지 않도록 신경 쓸 것. null일 경우 SystemInfo.deviceUniqueIdentifier로 설정.
		/// </summary>
		public SheetLogOutput(string url, string id) {
			Url = url;
			Id = id ?? SystemInfo.deviceUniqueIdentifier;
		}


		/// <summary>
		/// 구글 스프레드시트 url 제공은 선택. 세션 Id는 겹치지 않도록 신경 쓸 것. null일 경우 SystemInfo.deviceUniqueIdentifier로 설정.
		/// </summary>
		public static SheetLogOutput Register(string url, string id = null) {
			var output = new SheetLogOutput(url, id);
			GameSystem.Logger.AddOutput(output);
			return output;
		}


		void Logger.IOutput.Log(LogSource source, LogLevel level, DateTime ts, object channel, string message, string stacktrace) {
			LogEntry log;
           	log.Level = level;
			// Stack traces are attached only for Warning and above to keep request URLs short.
			log.Log = (level >= LogLevel.Warning) ? message + "\r\n" + stacktrace : message;
			logs.Enqueue(log);

			// One coroutine drains the queue for the whole lifetime; later logs only enqueue.
			if (processChore == null) {
				processChore = Chore.Execute(ProcessChore);
			}
		}


		public void LogException(LogSource source, DateTime ts, object channel, Exception e) {
			LogEntry log;
			log.Level = LogLevel.Critical;
			log.Log = e.ToString();
			logs.Enqueue(log);
			
			if (processChore == null) {
				processChore = Chore.Execute(ProcessChore);
			}
		}


		public void Cleanup() {
			// Clears pending logs; the send coroutine stops, so new logs after this only queue
			// unless processChore is reset.
			processChore.SafeCancel();
			logs.Clear();
		}


		private IEnumerator ProcessChore() {
			while (true) {
				while (logs.Count > 0) {
					sb.Length = 0;
					sb.Append(Url);
					sb.Append("?id=");
					sb.Append(Id);

					// Packs up to LOG_PACK_MAX entries into one GET request; param names are
					// indexed l0..l9 and m0..m9.
					int count = Mathf.Min(logs.Count, LOG_PACK_MAX);
					for (int i = 0; i < count; i++) {
						LogEntry p = logs.Dequeue();
						sb.Append("&l");
						sb.Append(i);
						sb.Append('=');
						sb.Append(p.Level);
						sb.Append("&m");
						sb.Append(i);
						sb.Append('=');
						sb.Append(Uri.EscapeDataString(p.Log));

						// The check runs after appending, so one request may exceed the threshold
						// by a whole entry; remaining entries go in the next request.
						if (sb.Length > UrlEncodedThreshold) break;		// 기준치를 넘겼다면 강제로 최대 개수가 되기 전 전송합니다.
					}

					string finalAddress = sb.ToString();
					var req = new BestHTTP.HTTPRequest(new Uri(finalAddress));
					// Requests are sent one at a time, each waiting for the previous response; a
					// failed request drops its entries.
					yield return WaitFor.Http(req);
				}

				// Yielding each frame keeps the idle loop from spinning forever inside a single
				// frame.
				yield return null;  // 큐가 비어있을 경우 항상 각 프레임에서 루프를 한번씩 건너뛰어야 함.
			}
		}
	}
}
