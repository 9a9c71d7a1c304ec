/*
 * Tests networking, download, DLC, serialization, GIF encoding and input modules against real
 * local endpoints. An in-process HttpListener serves byte arrays by path, and a TcpListener plays
 * the editor's end of the command channel. The editor-channel tests share one path:
 * OpenEditorClient starts the framework and connects; the server reads the client's Version frame
 * and answers; only then does the client report IsConnected. Every wait on framework progress goes
 * through Harness.WaitUntil with a condition and a description. A small GIF decoder at the end
 * lets the encoder's output be compared pixel by pixel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LodeRunner.Common;
using LodeRunner.Protocol;
using Melvezo;
using Moments.Encoder;
using UnityEngine;
using Xunit;

public class NetworkTests {
	// ---- helpers ---------------------------------------------------------------------------

	static int FreePort() {
		// Binding port 0 lets the OS choose an unused port, which is read back before the listener
		// is released.
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	/// <summary>
	/// A plain HTTP file server on 127.0.0.1 (GET and HEAD, with Last-Modified and Content-Length).
	/// </summary>
	sealed class FileServer : IDisposable {
		/// <summary>
		/// Keys are request AbsolutePath values, such as /files/data.bin; any other path gets a
		/// 404.
		/// </summary>
		public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
		/// <summary>
		/// Sent as Last-Modified for every found file. The download test expects the local copy's
		/// write time to equal it.
		/// </summary>
		public readonly DateTime Modified = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
		/// <summary>
		/// Holds each request as method plus path. Access is locked because Serve runs on its own
		/// thread while the tests call Count.
		/// </summary>
		public readonly List<string> Log = new List<string>();
		public readonly string Url;
		readonly HttpListener listener = new HttpListener();

		public FileServer() {
			// HttpListener prefixes must end with a slash, which the URL already has.
			Url = "http://127.0.0.1:" + FreePort() + "/";
			listener.Prefixes.Add(Url);
			listener.Start();
			// Serving runs on a background thread. The loop ends when GetContext throws after
			// Dispose closes the listener.
			new Thread(Serve) { IsBackground = true }.Start();
		}

		void Serve() {
			while(true) {
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); } catch { return; }
				string path = ctx.Request.Url.AbsolutePath;
				lock(Log) { Log.Add(ctx.Request.HttpMethod + " " + path); }
				byte[] data;
				var res = ctx.Response;
				// Found files get Last-Modified and Content-Length. A HEAD request gets those
				// headers without the body, which is all the cache check needs.
				if(Files.TryGetValue(path, out data)) {
					res.Headers.Add("Last-Modified", Modified.ToString("R"));
					res.ContentLength64 = data.Length;
					if(ctx.Request.HttpMethod != "HEAD") {
						res.OutputStream.Write(data, 0, data.Length);
					}
				} else {
					res.StatusCode = 404;
				}
				// Each response is closed, so the client sees the request end.
				res.Close();
			}
		}

		public int Count(string entry) { lock(Log) { return Log.Count(e => e == entry); } }

		public void Dispose() { listener.Close(); }
	}

	/// <summary>
	/// Collects download progress as [done, total] pairs, channel and input messages filtered by
	/// each Handler's key, and runs of the Greet dev command.
	/// </summary>
	class Recorder : Module {
		public readonly List<MessageCore> Messages = new List<MessageCore>();
		public readonly List<string> Commands = new List<string>();
		public readonly List<int[]> Progress = new List<int[]>();
		[Handler] void On(HttpModule.DownloadProgress msg) { Progress.Add(new[] { msg.DownloadedSize, msg.TotalSize }); }
		[Handler("EditorCommandServer")] void On(ChannelMaster.Unregistered msg) { Messages.Add(msg); }
		[Handler("EditorCommandServer")] void On(TcpChannelConnector.Connected msg) { Messages.Add(msg); }
		[Handler("EditorCommandServer")] void On(ChannelGate.Activated msg) { Messages.Add(msg); }
		[Handler(KeyCode.Space)] void On(InputModule.KeyDowned msg) { Messages.Add(msg); }
		[Handler(KeyCode.Space)] void On(InputModule.KeyUpped msg) { Messages.Add(msg); }
		[DevCommand("Test")] void Greet(int times) { Commands.Add("Greet " + times); }
		public int Count<T>() { return Messages.OfType<T>().Count(); }
	}

	// ---- editor command channel (TCP) ----------------------------------------------------------

	/// <summary>
	/// The editor's end of the command channel: a TCP listener on the port the bootstrap opens
	/// (54321, fixed in code with no config key), speaking TcpChannel framing.
	/// </summary>
	sealed class EditorServer : IDisposable {
		public readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 54321);
		public readonly EditorCommandProtocol Protocol = new EditorCommandProtocol();
		public TcpClient Client;
		public NetworkStream Stream;

		/// <summary>
		/// Listening starts in the constructor, so the client's connect finds the port open.
		/// </summary>
		public EditorServer() { Listener.Start(); }

		/// <summary>
		/// Waits for a pending connection before accepting, so AcceptTcpClient does not block.
		/// Reads on the stream then time out after 5000 ms.
		/// </summary>
		public void Accept() {
			Harness.WaitUntil(() => Listener.Pending(), what: "the client to connect");
			Client = Listener.AcceptTcpClient();
			Stream = Client.GetStream();
			Stream.ReadTimeout = 5000;
		}

		/// <summary>
		/// The next frame's message, or null for the close signal.
		/// </summary>
		public MessageCore Read() {
			// A frame is a 4-byte length in BitConverter's byte order followed by that many body
			// bytes. A length of -1 is the close signal.
			int length = BitConverter.ToInt32(ReadBytes(4), 0);
			if(length == -1) {
				return null;
			}
			byte[] body = ReadBytes(length);
			// The body is copied into a Packet of exactly the body's length before the protocol
			// turns it into a message.
			var packet = new Packet(length);
			packet.Writer.Write(body);
			packet.SetLength(length);
			return Protocol.ToMessage(packet);
		}

		/// <summary>
		/// Mirrors Read: the packet length as a 4-byte prefix, then only Length bytes of the
		/// packet's buffer.
		/// </summary>
		public void Write(MessageCore msg) {
			Packet packet = Protocol.ToPacket(msg);
			Stream.Write(BitConverter.GetBytes((int)packet.Length), 0, 4);
			Stream.Write(packet.Buffer, 0, (int)packet.Length);
		}

		/// <summary>
		/// A single Read may return fewer bytes than asked, so this loops until n bytes arrive,
		/// waiting for the socket to be readable before each Read. A Read of zero bytes means the
		/// peer closed and becomes EndOfStreamException.
		/// </summary>
		byte[] ReadBytes(int n) {
			var buf = new byte[n];
			for(int got = 0; got < n;) {
				Harness.WaitUntil(() => Client.Client.Poll(0, SelectMode.SelectRead), what: "data from the client");
				int r = Stream.Read(buf, got, n - got);
				if(r == 0) {
					throw new EndOfStreamException();
				}
				got += r;
			}
			return buf;
		}

		public void Dispose() {
			if(Client != null) {
				Client.Close();
			}
			Listener.Stop();
		}
	}

	/// <summary>
	/// Starts the framework as LodeRunnerBootstrap does for the editor command client: the default
	/// serializer, BuildHostIP from config, the client registered and opened on 54321.
	/// </summary>
	static EditorCommandClient OpenEditorClient(EditorServer server, Recorder rec) {
		Harness.StartFramework();
		// The default serialize routine is parsed before the client registers. The address is
		// written into config and read back for Open.
		GameSystem.MessageSerializer.Parse<DefaultSerializeRoutine>();
		GameSystem.Config["BuildHostIP"] = "127.0.0.1";
		GameSystem.RegisterModule(rec);
		var client = new EditorCommandClient();
		GameSystem.RegisterModule(client, ModulePriority.Default);
		client.Open(GameSystem.Config["BuildHostIP"], 54321);
		// Accepting right after Open leaves the handshake to the caller: ConnectEditorClient
		// completes it, while the rejection test answers it differently.
		server.Accept();
		return client;
	}

	static EditorCommandClient ConnectEditorClient(EditorServer server, Recorder rec) {
		EditorCommandClient client = OpenEditorClient(server, rec);
		// The client's first frame is its Version message, with the protocol id and a hash that
		// must match the server's. Answering it with the matching response is what activates the
		// gate.
		var version = Assert.IsType<MessageProtocol.Version>(server.Read());
		Assert.Equal("EditorCommandProtocol", version.Id);
		Assert.Equal(server.Protocol.Hash, version.Hash);
		server.Write(server.Protocol.GetVersionResponseMessage(version));
		Harness.WaitUntil(() => client.IsConnected, what: "the gate to activate");
		return client;
	}

	[Fact]
	public void EditorCommandClientHandshakesAndRunsCommandFromEditor() {
		var rec = new Recorder();
		using(var server = new EditorServer()) {
			EditorCommandClient client = ConnectEditorClient(server, rec);

			// On activation the client lists its commands to the editor.
			var added = new List<string>();
			// After activation the client sends one CommandAdded per command. Other messages are
			// skipped until Greet appears, so the order among commands does not matter.
			while(!added.Contains("Greet")) {
				var msg = server.Read();
				if(msg is DevCommandManager.CommandAdded) {
					added.Add(((DevCommandManager.CommandAdded)msg).CommandName);
				}
			}

			// Sent from the editor side, this command line runs the Recorder's Greet with 3.
			server.Write(new DevCommandManager.ExecuteCommandLineCall { CommandLine = "Greet 3" });
			Harness.WaitUntil(() => rec.Commands.Count > 0, what: "the command to run");
			Assert.Equal(new[] { "Greet 3" }, rec.Commands);
			// Exactly one Activated message was recorded, and it reports success.
			Assert.True(rec.Messages.OfType<ChannelGate.Activated>().Single().Success);
		}
	}

	[Fact]
	public void EditorChannelClosesWithSignalAndReportsUnregistered() {
		var rec = new Recorder();
		using(var server = new EditorServer()) {
			EditorCommandClient client = ConnectEditorClient(server, rec);

			// Closing from the client side unregisters the channel and removes it from
			// ChannelMaster by name.
			client.Close();
			Harness.WaitUntil(() => rec.Count<ChannelMaster.Unregistered>() > 0, what: "the channel to unregister");
			Assert.False(client.IsConnected);
			Assert.Null(GameSystem.ChannelMaster.Find("EditorCommandServer"));

			// The editor sees the close signal, then the end of the stream.
			MessageCore msg;
			// Drains any frames still queued up to the -1 close signal. After that, the next read
			// finds the socket closed.
			while((msg = server.Read()) != null) { }
			Assert.Throws<EndOfStreamException>(() => server.Read());
		}
	}

	[Fact]
	public void EditorChannelRejectedVersionClosesWithoutActivating() {
		var rec = new Recorder();
		using(var server = new EditorServer()) {
			EditorCommandClient client = OpenEditorClient(server, rec);
			Assert.IsType<MessageProtocol.Version>(server.Read());
			// With Accepted false, the test expects one failed Activated, the channel
			// unregistered, and the close signal as the next frame.
			server.Write(new MessageProtocol.VersionResponse { Accepted = false });

			Harness.WaitUntil(() => rec.Count<ChannelMaster.Unregistered>() > 0, what: "the channel to close");
			Assert.False(rec.Messages.OfType<ChannelGate.Activated>().Single().Success);
			Assert.False(client.IsConnected);
			Assert.Null(server.Read());
		}
	}

	[Fact]
	public void RefusedConnectReportsFailureAndCanBeRetried() {
		var rec = new Recorder();
		Harness.StartFramework();
		GameSystem.RegisterModule(rec);
		var connector = new TcpChannelConnector();
		// Nothing listens on a port that was just released, so each connect to it is refused.
		int port = FreePort();
		// A refused connect may complete before the chore waits on it; each failed attempt must
		// still leave the connector free for the next one.
		for(int attempt = 1; attempt <= 30; attempt++) {
			// Each attempt must be accepted, which shows the previous failure left the connector
			// idle.
			Assert.True(connector.InitiateConnect("127.0.0.1", port, "EditorCommandServer"));
			// Connected messages accumulate across attempts, so attempt n waits for the n-th one.
			Harness.WaitUntil(() => rec.Count<TcpChannelConnector.Connected>() == attempt, what: "the connect to fail");
			var connected = rec.Messages.OfType<TcpChannelConnector.Connected>().Last();
			Assert.False(connected.Success);
			Assert.Null(connected.Channel);
			Assert.False(string.IsNullOrEmpty(connected.ErrorMessage));
			Assert.False(connector.IsConnecting);
		}
	}

	// ---- HTTP and DLC ----------------------------------------------------------------------------

	[Fact]
	public void HttpModuleDownloadsFileWithProgressThenUsesCurrentCache() {
		using(var web = new FileServer()) {
			// A 100000-byte body with a repeating pattern, so the byte-for-byte comparison would
			// catch misplaced data.
			byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
			web.Files["/files/data.bin"] = data;
			Harness.StartFramework();
			var rec = new Recorder();
			GameSystem.RegisterModule(rec);
			GameSystem.RegisterModule(new HttpModule());

			string local = Path.Combine(Application.persistentDataPath, "cache", "data.bin");
			var calls = new List<int>();
			// OnProgress receives the bytes done so far; its last call must report the full
			// length.
			var req = new HttpModule.DownloadRequest { WebPath = web.Url + "files/data.bin", LocalPath = local, OnProgress = (r, done, total) => calls.Add(done) };
			bool replied = false;
			GameSystem.Request(req, r => replied = true);
			Harness.WaitUntil(() => replied, what: "the download");

			// The first request loads from the web: full size, the same bytes, and the file's
			// write time set to the server's Last-Modified.
			Assert.Equal(LoadSource.Web, req.LoadSource);
			Assert.Equal(data.Length, req.Size);
			Assert.Equal(data, File.ReadAllBytes(local));
			Assert.Equal(web.Modified, File.GetLastWriteTimeUtc(local));
			Assert.Equal(data.Length, calls.Last());
			// The broadcast DownloadProgress ends at [size, size].
			Assert.Equal(new[] { data.Length, data.Length }, rec.Progress.Last());

			// The local copy stamped with the server time counts as current: HEAD only, no GET.
			var again = new HttpModule.DownloadRequest { WebPath = req.WebPath, LocalPath = local };
			replied = false;
			GameSystem.Request(again, r => replied = true);
			Harness.WaitUntil(() => replied, what: "the cache check");
			Assert.Equal(LoadSource.LatestCache, again.LoadSource);
			// Across both requests the server saw one GET and one HEAD, so the second request only
			// checked headers.
			Assert.Equal(1, web.Count("GET /files/data.bin"));
			Assert.Equal(1, web.Count("HEAD /files/data.bin"));
		}
	}

	[Fact]
	public void HttpErrorStatusFailsDownloadAndLoadFallsBackToCache() {
		using(var web = new FileServer()) {
			Harness.StartFramework();
			GameSystem.RegisterModule(new HttpModule());

			string local = Path.Combine(Application.persistentDataPath, "missing.bin");
			// The server answers 404. The download fails and no local file is written.
			var down = new HttpModule.DownloadRequest { WebPath = web.Url + "missing.bin", LocalPath = local };
			bool replied = false;
			GameSystem.Request(down, r => replied = true);
			Harness.WaitUntil(() => replied, what: "the failed download");
			Assert.False(down.Success);
			Assert.False(File.Exists(local));

			// A load whose web copy fails falls back to an existing cache as OfflineCache.
			string cache = Path.Combine(Application.persistentDataPath, "list.txt");
			File.WriteAllText(cache, "cached");
			// With FallbackToCache set, the failed web load returns the cache file's text and
			// marks its source OfflineCache.
			var load = new HttpModule.LoadRequest { WebPath = web.Url + "missing.txt", LocalCachePath = cache, FallbackToCache = true };
			string text = null;
			GameSystem.Request(load, r => text = r.UTF8StringData);
			Harness.WaitUntil(() => text != null, what: "the fallback load");
			Assert.Equal(LoadSource.OfflineCache, load.LoadSource);
			Assert.Equal("cached", text);
		}
	}

	static readonly byte[] BundleA = Encoding.ASCII.GetBytes("first bundle");
	static readonly byte[] BundleB = Encoding.ASCII.GetBytes("second, in a folder");

	/// <summary>
	/// Serves the list at /Bundles/Android/List.txt, builds a DLC load request from the BundlePath
	/// config and waits for its reply. As the tests write them, list lines hold a first field, a
	/// byte size and a path relative to the Android folder.
	/// </summary>
	static DLCModule.LoadRequest LoadBundles(FileServer web, string list) {
		web.Files["/Bundles/Android/List.txt"] = Encoding.ASCII.GetBytes(list);
		var req = DLCModule.MakeBundleLoadRequest(GameSystem.Config["BundlePath"]);
		bool replied = false;
		GameSystem.Request(req, r => replied = true);
		Harness.WaitUntil(() => replied, what: "the DLC load");
		return req;
	}

	static void StartDLC(FileServer web) {
		Harness.StartFramework();
		// BundlePath points at the test server, below which the served bundle paths sit.
		GameSystem.Config["BundlePath"] = web.Url + "Bundles";
		GameSystem.RegisterModule(new HttpModule());
		GameSystem.RegisterModule(new BundleModule());
		GameSystem.RegisterModule(new DLCModule());
	}

	[Fact]
	public void DLCModuleFetchesListAndFilesIntoPersistentData() {
		using(var web = new FileServer()) {
			web.Files["/Bundles/Android/a.bundle"] = BundleA;
			web.Files["/Bundles/Android/sub/b.bundle"] = BundleB;
			StartDLC(web);

			// The lines end in CRLF, and the stored List.txt is expected to keep that exact text.
			string list = "h1 " + BundleA.Length + " a.bundle\r\nh2 " + BundleB.Length + " sub/b.bundle\r\n";
			var req = LoadBundles(web, list);

			Assert.True(req.Success);
			// A complete load leaves the files under DLC/Bundles-Android in persistentDataPath
			// with their subfolders, plus a Download.done marker. BundleModule's BasePath is then
			// expected to point there.
			Assert.Equal(LoadedDLC.LoadState.LoadedUpToDate, req.DLC.State);
			string dir = Path.Combine(Application.persistentDataPath, "DLC", "Bundles-Android");
			Assert.Equal(BundleA, File.ReadAllBytes(Path.Combine(dir, "a.bundle")));
			Assert.Equal(BundleB, File.ReadAllBytes(Path.Combine(dir, "sub", "b.bundle")));
			Assert.Equal(list, File.ReadAllText(Path.Combine(dir, "List.txt")));
			Assert.True(File.Exists(Path.Combine(dir, "Download.done")));
			Assert.Equal("DLC/Bundles-Android", GameSystem.FindModule<BundleModule>().BasePath);
		}
	}

	[Fact]
	public void DLCRejectsSizeMismatchAndPathsOutsideItsFolder() {
		using(var web = new FileServer()) {
			web.Files["/Bundles/Android/a.bundle"] = BundleA;
			web.Files["/Bundles/escape.bundle"] = BundleB;
			StartDLC(web);
			string dir = Path.Combine(Application.persistentDataPath, "DLC", "Bundles-Android");

			// The list claims one byte more than the served file. The load fails, no Download.done
			// is written, and IsLoadedQuery reports the DLC as not loaded.
			var wrongSize = LoadBundles(web, "h1 " + (BundleA.Length + 1) + " a.bundle");
			Assert.False(wrongSize.Success);
			Assert.False(File.Exists(Path.Combine(dir, "Download.done")));
			var query = new DLCModule.IsLoadedQuery { DLCName = "Bundles-Android" };
			GameSystem.Query(query);
			Assert.False(query.Success);

			// A listed path that climbs out of the folder fails the load. Nothing is written
			// outside the folder and the server never sees a GET for the file.
			var escape = LoadBundles(web, "h2 " + BundleB.Length + " ../escape.bundle");
			Assert.False(escape.Success);
			Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "DLC", "escape.bundle")));
			Assert.Equal(0, web.Count("GET /Bundles/escape.bundle"));
		}
	}

	// ---- serialization and the game server ------------------------------------------------------

	static T RoundTrip<T>(T msg, bool reply) where T : RequestBase {
		// Writes a request or reply into memory and reads it back through the same serializer. The
		// read must end exactly at the stream's length, so a read consuming too few or too many
		// bytes fails.
		var stream = new MemoryStream();
		var writer = new BinaryWriter(stream);
		MessageSerializer s = GameSystem.MessageSerializer;
		Assert.True(reply ? s.SerializeRep(writer, msg) : s.SerializeReq(writer, msg));
		stream.Position = 0;
		var reader = new BinaryReader(stream);
		var back = (T)(reply ? s.DeserializeRep<T>(reader) : s.DeserializeReq<T>(reader));
		Assert.Equal(stream.Length, stream.Position);
		return back;
	}

	[Fact]
	public void RequestAndReplyRoundTripThroughSerializeRoutines() {
		Harness.StartFramework();
		GameSystem.MessageSerializer.Parse<DefaultSerializeRoutine>();
		// Both routines are parsed before any round trip.
		GameSystem.MessageSerializer.Parse<LodeRunnerSerializeRoutine>();

		// A game-server request: the request carries StageNumber, the reply carries Ranks.
		var req = new FetchChampionRankReq { Filter = "ToServer", StageNumber = 12 };
		req.MatchId = 77;
		// As a request, Filter, StageNumber and MatchId come back, while Ranks stays null.
		var atServer = RoundTrip(req, false);
		Assert.Equal("ToServer", atServer.Filter);
		Assert.Equal(12, atServer.StageNumber);
		Assert.Equal(77, atServer.MatchId);
		Assert.Null(atServer.Ranks);

		// With IsReplying and Success set, the object travels as a reply carrying Ranks.
		// MergeRequestReply copies it into the original request, which keeps its MatchId and
		// StageNumber.
		atServer.IsReplying = true;
		atServer.Success = true;
		atServer.Ranks = new List<ChampionRank> { new ChampionRank() };
		var atClient = RoundTrip(atServer, true);
		GameSystem.MessageSerializer.MergeRequestReply(req, atClient);
		Assert.True(req.Success);
		Assert.True(req.IsReplying);
		Assert.Equal(77, req.MatchId);
		Assert.Equal(12, req.StageNumber);
		Assert.Single(req.Ranks);

		// The framework's own request codec.
		var dev = new SelvirenDevModule.Request01 { StringValue = "text", IntValue = -5 };
		var devBack = RoundTrip(dev, false);
		Assert.Equal("text", devBack.StringValue);
		Assert.Equal(-5, devBack.IntValue);
	}

	[Fact]
	public void SSEModuleNotConnectedAnswersRequestAsChannelClosed() {
		Harness.StartFramework();
		var sse = new SSEModule();
		GameSystem.RegisterModule(sse, ModulePriority.Default);
		sse.SetProtocol(new LodeRunnerProtocol());

		var req = new FetchNewsReq();
		FetchNewsReq answered = null;
		// With no connection, the request is answered within Request itself. The callback gets the
		// same object, marked failed with ChannelClosed.
		GameSystem.Request(req, r => answered = r, SSEModule.TO_SERVER);
		Assert.Same(req, answered);
		Assert.False(req.Success);
		Assert.True(req.ChannelClosed);
		Assert.True(sse.IsClosed);
	}

	// ---- animated GIF and input ------------------------------------------------------------------

	static readonly Color32[] Colors = {
		new Color32(255, 0, 0, 255), new Color32(0, 255, 0, 255), new Color32(0, 0, 255, 255), new Color32(250, 250, 10, 255),
	};

	static GifFrame Frame(int shift) {
		// A 4x3 frame whose pixel i takes Colors[(i + shift) % 4]. For example, pixel 0 is
		// Colors[0] with shift 0 and Colors[1] with shift 1, so the two frames differ in every
		// pixel.
		var frame = new GifFrame { Width = 4, Height = 3, Data = new Color32[12] };
		for(int i = 0; i < 12; i++) {
			frame.Data[i] = Colors[(i + shift) % Colors.Length];
		}
		return frame;
	}

	/// <summary>
	/// Reads a GIF: the frames' pixels as palette colors (top row first).
	/// </summary>
	static List<Color32[]> DecodeGif(byte[] gif, out int width, out int height) {
		Assert.Equal("GIF89a", Encoding.ASCII.GetString(gif, 0, 6));
		// The GIF89a header is followed by width and height as little-endian 16-bit values at
		// bytes 6 to 9.
		width = gif[6] | gif[7] << 8;
		height = gif[8] | gif[9] << 8;
		// Skips the 13-byte header and, when bit 0x80 of byte 10 is set, the global color table of
		// 3 << (n + 1) bytes, where n is its low three bits. For example, n = 1 gives 12 bytes,
		// four RGB entries.
		int pos = 13 + ((gif[10] & 0x80) != 0 ? 3 << ((gif[10] & 7) + 1) : 0);
		var frames = new List<Color32[]>();
		// Blocks are read until the 0x3B trailer. 0x21 starts an extension: its label byte is
		// skipped, then length-prefixed sub-blocks up to a zero byte.
		while(gif[pos] != 0x3B) {
			if(gif[pos++] == 0x21) {
				pos++;
				while(gif[pos] != 0) pos += gif[pos] + 1;
				pos++;
				continue;
			}
			// Otherwise this is an image descriptor, with its packed flags 8 bytes past the
			// separator. The optional local color table follows the 9-byte descriptor, and pixel
			// indices are looked up from that position.
			int flags = gif[pos + 8];
			pos += 9;
			int paletteAt = pos;
			pos += (flags & 0x80) != 0 ? 3 << ((flags & 7) + 1) : 0;
			// Reads the LZW minimum code size, then joins the image data sub-blocks before
			// decoding. Index i maps to the three bytes at paletteAt + 3i.
			int minSize = gif[pos++];
			var data = new List<byte>();
			while(gif[pos] != 0) { data.AddRange(gif.Skip(pos + 1).Take(gif[pos])); pos += gif[pos] + 1; }
			pos++;
			frames.Add(Lzw(minSize, data.ToArray()).Select(i => new Color32(gif[paletteAt + i * 3], gif[paletteAt + i * 3 + 1], gif[paletteAt + i * 3 + 2], 255)).ToArray());
		}
		return frames;
	}

	/// <summary>
	/// GIF LZW decoding. Codes are read least-significant bit first, starting at minSize + 1 bits;
	/// code clear resets the dictionary and width, and clear + 1 ends the data. A code not yet in
	/// the dictionary is the previous entry plus that entry's own first byte. Each new entry is the
	/// previous entry plus the current entry's first byte, and the width grows once the dictionary
	/// reaches 1 &lt;&lt; size entries, up to 12 bits and 4096 entries.
	/// </summary>
	static List<byte> Lzw(int minSize, byte[] data) {
		int clear = 1 << minSize, size = minSize + 1, prev = -1, bit = 0;
		var dict = Enumerable.Range(0, clear + 2).Select(i => new[] { (byte)i }).ToList();
		var output = new List<byte>();
		while(true) {
			int code = 0;
			// bit >> 3 picks the byte and bit & 7 the bit within it. With size 3, bits 0 to 2 of
			// the first byte form the first code.
			for(int i = 0; i < size; i++, bit++) code |= (data[bit >> 3] >> (bit & 7) & 1) << i;
			if(code == clear) { size = minSize + 1; prev = -1; dict.RemoveRange(clear + 2, dict.Count - clear - 2); continue; }
			if(code == clear + 1) return output;
			byte[] entry = code < dict.Count ? dict[code] : dict[prev].Append(dict[prev][0]).ToArray();
			output.AddRange(entry);
			if(prev >= 0 && dict.Count < 4096) {
				dict.Add(dict[prev].Append(entry[0]).ToArray());
				if(dict.Count == 1 << size && size < 12) size++;
			}
			prev = code;
		}
	}

	[Fact]
	public void AniGifEncoderWritesFramesThatDecodeBack() {
		Harness.StartFramework();
		GameSystem.RegisterModule(new AniGifEncodeModule(), ModulePriority.Default);
		string file = Path.Combine(Application.persistentDataPath, "Screenshot", "Ani.gif");

		// Frames are dispatched one by one after StartEncodingCall. The file is read right after
		// FinishEncodingCall is dispatched.
		GameSystem.Dispatch(new AniGifEncodeModule.StartEncodingCall { FilePath = file, Quality = 1, FrameRate = 10, Repeat = 0 });
		GifFrame[] given = { Frame(0), Frame(1) };
		foreach(GifFrame f in given) {
			GameSystem.Dispatch(new AniGifEncodeModule.AddFrameCall { Frame = f });
		}
		GameSystem.Dispatch(new AniGifEncodeModule.FinishEncodingCall());

		int w, h;
		List<Color32[]> frames = DecodeGif(File.ReadAllBytes(file), out w, out h);
		Assert.Equal(4, w);
		Assert.Equal(3, h);
		Assert.Equal(2, frames.Count);
		// Decoded row y is compared with engine row 2 - y; for example, GIF pixel (0, 0) is given
		// pixel index 8.
		for(int n = 0; n < 2; n++) {
			for(int y = 0; y < 3; y++) {
				for(int x = 0; x < 4; x++) {
					// The engine's rows go bottom to top, the GIF's top to bottom.
					Assert.Equal(given[n].Data[(2 - y) * 4 + x], frames[n][y * 4 + x]);
				}
			}
		}
	}

	[Fact]
	public void InputModuleSendsKeyDownedOnceThenKeyUpped() {
		Harness.StartFramework();
		var rec = new Recorder();
		GameSystem.RegisterModule(rec);
		var input = new InputModule();
		GameSystem.RegisterModule(input, ModulePriority.Early);
		// Space must be registered for InputModule to track it.
		Assert.True(input.RegisterKey(KeyCode.Space));

		Input.SetKey(KeyCode.Space, true);
		// Three steps held produce a single KeyDowned, and IsDowned stays true while held. One
		// released step then produces one KeyUpped.
		Harness.Step(3);
		Assert.Equal(1, rec.Count<InputModule.KeyDowned>());
		Assert.True(input.IsDowned(KeyCode.Space));

		Input.SetKey(KeyCode.Space, false);
		Harness.Step();
		Assert.Equal(1, rec.Count<InputModule.KeyUpped>());
		Assert.False(input.IsDowned(KeyCode.Space));
	}
}
