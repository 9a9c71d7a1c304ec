using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LodeRunner.Common;
using LodeRunner.Model;
using LodeRunner.Protocol;
using Melvezo;
using SilvervineServerEngine;
using StandInServer;
using Xunit;

/// <summary>
/// The stand-in game server, started in-process on a free loopback port, talked to by the client stand-in
/// (SilvervineServerEngine.Connection) with packets encoded as SSEModule encodes them.
/// </summary>
public class ServerTests : IDisposable {
	/// <summary>
	/// Collects the connection's reports for the test thread: login details or a handshake failure
	/// code, and each game message as its own copy in arrival order, so Send can dequeue one reply
	/// per request.
	/// </summary>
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

	/// <summary>
	/// protocol maps request types to packet ids, and serializer encodes their fields; Parse must
	/// run before any Serialize or Deserialize call.
	/// </summary>
	readonly LodeRunnerProtocol protocol = new LodeRunnerProtocol();
	readonly MessageSerializer serializer = new MessageSerializer();

	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own parsed serializer.
	/// </summary>
	public ServerTests() {
		serializer.Parse<LodeRunnerSerializeRoutine>();
	}

	/// <summary>
	/// Runs after each test, so an account signed in by one test cannot leak into the next test's
	/// Boot.
	/// </summary>
	public void Dispose() {
		NPA.NPAccount.SignedInForTests = null;
	}

