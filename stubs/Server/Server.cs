// Plain stand-in for the game's server (the real one is not part of this repository): a TCP listener on 127.0.0.1 that
// speaks the framing of the client stand-in (stubs/Silvervine/Connection.cs), decodes the game's requests with the game's
// own MessageSerializer and LodeRunnerProtocol, and answers them from what clients sent it, kept in memory while it runs.
//
// Start: dotnet run --project stubs/Server -- --port 29992
//
// Login (Hello): details[0] is the KeyValueLine ServerModule writes. The game name must be LodeRunnerProtocol.GAMENAME,
// ProtocolVersion must be LodeRunnerProtocol.VERSION, LoginKey must be set (it names the user; Name is the user's
// name), and the optional details[1] field signatures must match the protocol table. The answer's details[0] is
// "ServerName=Local&UserId=<id>"; a refusal is LoginFailed with "LoginResponse=<reason>&...".
// Each game packet is an int32 packet id (LodeRunnerProtocol) followed by the message in the serializer's full form.
// A reply is the request itself with its reply fields filled and Flag = MatchId | Reply (| Success).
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
using SilvervineServerEngine;
using static SilvervineServerEngine.Framing;

namespace StandInServer
{
    public class GameServer : IDisposable
    {
        const byte Hello = 1, HelloResult = 2, Message = 3, Kick = 4, Bye = 5;
        public const int SlotCount = 20;       // slots 1..20 (UserMapStorageModule keeps 20 slot states)
        public const int DailyMapCount = 20;   // maps a day in the daily challenge
        public const string ServerName = "Local";
        public const string NewsText = "Welcome to the local server.";

        class User
        {
            public string Id;
            public string Name;
            public readonly Dictionary<int, UserMap> Slots = new Dictionary<int, UserMap>();
            public GameProgress Progress;
            public ReportClientOption Options;
        }

        readonly TcpListener listener;
        readonly MessageSerializer serializer = new MessageSerializer();
        readonly SSEProtocol protocol;
        readonly object sync = new object();
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly Dictionary<string, User> usersByKey = new Dictionary<string, User>();
        readonly Dictionary<long, User> sessions = new Dictionary<long, User>();
        readonly Dictionary<long, UserMap> uploaded = new Dictionary<long, UserMap>();
        readonly Dictionary<int, List<ChampionRank>> championRecords = new Dictionary<int, List<ChampionRank>>();
        readonly Random random = new Random();
        long nextSessionId = 1;
        long nextUserMapId = 1;
        int nextUserId = 1;
        volatile bool stopped;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>Port 0 takes a free port (see Port).</summary>
        public GameServer(int port)
        {
            // Set up as the game's bootstrap does: the default routine, then LodeRunnerSerializeRoutine found through the
            // catalog; the protocol table is made by name as ServerModule does.
            var catalog = new AssemblyCatalog();
            catalog.Add<SerializeRoutineBase>();
            catalog.Add<SSEProtocol>();
            catalog.Build(AssemblyCatalog.FindScriptAssembly());
            serializer.Initialize();
            Type defaultRoutine = catalog.Find<SerializeRoutineBase>("DefaultSerializeRoutine");
            if (defaultRoutine != null)
                serializer.Parse(defaultRoutine);
            serializer.Parse(catalog.Find<SerializeRoutineBase>("LodeRunnerSerializeRoutine"));
            protocol = catalog.Create<SSEProtocol>("LodeRunnerProtocol");
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "server accept" }.Start();
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
            lock (sync)
            {
                foreach (var c in clients)
                    c.Close();
                clients.Clear();
            }
        }

        public static int Main(string[] args)
        {
            int port = 29992;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--port" && !int.TryParse(args[i + 1], out port))
                {
                    Console.Error.WriteLine("usage: Server [--port N]");
                    return 2;
                }
            using (var server = new GameServer(port))
            {
                server.Start();
                Console.WriteLine("Stand-in game server listening on 127.0.0.1:" + server.Port + " (Ctrl+C stops it)");
                var quit = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => quit.Set();
                quit.WaitOne();
            }
            return 0;
        }

        static void Log(string text)
        {
            Console.WriteLine("[server] " + text);
        }

        // ---- connections ----

