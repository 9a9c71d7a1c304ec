// Stand-in for the game-server client library (SilvervineServerEngine): a TCP connection to a stand-in server with a simple framing; callbacks are delivered from PerformIO on the caller's thread.
//
// Framing (both directions): int32 little-endian N = length of what follows, then 1 byte frame kind, then N-1
// payload bytes. Strings are .NET BinaryWriter strings (7-bit-encoded byte length + UTF-8), integers little-endian.
//   1 Hello       client->server  string gameName, int64 sessionId (0 = new login, else repair of that session),
//                                 int32 count, count x string loginParameter
//   2 HelloResult server->client  int32 HandshakeResultCode, int64 sessionId, int32 count, count x string detail
//   3 Message     both ways       payload = the game-logic bytes, untouched
//   4 Kick        server->client  int32 KickReason, int32 count, count x string detail (the server then closes)
//   5 Bye         client->server  empty; sent when the client disposes the connection (logout)
// A connection that drops after login is repaired once by a new Hello carrying the session id.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static SilvervineServerEngine.Framing;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Server")]

namespace SilvervineServerEngine
{
    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public enum HandshakeResultCode { Ok, LoginFailed, Blocked, ConnectFailed }

    public enum KickReason { LogicalLogout, IllegalSessionID }

    public interface IConnectionCallback
    {
        void DebugLog(LogLevel lv, string msg);
        void HandshakeFailed(HandshakeResultCode code);
        void LoginCompleted(long sessionId, List<string> details);
        void ReceivedGameLogicMessageFromServer(ArraySegment<byte> data);
        void KickedByServer(KickReason reason, List<string> details);
        void SessionRepairStarted();
        void SessionRepairSucceeded();
        void SessionRepairFailed(HandshakeResultCode code);
    }

    public class ConnectionArgument
    {
        public string ServerEndpoint;     // "host:port"
        public string GameName;
        public int[] ConnectTimeoutMS;    // one entry per connect attempt
        public List<string> LoginParameters;
    }

    public class Connection : IDisposable
    {
        const byte Hello = 1, HelloResult = 2, Message = 3, Kick = 4, Bye = 5;

        readonly ConnectionArgument arg;
        readonly IConnectionCallback callback;
        readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();
        readonly ConcurrentQueue<byte[]> outgoing = new ConcurrentQueue<byte[]>();
        readonly object sync = new object();
        TcpClient client;         // the live, logged-in socket (null while connecting or repairing)
        long sessionId;
        volatile bool disposed;

        public Connection(ConnectionArgument argument, IConnectionCallback callback)
        {
            arg = argument;
            this.callback = callback;
        }

        public void Start()
        {
            Spawn(false);
        }

        public void RetrySessionRepair()
        {
            Spawn(true);
        }

        public void EnqueueGameLogicMessageToServer(byte[] data)
        {
            outgoing.Enqueue(data);
        }

        // Sends queued messages and delivers queued callbacks; called once a frame.
        public void PerformIO()
        {
            TcpClient c;
            lock (sync) c = client;
            if (c != null)
            {
                byte[] data;
                try
                {
                    while (outgoing.TryDequeue(out data))
                        WriteFrame(c.GetStream(), Message, data);
                }
                catch (Exception e) { Log(LogLevel.Warn, "send failed: " + e.Message); }
            }
            Action ev;
            while (!disposed && events.TryDequeue(out ev))
                ev();
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            TcpClient c;
            lock (sync) { c = client; client = null; }
            if (c == null)
                return;
            try { WriteFrame(c.GetStream(), Bye, new byte[0]); } catch (Exception) { }
            c.Close();
        }

        // ---- background work ----

        void Spawn(bool repair)
        {
            var t = new Thread(() => Run(repair)) { IsBackground = true, Name = "SSE connection" };
            t.Start();
        }

        void Run(bool repair)
        {
            if (repair)
                events.Enqueue(callback.SessionRepairStarted);
            HandshakeResultCode code;
            List<string> details;
            TcpClient c = ConnectAndHello(repair ? sessionId : 0, out code, out details);
            if (c == null)
            {
                if (repair) events.Enqueue(() => callback.SessionRepairFailed(code));
                else events.Enqueue(() => callback.HandshakeFailed(code));
                return;
            }
            lock (sync)
            {
                if (disposed) { c.Close(); return; }
                client = c;
            }
            if (repair)
                events.Enqueue(callback.SessionRepairSucceeded);
            else
            {
                long id = sessionId;
                events.Enqueue(() => callback.LoginCompleted(id, details));
            }
            ReadLoop(c);
        }

