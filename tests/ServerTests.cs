using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LodeRunner.Common;
using LodeRunner.Protocol;
using Melvezo;
using SilvervineServerEngine;
using StandInServer;
using Xunit;

/// <summary>
/// The stand-in game server, started in-process on a free loopback port, talked to by the client stand-in
/// (SilvervineServerEngine.Connection) with packets encoded as SSEModule encodes them.
/// </summary>
public class ServerTests {
	class Callback : IConnectionCallback {
		public List<string> LoginDetails;
		public HandshakeResultCode? Failed;
		public readonly Queue<byte[]> Received = new Queue<byte[]>();
		public void DebugLog(SilvervineServerEngine.LogLevel lv, string msg) { }
		public void HandshakeFailed(HandshakeResultCode code) { Failed = code; }
		public void LoginCompleted(long sessionId, List<string> details) { LoginDetails = details; }
		public void ReceivedGameLogicMessageFromServer(ArraySegment<byte> data) { Received.Enqueue(data.ToArray()); }
		public void KickedByServer(KickReason reason, List<string> details) { }
		public void SessionRepairStarted() { }
		public void SessionRepairSucceeded() { }
		public void SessionRepairFailed(HandshakeResultCode code) { }
	}

	readonly LodeRunnerProtocol protocol = new LodeRunnerProtocol();
	readonly MessageSerializer serializer = new MessageSerializer();

	public ServerTests() {
		serializer.Parse<LodeRunnerSerializeRoutine>();
	}

	static void Pump(Connection connection, Func<bool> done) {
		var watch = Stopwatch.StartNew();
		while (!done() && watch.ElapsedMilliseconds < 5000) {
			connection.PerformIO();
			Thread.Sleep(2);
		}
		Assert.True(done(), "no answer within 5 s");
	}

	// As SSEModule sends a request: packet id, then the full form without filter.
	T Send<T>(Connection connection, Callback callback, T req, int matchId) where T : ChannelRequestBase {
		req.MatchId = matchId;
		var ms = new MemoryStream();
		var w = new BinaryWriter(ms);
		w.Write(protocol.ToId(typeof(T)));
		Assert.True(serializer.Serialize(w, req));
		connection.EnqueueGameLogicMessageToServer(ms.ToArray());
		Pump(connection, () => callback.Received.Count > 0);
		var r = new BinaryReader(new MemoryStream(callback.Received.Dequeue()));
		Assert.Equal(protocol.ToId(typeof(T)), r.ReadInt32());
		var reply = (T)serializer.Deserialize(r, typeof(T));
		Assert.True(reply.IsReplying);
		Assert.Equal(matchId, reply.MatchId);
		return reply;
	}

	[Fact]
	public void ClientLogsInAndASlotMapMakesTheRoundTrip() {
		using (var server = new GameServer(0)) {
			server.Start();
			var login = new KeyValueLine();
			login["ProtocolVersion"] = LodeRunnerProtocol.VERSION;
			login["LoginKey"] = "device-1";
			login["Name"] = "Tester";
			var callback = new Callback();
			var connection = new Connection(new ConnectionArgument {
				ServerEndpoint = "127.0.0.1:" + server.Port,
				GameName = LodeRunnerProtocol.GAMENAME,
				ConnectTimeoutMS = new[] { 2000 },
				LoginParameters = new List<string> { login.ToString(), protocol.FieldSignatures() },
			}, callback);
			try {
				connection.Start();
				Pump(connection, () => callback.LoginDetails != null || callback.Failed != null);
				Assert.Null(callback.Failed);
				var answer = new KeyValueLine(callback.LoginDetails[0]);
				Assert.False(string.IsNullOrEmpty(answer["UserId"]));
				Assert.False(string.IsNullOrEmpty(answer["ServerName"]));

				var map = new UserMap {
					Author = "Tester", Title = "Slot_3_20240101120000", Width = 40, Height = 30,
					Data = "{\"Name\":\"UserStage_3\"}", IsClearable = true, Hash = new HashValue128 { Lo = 11, Hi = 22 },
				};
				Assert.True(Send(connection, callback, new UploadSlotReq { SlotNumber = 3, Map = map }, 1).Success);

				var down = Send(connection, callback, new DownloadSlotReq { SlotNumber = 3 }, 2);
				Assert.True(down.Success);
				Assert.Equal(map.Data, down.Map.Data);
				Assert.Equal(map.Title, down.Map.Title);
				Assert.Equal(map.Hash, down.Map.Hash);
				Assert.True(down.Map.IsUploaded);
				Assert.NotEqual(0L, down.Map.UserMapId);

				Assert.False(Send(connection, callback, new DownloadSlotReq { SlotNumber = 4 }, 3).Success);
			} finally {
				connection.Dispose();
			}
		}
	}
}