        void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                c.NoDelay = true;
                lock (sync) clients.Add(c);
                new Thread(() => Serve(c)) { IsBackground = true, Name = "server client" }.Start();
            }
        }

        void Serve(TcpClient c)
        {
            try
            {
                NetworkStream stream = c.GetStream();
                byte kind;
                byte[] payload = ReadFrame(stream, out kind);
                if (payload == null || kind != Hello)
                    return;
                long sessionId;
                User user = Handshake(stream, payload, out sessionId);
                if (user == null)
                    return;
                while (true)
                {
                    payload = ReadFrame(stream, out kind);
                    if (payload == null)
                        return;     // dropped: the session stays for a repair
                    if (kind == Bye)
                    {
                        lock (sync) sessions.Remove(sessionId);
                        Log("logout " + user.Id);
                        return;
                    }
                    if (kind != Message)
                        continue;
                    byte[] reply = HandlePacket(user, payload);
                    if (reply != null)
                        WriteFrame(stream, Message, reply);
                }
            }
            catch (Exception e)
            {
                if (!stopped)
                    Log("connection lost: " + e.Message);
            }
            finally
            {
                lock (sync) clients.Remove(c);
                c.Close();
            }
        }

        // Answers the Hello; returns the logged-in user, or null when refused.
        User Handshake(Stream stream, byte[] payload, out long sessionId)
        {
            var r = new BinaryReader(new MemoryStream(payload), Encoding.UTF8);
            string gameName = r.ReadString();
            sessionId = r.ReadInt64();
            List<string> parameters = ReadStrings(r);

            User user = null;
            var details = new List<string>();
            lock (sync)
            {
                if (sessionId != 0)
                {
                    // repair of a session that dropped
                    if (!sessions.TryGetValue(sessionId, out user))
                        sessionId = 0;
                }
                else
                {
                    string refusal = Login(gameName, parameters, out user);
                    if (refusal != null)
                        details.Add(refusal);
                    else
                    {
                        sessionId = nextSessionId++;
                        sessions.Add(sessionId, user);
                        var answer = new KeyValueLine();
                        answer["ServerName"] = ServerName;
                        answer["UserId"] = user.Id;
                        details.Add(answer.ToString());
                    }
                }
            }

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            w.Write((int)(user != null ? HandshakeResultCode.Ok : HandshakeResultCode.LoginFailed));
            w.Write(sessionId);
            WriteStrings(w, details);
            WriteFrame(stream, HelloResult, ms.ToArray());
            Log(user != null ? "login " + user.Id + " (" + user.Name + "), session " + sessionId : "login refused: " + string.Join(" ", details));
            return user;
        }

        // Returns null and the user, or the refusal line of a failed login.
        string Login(string gameName, List<string> parameters, out User user)
        {
            user = null;
            var refusal = new KeyValueLine();
            var login = new KeyValueLine(parameters.Count > 0 ? parameters[0] : null);
            int mismatchId;
            if (gameName != LodeRunnerProtocol.GAMENAME)
            {
                refusal["LoginResponse"] = "GameTypeInvalid";
                refusal["GameType"] = LodeRunnerProtocol.GAMENAME;
            }
            else if (login["ProtocolVersion"] != LodeRunnerProtocol.VERSION)
            {
                refusal["LoginResponse"] = "VersionLow";
                refusal["ProtocolVersion"] = LodeRunnerProtocol.VERSION;
            }
            else if (parameters.Count > 1 && !protocol.CheckFieldSignatures(parameters[1], out mismatchId))
            {
                refusal["LoginResponse"] = "ProtocolFieldSignatureInvalid";
                refusal["SignatureCheck"] = mismatchId.ToString();
            }
            else if (string.IsNullOrEmpty(login["LoginKey"]))
                refusal["LoginKey"] = "missing";
            else
            {
                string key = login["LoginKey"];
                if (!usersByKey.TryGetValue(key, out user))
                {
                    user = new User { Id = (nextUserId++).ToString() };
                    usersByKey.Add(key, user);
                }
                user.Name = login["Name"] ?? "";
                return null;
            }
            return refusal.ToString();
        }

        // ---- game messages ----

        byte[] HandlePacket(User user, byte[] payload)
        {
            var r = new BinaryReader(new MemoryStream(payload));
            int id = r.ReadInt32();
            Type type = protocol.ToType(id);
            MessageCore msg = type != null ? serializer.Deserialize(r, type) : null;
            if (msg == null)
            {
                Log("undecodable packet " + id + " (" + payload.Length + " bytes)");
                return null;
            }

            lock (sync)
            {
                var req = msg as ChannelRequestBase;
                bool success = false;
                switch (msg)
                {
                    case ReportClientOption m: user.Options = m; return null;
                    case UploadSlotReq m: success = Upload(user, m); break;
                    case DownloadSlotReq m: success = Download(user, m); break;
                    case DeleteSlotReq m: success = DeleteSlot(user, m); break;
                    case GetSlotStatesReq m: success = GetSlotStates(user, m); break;
                    case FetchDailyMapReq m: success = FetchDailyMap(m); break;
                    case FetchRandomMapReq m: success = FetchRandomMap(m); break;
                    case ReportUserMapPlayReq m: success = ReportUserMapPlay(m); break;
                    case ReportChampionPlayReq m: success = ReportChampionPlay(user, m); break;
                    case FetchChampionRankReq m: m.Ranks = Ranks(m.StageNumber); success = true; break;
                    case FetchChampionRanksReq m: success = FetchChampionRanks(m); break;
                    case SyncGameProgressReq m: success = SyncGameProgress(user, m); break;
                    case FetchNewsReq m: m.NewsText = NewsText; success = true; break;
                    default:
                        Log("not handled: " + type.Name);
                        if (req == null)
                            return null;
                        break;   // a request with no handler is answered as failed
                }

                int matchId = req.MatchId;
                req.MatchId = matchId;      // clears the flag bits
                req.IsReplying = true;
                req.Success = success;
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                w.Write(id);
                serializer.Serialize(w, req);
                return ms.ToArray();
            }
        }

        static bool ValidSlot(int slotNumber)
        {
            return slotNumber >= 1 && slotNumber <= SlotCount;
        }

        bool Upload(User user, UploadSlotReq req)
        {
            if (!ValidSlot(req.SlotNumber) || req.Map == null)
                return false;
            UserMap map = req.Map;
            UserMap prev;
            // The same map uploaded again to its slot keeps its id and counts; anything else is a new map.
            if (user.Slots.TryGetValue(req.SlotNumber, out prev) && prev.Hash == map.Hash)
            {
                map.UserMapId = prev.UserMapId;
                map.LikeCount = prev.LikeCount;
                map.DislikeCount = prev.DislikeCount;
                map.PlayCount = prev.PlayCount;
                map.ClearCount = prev.ClearCount;
            }
            else
            {
                if (prev != null)
                    uploaded.Remove(prev.UserMapId);
                map.UserMapId = nextUserMapId++;
                map.LikeCount = map.DislikeCount = map.PlayCount = map.ClearCount = 0;
            }
            if (string.IsNullOrEmpty(map.Author))
                map.Author = user.Name;
            map.IsUploaded = true;
            user.Slots[req.SlotNumber] = map;
            uploaded[map.UserMapId] = map;
            req.Map = null;     // not echoed back
            return true;
        }

        bool Download(User user, DownloadSlotReq req)
        {
            UserMap map;
            if (!user.Slots.TryGetValue(req.SlotNumber, out map))
                return false;
            req.Map = map;          // with its Data, so no DataUrl is needed
            req.DataUrl = "";
            return true;
        }

        bool DeleteSlot(User user, DeleteSlotReq req)
        {
            if (!ValidSlot(req.SlotNumber))
                return false;
            UserMap map;
            if (user.Slots.TryGetValue(req.SlotNumber, out map))
            {
                user.Slots.Remove(req.SlotNumber);
                uploaded.Remove(map.UserMapId);
            }
            return true;
        }

        bool GetSlotStates(User user, GetSlotStatesReq req)
        {
            var daily = new HashSet<long>(DailyMaps().Select(m => m.UserMapId));
            req.SlotStates = new List<SlotState>();
            for (int slot = 1; slot <= SlotCount; slot++)
            {
                UserMap map;
                var state = new SlotState();
                if (user.Slots.TryGetValue(slot, out map))
                {
                    state.UserMapId = map.UserMapId;
                    state.UserMapHash = map.Hash;
                    state.IsDailymap = daily.Contains(map.UserMapId);
                }
                req.SlotStates.Add(state);
            }
            return true;
        }

        // Today's maps: up to DailyMapCount uploaded maps in an order mixed from the local date and the map id, so the
        // choice holds for the day and changes the next.
        List<UserMap> DailyMaps()
        {
            ulong day = (ulong)DateTime.Now.Date.Ticks;
            return uploaded.Values.OrderBy(m => Mix(day ^ (ulong)m.UserMapId * 0x9E3779B97F4A7C15UL)).ThenBy(m => m.UserMapId)
                .Take(DailyMapCount).ToList();
        }

        static ulong Mix(ulong x)
        {
            x ^= x >> 33; x *= 0xFF51AFD7ED558CCDUL;
            x ^= x >> 33; x *= 0xC4CEB9FE1A85EC53UL;
            return x ^ (x >> 33);
        }

        bool FetchDailyMap(FetchDailyMapReq req)
        {
            req.UserMaps = DailyMaps();
            req.UserMapUrls = req.UserMaps.Select(m => "").ToList();
            return true;
        }

        bool FetchRandomMap(FetchRandomMapReq req)
        {
            if (uploaded.Count == 0)
                return false;
            req.UserMap = uploaded.Values.ElementAt(random.Next(uploaded.Count));
            req.UserMapUrl = "";
            return true;
        }

        // One play of an uploaded map: Value > 0 is a like, < 0 a dislike.
        bool ReportUserMapPlay(ReportUserMapPlayReq req)
        {
            UserMap map;
            if (!uploaded.TryGetValue(req.UserMapId, out map))
                return false;
            map.PlayCount++;
            if (req.Value > 0) map.LikeCount++;
            if (req.Value < 0) map.DislikeCount++;
            if (req.IsCleared) map.ClearCount++;
            return true;
        }

        // Keeps each player's best score of a championship stage (numbers without the 1000 offset).
        bool ReportChampionPlay(User user, ReportChampionPlayReq req)
        {
            if (req.StageNumber < 1)
                return false;
            List<ChampionRank> records;
            if (!championRecords.TryGetValue(req.StageNumber, out records))
                championRecords.Add(req.StageNumber, records = new List<ChampionRank>());
            int index = records.FindIndex(x => x.UserId == user.Id);
            if (index >= 0 && records[index].Score >= req.Score)
                return true;
            if (index >= 0)
                records.RemoveAt(index);
            // Appended, so among equal scores the one reached first stays ahead.
            records.Add(new ChampionRank { Score = req.Score, UserName = user.Name, UserId = user.Id, CharacterId = req.CharacterId });
            return true;
        }

        // The stage's records by score, best first; equal scores share a rank (1, 1, 3).
        List<ChampionRank> Ranks(int stageNumber)
        {
            List<ChampionRank> records;
            var ranks = new List<ChampionRank>();
            if (!championRecords.TryGetValue(stageNumber, out records))
                return ranks;
            foreach (var x in records.OrderByDescending(x => x.Score))
            {
                int rank = ranks.Count > 0 && ranks[ranks.Count - 1].Score == x.Score ? ranks[ranks.Count - 1].Rank : ranks.Count + 1;
                ranks.Add(new ChampionRank { Rank = rank, Score = x.Score, UserName = x.UserName, UserId = x.UserId, CharacterId = x.CharacterId });
            }
            return ranks;
        }

        bool FetchChampionRanks(FetchChampionRanksReq req)
        {
            req.Ranks = new Dictionary<int, List<ChampionRank>>();
            for (int stage = 1; stage <= req.MaxStageNumber; stage++)
                req.Ranks.Add(stage, Ranks(stage));
            return true;
        }

        // Keeps the larger value of each field, as Storage.UpdateProgress merges the answer, and answers the merged progress.
        bool SyncGameProgress(User user, SyncGameProgressReq req)
        {
            GameProgress p = req.Progress;
            if (p == null)
                return false;
            GameProgress kept = user.Progress ?? p;
            user.Progress = new GameProgress
            {
                NormalStageReached = Math.Max(kept.NormalStageReached, p.NormalStageReached),
                ChampionshipStageReached = Math.Max(kept.ChampionshipStageReached, p.ChampionshipStageReached),
                ClassicStageReached = Math.Max(kept.ClassicStageReached, p.ClassicStageReached),
                CreatorLevel = Math.Max(kept.CreatorLevel, p.CreatorLevel),
                OpenSlotCount = Math.Max(kept.OpenSlotCount, p.OpenSlotCount),
            };
            req.Progress = user.Progress;
            return true;
        }
    }
}