        TcpClient ConnectAndHello(long session, out HandshakeResultCode code, out List<string> details)
        {
            code = HandshakeResultCode.ConnectFailed;
            details = new List<string>();
            string endpoint = arg.ServerEndpoint ?? "";
            int colon = endpoint.LastIndexOf(':');
            int port;
            if (colon <= 0 || !int.TryParse(endpoint.Substring(colon + 1), out port))
            {
                Log(LogLevel.Error, "invalid endpoint: " + endpoint);
                return null;
            }
            string host = endpoint.Substring(0, colon);
            int[] timeouts = arg.ConnectTimeoutMS != null && arg.ConnectTimeoutMS.Length > 0 ? arg.ConnectTimeoutMS : new[] { 5000 };
            foreach (int timeout in timeouts)
            {
                if (disposed)
                    return null;
                var c = new TcpClient();
                try
                {
                    Log(LogLevel.Info, "connecting to " + endpoint);
                    if (!c.ConnectAsync(host, port).Wait(timeout))
                        throw new TimeoutException("connect timed out after " + timeout + " ms");
                    c.NoDelay = true;
                    var ms = new MemoryStream();
                    var w = new BinaryWriter(ms, Encoding.UTF8);
                    w.Write(arg.GameName ?? "");
                    w.Write(session);
                    WriteStrings(w, arg.LoginParameters);
                    NetworkStream stream = c.GetStream();
                    WriteFrame(stream, Hello, ms.ToArray());

                    c.ReceiveTimeout = Math.Max(timeout, 10000);
                    byte kind;
                    byte[] payload = ReadFrame(stream, out kind);
                    c.ReceiveTimeout = 0;
                    if (payload == null || kind != HelloResult)
                        throw new IOException("no handshake answer");
                    var r = new BinaryReader(new MemoryStream(payload), Encoding.UTF8);
                    code = (HandshakeResultCode)r.ReadInt32();
                    long id = r.ReadInt64();
                    details = ReadStrings(r);
                    if (code != HandshakeResultCode.Ok)
                    {
                        Log(LogLevel.Warn, "handshake refused: " + code);
                        c.Close();
                        return null;
                    }
                    sessionId = id;
                    return c;
                }
                catch (Exception e)
                {
                    Log(LogLevel.Warn, "connect attempt failed: " + (e.InnerException ?? e).Message);
                    c.Close();
                    code = HandshakeResultCode.ConnectFailed;
                }
            }
            return null;
        }

        void ReadLoop(TcpClient c)
        {
            try
            {
                NetworkStream stream = c.GetStream();
                while (true)
                {
                    byte kind;
                    byte[] payload = ReadFrame(stream, out kind);
                    if (payload == null)
                        break;
                    if (kind == Message)
                        events.Enqueue(() => callback.ReceivedGameLogicMessageFromServer(new ArraySegment<byte>(payload)));
                    else if (kind == Kick)
                    {
                        var r = new BinaryReader(new MemoryStream(payload), Encoding.UTF8);
                        var reason = (KickReason)r.ReadInt32();
                        var details = ReadStrings(r);
                        Drop(c);
                        events.Enqueue(() => callback.KickedByServer(reason, details));
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                if (!disposed)
                    Log(LogLevel.Warn, "connection lost: " + e.Message);
            }
            if (Drop(c) && !disposed)
                Run(true);
        }

        // Forgets the socket if it is still the live one; true when it was.
        bool Drop(TcpClient c)
        {
            bool live;
            lock (sync)
            {
                live = client == c;
                if (live) client = null;
            }
            c.Close();
            return live;
        }

        void Log(LogLevel lv, string msg)
        {
            events.Enqueue(() => callback.DebugLog(lv, msg));
        }
    }

    // The frame layout above, shared with the stand-in server (stubs/Server).
    internal static class Framing
    {
        internal static void WriteFrame(Stream stream, byte kind, byte[] payload)
        {
            var frame = new byte[5 + payload.Length];
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), payload.Length + 1);
            if (!BitConverter.IsLittleEndian) Array.Reverse(frame, 0, 4);
            frame[4] = kind;
            Buffer.BlockCopy(payload, 0, frame, 5, payload.Length);
            stream.Write(frame, 0, frame.Length);
        }

        // Returns null at a clean end of stream.
        internal static byte[] ReadFrame(Stream stream, out byte kind)
        {
            kind = 0;
            var head = new byte[5];
            if (!ReadExactly(stream, head, 4))
                return null;
            if (!BitConverter.IsLittleEndian) Array.Reverse(head, 0, 4);
            int length = BitConverter.ToInt32(head, 0);
            if (length < 1)
                throw new IOException("bad frame length " + length);
            var body = new byte[length];
            if (!ReadExactly(stream, body, length))
                throw new EndOfStreamException();
            kind = body[0];
            var payload = new byte[length - 1];
            Buffer.BlockCopy(body, 1, payload, 0, payload.Length);
            return payload;
        }

        internal static bool ReadExactly(Stream stream, byte[] buf, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buf, read, count - read);
                if (n <= 0)
                {
                    if (read == 0) return false;
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return true;
        }

        internal static void WriteStrings(BinaryWriter w, List<string> list)
        {
            w.Write(list == null ? 0 : list.Count);
            if (list != null)
                foreach (string s in list) w.Write(s ?? "");
        }

        internal static List<string> ReadStrings(BinaryReader r)
        {
            int n = r.ReadInt32();
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(r.ReadString());
            return list;
        }
    }
}