	/// <summary>
	/// Runs the connection's IO on the test thread until done holds or 5000 ms pass, sleeping 2 ms
	/// per round; the final assert checks done again, so a timeout fails the test instead of
	/// returning quietly.
	/// </summary>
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
		// The server must echo MatchId; the check further down ties the reply to this request.
		req.MatchId = matchId;
		var ms = new MemoryStream();
		var w = new BinaryWriter(ms);
		w.Write(protocol.ToId(typeof(T)));
		Assert.True(serializer.Serialize(w, req));
		connection.EnqueueGameLogicMessageToServer(ms.ToArray());
		// Any message counts as the reply, which holds only while one request is in flight at a
		// time.
		Pump(connection, () => callback.Received.Count > 0);
		var r = new BinaryReader(new MemoryStream(callback.Received.Dequeue()));
		// The reply starts with the same packet id as the request, followed by the replied form of
		// the same type.
		Assert.Equal(protocol.ToId(typeof(T)), r.ReadInt32());
		var reply = (T)serializer.Deserialize(r, typeof(T));
		Assert.True(reply.IsReplying);
		Assert.Equal(matchId, reply.MatchId);
		return reply;
	}

	[Fact]
	public void ClientLogsInAndASlotMapMakesTheRoundTrip() {
		// Port 0 lets the operating system pick a free port; server.Port reads back the one it
		// chose for the endpoint.
		using (var server = new GameServer(0)) {
			server.Start();
			var login = new KeyValueLine();
			login["ProtocolVersion"] = LodeRunnerProtocol.VERSION;
			login["LoginKey"] = "device-1";
			login["Name"] = "Tester";
			var callback = new Callback();
			// LoginParameters carry the key-value login line first and the protocol's field
			// signatures second.
			var connection = new Connection(new ConnectionArgument {
				ServerEndpoint = "127.0.0.1:" + server.Port,
				GameName = LodeRunnerProtocol.GAMENAME,
				ConnectTimeoutMS = new[] { 2000 },
				LoginParameters = new List<string> { login.ToString(), protocol.FieldSignatures() },
			}, callback);
			try {
				connection.Start();
				// Stops on whichever callback fires first, so a refused handshake ends the wait
				// early and then fails the Assert.Null.
				Pump(connection, () => callback.LoginDetails != null || callback.Failed != null);
				Assert.Null(callback.Failed);
				// The first login detail is itself a key-value line holding the server's answer.
				var answer = new KeyValueLine(callback.LoginDetails[0]);
				Assert.False(string.IsNullOrEmpty(answer["UserId"]));
				Assert.False(string.IsNullOrEmpty(answer["ServerName"]));

				// Hash is set to fixed values so the downloaded copy can be compared field by
				// field.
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

				// Slot 4 was never uploaded, so the server answers with Success false.
				Assert.False(Send(connection, callback, new DownloadSlotReq { SlotNumber = 4 }, 3).Success);
			} finally {
				// Disposed in finally so a failed assert still closes the connection before the
				// server's using block ends.
				connection.Dispose();
			}
		}
	}

	// ---- the game's own modules against the stand-in server ------------------------------------
	// The game connects to ServerIp:29992 (ServerModule.DecideEndpoint fixes the port), so these tests use that port.

	const int GamePort = 29992;

	/// <summary>Boots the game as the start does, with the connection on in its config.</summary>
	static void Boot() {
		// The config keys are set after BootGame returns; the wait lets the start's own sign-in
		// attempt finish first, so the later LogIn begins from AuthStep.None.
		Harness.BootGame();
		GameSystem.Config["ConnectServer"] = "True";
		GameSystem.Config["ServerIp"] = "127.0.0.1";
		var toy = GameSystem.FindModule<ToyModule>();
		Harness.WaitUntil(() => toy.CurrentAuthStep == ToyModule.AuthStep.None, what: "the start's sign-in attempt");
	}

	/// <summary>Signs in as the given account (the stand-in's test switch) and waits for the game's server login.</summary>
	static ServerModule LogIn(string npsn) {
		// A static switch that stands in for the platform sign-in; the name is derived from npsn,
		// so "npsn-1" signs in as "Runner npsn-1".
		NPA.NPAccount.SignedInForTests = new NPA.NPAccount.SignedInAccount { Npsn = npsn, NpToken = "token", Name = "Runner " + npsn };
		Assert.True(GameSystem.FindModule<ToyModule>().Login());
		var server = GameSystem.FindModule<ServerModule>();
		var sse = GameSystem.FindModule<SSEModule>();
		// Both conditions are needed: the socket can be connected before the login reply sets
		// UserId.
		Harness.WaitUntil(() => sse.IsConnected && server.UserId != null, what: "server login");
		return server;
	}

	static ServerModule BootAndLogIn(string npsn) {
		Boot();
		return LogIn(npsn);
	}

	/// <summary>Sends a request as the game's code does and steps frames until its reply.</summary>
	static T Ask<T>(T req, object filter = null) where T : RequestBase {
		// The test reads results off the returned request, so the reply must be written into that
		// same object before the callback sets answered.
		bool answered = false;
		GameSystem.Request(req, r => answered = true, filter);
		Harness.WaitUntil(() => answered, what: "the reply to " + typeof(T).Name);
		return req;
	}

	/// <summary>A clearable map saved to a slot through the editor's storage, then uploaded.</summary>
	static UserMap UploadSlot(UserMapStorageModule storage, int slot, string title) {
		var map = new UserMap { Author = "Runner", Title = title, Width = 40, Height = 30, Data = "{\"Name\":\"" + title + "\"}", IsClearable = true };
		storage.SaveTo(slot, map);
		Assert.True(Ask(new UserMapStorageModule.UploadRequest { SlotNumber = slot }).Success);
		return map;
	}

	[Fact]
	public void SignedInGameLogsInToTheServer() {
		using(var server = new GameServer(GamePort)) {
			server.Start();
			ServerModule module = BootAndLogIn("npsn-1");
			Assert.Equal(GameServer.ServerName, module.ServerName);
			Assert.Equal(GameServer.ServerName, Storage.ServerName);
			Assert.False(string.IsNullOrEmpty(module.UserId));
		}
	}

	[Fact]
	public void WithoutSignInTheGameDoesNotLogIn() {
		using(var server = new GameServer(GamePort)) {
			server.Start();
			Boot();
			// SignedInForTests is still null here, so Login has no account; ten frames later the
			// SSE connection is still closed.
			GameSystem.FindModule<ServerModule>().Login();
			Harness.Step(10);
			Assert.True(GameSystem.FindModule<SSEModule>().IsClosed);
		}
	}

	[Fact]
	public void RefusedLoginIsLoggedAndLeavesTheConnectionClosed() {
		var logs = new List<string>();
		// The handler is attached only around the login and removed in finally, because the static
		// event would otherwise keep appending to this list in later tests.
		UnityEngine.Application.LogCallback onLog = (text, stack, type) => logs.Add(text);
		using(var server = new GameServer(GamePort)) {
			server.Start();
			Boot();
			var toy = GameSystem.FindModule<ToyModule>();
			// an account without an id: the server refuses a login without a LoginKey
			NPA.NPAccount.SignedInForTests = new NPA.NPAccount.SignedInAccount { Npsn = "", NpToken = "token", Name = "Runner" };
			UnityEngine.Application.logMessageReceived += onLog;
			try {
				Assert.True(toy.Login());
				Harness.WaitUntil(() => logs.Exists(l => l.StartsWith("Server login failed")), what: "the refusal");
			} finally {
				UnityEngine.Application.logMessageReceived -= onLog;
			}
			Assert.True(GameSystem.FindModule<SSEModule>().IsClosed);
			Assert.Null(GameSystem.FindModule<ServerModule>().UserId);
		}
	}

	[Fact]
	public void SlotMapUploadsListsDownloadsIntoEmptyStorageAndIsDeleted() {
		using(var server = new GameServer(GamePort)) {
			server.Start();
			BootAndLogIn("npsn-1");
			var storage = GameSystem.FindModule<UserMapStorageModule>();
			UserMap map = UploadSlot(storage, 3, "Slot_3_20240101120000");
			Assert.True(storage.LoadFrom(3).IsUploaded);

			// Clearing the local maps makes DownloadAll refill slot 3 from the server.
			Storage.UserMaps.Clear();
			Assert.True(Ask(new UserMapStorageModule.DownloadAllRequest()).Success);
			// ServerSlotStates is zero-based by slot minus one: index 1 is the empty slot 2 and
			// index 2 is the uploaded slot 3.
			Assert.True(storage.ServerSlotStates[1].IsEmpty);
			Assert.False(storage.ServerSlotStates[2].IsEmpty);
			Assert.Equal(map.Hash, storage.ServerSlotStates[2].UserMapHash);
			UserMap down = storage.LoadFrom(3);
			Assert.Equal(map.Data, down.Data);
			Assert.Equal(map.Hash, down.Hash);
			Assert.True(down.IsUploaded);

			Assert.True(Ask(new UserMapStorageModule.DeleteRequest { SlotNumber = 3 }).Success);
			// Deleting also removes the local copy, and the next DownloadAll shows index 2 empty
			// again.
			Assert.Null(storage.LoadFrom(3));
			Assert.True(Ask(new UserMapStorageModule.DownloadAllRequest()).Success);
			Assert.True(storage.ServerSlotStates[2].IsEmpty);
		}
	}

	[Fact]
	public void DailyAndRandomMapsComeBackAndALikeIsCounted() {
		using(var server = new GameServer(GamePort)) {
			server.Start();
			BootAndLogIn("npsn-1");
			var storage = GameSystem.FindModule<UserMapStorageModule>();
			UserMap map = UploadSlot(storage, 1, "Slot_1_20240101120000");

			var daily = Ask(new UserMapStorageModule.FetchDailyMapRequest());
			Assert.True(daily.Success);
			// The only uploaded map is slot 1, so the daily list holds exactly one map and the
			// random fetch returns the same UserMapId.
			UserMap played = Assert.Single(storage.DailyMap);
			Assert.Equal(map.Data, played.Data);
			var random = Ask(new UserMapStorageModule.FetchRandomMapRequest());
			Assert.True(random.Success);
			Assert.Equal(played.UserMapId, random.UserMap.UserMapId);
			Assert.Equal(map.Data, random.UserMap.Data);

			// Value 1 with IsCleared true is reported; the second daily fetch reads back LikeCount
			// 1 and ClearCount 1.
			Assert.True(Ask(new UserMapStorageModule.ReportPlayResultRequest { Usermap = played, Value = 1, IsCleared = true }).Success);
			Assert.True(Ask(new UserMapStorageModule.FetchDailyMapRequest()).Success);
			Assert.Equal(1, storage.DailyMap[0].LikeCount);
			Assert.Equal(1, storage.DailyMap[0].ClearCount);
		}
	}

	[Fact]
	public void ChampionshipPlayIsReportedAndItsRankFetched() {
		using(var server = new GameServer(GamePort)) {
			server.Start();
			ServerModule module = BootAndLogIn("npsn-1");
			// as StageClearWidget reports a best score of stage 1001 and fetches its rank
			Assert.True(Ask(new ReportChampionPlayReq { StageNumber = 1, Score = 4200, CharacterId = "Runner" }, SSEModule.TO_SERVER).Success);
			var rank = Ask(new FetchChampionRankReq { StageNumber = 1 }, SSEModule.TO_SERVER);
			Assert.True(rank.Success);
			ChampionRank mine = Assert.Single(rank.Ranks);
			Assert.Equal(module.UserId, mine.UserId);
			// With one player reporting, that player holds rank 1 with the reported 4200.
			Assert.Equal(1, mine.Rank);
			Assert.Equal(4200, mine.Score);

			// as ChampionshipStageList loads the ranks and keeps the player's record
			var ranks = Ask(new FetchChampionRanksReq { MaxStageNumber = 1 }, SSEModule.TO_SERVER);
			Assert.True(ranks.Success);
			// Storing the fetched ranks and then merging them is what writes 4200 into the local
			// record for stage 1001.
			Storage.ChampionRanks = ranks.Ranks;
			Storage.UpdateLocalChampionshipRecord();
			var record = Storage.GetStageRecord(DB.FindStage(1001).TileMap);
			Assert.Equal(4200, record.BestScore);
		}
	}

	[Fact]
	public void ProgressSyncsUpFromOneDeviceAndDownToAnother() {
		using(var server = new GameServer(GamePort)) {
			server.Start();
			BootAndLogIn("npsn-1");
			// as Annals syncs after a clear
			Storage.NormalStageReached = 12;
			var up = Ask(new SyncGameProgressReq { Progress = Storage.GetProgress() }, SSEModule.TO_SERVER);
			Assert.True(up.Success);
			Assert.Equal(12, up.Progress.NormalStageReached);

			// a fresh device of the same account: the title syncs after sign-in and merges the server's progress
			Boot();
			Assert.NotEqual(12, Storage.NormalStageReached);
			LogIn("npsn-1");
			// The sync is not requested here: logging in starts the title's progress sync, which
			// must pull 12 down.
			Harness.WaitUntil(() => Storage.NormalStageReached == 12, what: "the title's progress sync");
		}
	}

}
