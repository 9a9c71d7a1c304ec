/*
 * Connects the game's message dispatcher to a Silvervine server connection. Outgoing messages and
 * requests for every type in the SSEProtocol are written to a shared MemoryStream as an int packet
 * id followed by the serialized body, then queued on the connection. Incoming bytes are decoded by
 * that id, either into messages dispatched on TO_CLIENT or into replies matched to pending
 * requests. IConnectionCallback methods move CurrentState through Opening, Opened, Repairing,
 * Disconnected and Closed, and they broadcast the matching status messages. Update must run
 * regularly to pump connection I/O, and SetProtocol must be called before sending, because the
 * stream and writer exist only while a protocol is set.
 */
using Melvezo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using SilvervineServerEngine;
using SLogLevel = SilvervineServerEngine.LogLevel;

namespace Melvezo
{
    /// <summary>
    /// Melvezo.MessageCore 클래스의 인스턴스를 gs-server로 Silvervine.Client.NET + Protocol.NET 패키지를 사용해 송수신하는 모듈입니다.
    /// </summary>
    public class SSEModule
        : Module
        , SilvervineServerEngine.IConnectionCallback
    {
        /// <summary>
        /// Channel name under which this module registers its handlers for outgoing messages and
        /// requests.
        /// </summary>
        public const string TO_SERVER = "ToServer";
        /// <summary>
        /// Channel on which messages decoded from server packets are dispatched to the rest of the
        /// game.
        /// </summary>
        public const string TO_CLIENT = "ToClient";

        /// <summary>
        /// Disconnected is only entered after a session repair fails, and it is left either by a
        /// manual retry or by closing; IsClosed treats it the same as Closed.
        /// </summary>
        public enum State
        {
            Closed,
            Disconnected,
            Opening,
            Opened,
            Repairing
        }
        public State CurrentState { get; private set; }
        public bool IsClosed { get { return CurrentState == State.Closed || CurrentState == State.Disconnected; } }
        public bool IsConnecting { get { return CurrentState == State.Opening; } }
        /// <summary>
        /// Repairing counts as connected, so sends during a repair are still queued on the
        /// connection rather than rejected.
        /// </summary>
        public bool IsConnected { get { return CurrentState == State.Opened || CurrentState == State.Repairing; } }
        // To check manual repair mode
        public bool UseManualRepair = false;
        /// <summary>
        /// Set by LoginCompleted and reset to 0 by Close.
        /// </summary>
        public long SessionId = 0;
        /// <summary>
        /// DebugLog drops any level that compares lower than this one.
        /// </summary>
        public SLogLevel SseLogLevel = SLogLevel.Error;

        #region Client Message Sender
        /// <summary>
        /// Broadcast once an Open attempt resolves: Success is true from LoginCompleted, and false
        /// from HandshakeFailed or from a kick that arrives while still Opening.
        /// </summary>
        public class Opened : MessageBase
        {
            public bool Success;
            public HandshakeResultCode Code;
            public long SessionId;
            public List<string> Details;
        }

        /// <summary>
        /// Carries raw server payloads, but only when no protocol is set; one instance is reused
        /// and its Data is cleared after dispatch, so handlers must copy the bytes if they need
        /// them later.
        /// </summary>
        public class MessageReceived : MessageBase
        {
            public ArraySegment<byte> Data;
        }

        /// <summary>
        /// Dispatched by Close before the connection is disposed, while the module still reports
        /// itself as connected.
        /// </summary>
        public class Closing : MessageBase
        {
        }
        
        /// <summary>
        /// A single reused instance is dispatched through NotifyClosed.
        /// </summary>
        public class Closed : MessageBase
        {
            public KickReason Reason;  // 연결 종료 사유
            public List<string> Details; // Additional info.
        }
        #endregion

        #region Connection Repair
        /// <summary>
        /// Dispatched when the connection starts an automatic repair, and again when a manual retry
        /// is chosen.
        /// </summary>
        public class SessionRepairing : MessageBase
        {
        }

        /// <summary>
        /// Dispatched with a true result when a repair succeeds, and with false and the failure
        /// code when it fails.
        /// </summary>
        public class SessionRepaired : SuccessMessageBase
        {
            public HandshakeResultCode Code;
        }
        /// <summary>
        /// 연결 복구 요청.
        /// SessionRepairFailed에서 발생.
        /// Try 항목이 False로 돌아왔으면 연결 종료 상황이므로
        /// Closed 메시지가 바로 따라서 발생합니다.
        /// </summary>
        public class DecideRepairRequest : RequestBase
        {
            /// <summary>
            /// False closes at once with IllegalSessionID; true retries the repair, but only while
            /// the state is still Disconnected.
            /// </summary>
            public bool Try;
        }
        #endregion

        #region Server Message Dispatch
        // 서버에서 오는 패킷을 처리할 protocol 인스턴스.
        private SSEProtocol protocol;

        /// <summary>
        /// The old protocol's handlers are removed before the new one is registered, so types are
        /// never registered twice; a null protocol also closes and drops the shared writer and
        /// stream.
        /// </summary>
        public void SetProtocol(SSEProtocol protocol_)
        {
            UnregisterProtocol();
            protocol = protocol_;
            RegisterProtocol();

            if (protocol != null)
            {
                stream = new MemoryStream();
                writer = new BinaryWriter(stream);
            }
            else
            {
                if (writer != null)
                {
                    writer.Close();
                    writer = null;
                }
                if (stream != null)
                {
                    stream.Dispose();
                    stream = null;
                }
            }
        }

        /// <summary>
        /// 받은 데이터를 처리하는 함수.
        /// protocol에 정의된 해당 패킷 타입을 찾아
        /// 받은 메시지인지 확인하고 reqToId에서 매칭되는 요청 메시지를 찾아 병합하고 응답 처리를 한다.
        /// </summary>
        private void Dispatch(ArraySegment<byte> seg)
        {
            MessageCore msg;
            // Reads the segment in place over its own array without copying the payload.
            using (var ms = new MemoryStream(seg.Array, seg.Offset, seg.Count))
            using (var br = new BinaryReader(ms))
            {
                // The first four bytes are the packet id, matching what SerializePacketHeader
                // writes.
                int id = br.ReadInt32();
                Type type = protocol.ToType(id);
                if (type == null)
                {
                    Debug.LogError("SSEModule.Dispatch(): Protocol invalid. No such packetId: " + id);
                    return;
                }

                msg = GameSystem.MessageSerializer.Deserialize(br, type);
                if(msg == null)
                {
                    Debug.LogError("SSEModule.Dispatch(): Deserialize failed: " + id + " / " + type.Name + " / " + seg.Count);
                    return;
                }
            }
            
            // Plain messages are re-dispatched to game code on TO_CLIENT, request types are
            // treated as replies, and any other type is dropped silently.
            MessageBase msgBase = msg as MessageBase;
            if(msgBase != null)
            {
                msgBase.Dispatch(TO_CLIENT);
                return;
            }

            ChannelRequestBase req = msg as ChannelRequestBase;
            if(req != null)
            {
                DispatchRequest(req);
                return;
            }
        }
        
        private void DispatchRequest(ChannelRequestBase req)
        {
            // The reply carries the MatchId that HandleRequest assigned to the original request,
            // so the lookup goes by id back to that request object.
            ChannelRequestBase reply = reqToId.GetOrDefaultBySecond(req.MatchId);
            if (reply == null)
            {
                Debug.LogError("SSEModule.DispatchRequest(): No matched request: " + req.GetType() + " / " + req.MatchId);
                return;
            }

            // merge data
            GameSystem.MessageSerializer.MergeRequestReply(reply, req);

            // Removing the entry after replying keeps ProcessPendingRequest from answering the
            // same request a second time.
            reply.Reply();

            reqToId.RemoveFirst(reply);
        }

        /// <summary>
        /// Runs when the DecideRepairRequest sent from SessionRepairFailed gets its answer.
        /// </summary>
        [ReplyHandler]
        private void Handler(DecideRepairRequest req)
        {
            if (req.Try == false)
            {
                CurrentState = State.Closed;
                // 세션 복구를 하지 않고 바로 접속 종료
                NotifyClosed(KickReason.IllegalSessionID);
                return;
            }
            // A state other than Disconnected means the module has moved on, for example through
            // Close, so there is no session left to retry.
            if (CurrentState != State.Disconnected)
            {
                Debug.LogError("SSEModule.Handler(DecideRepairRequest): Already closed totally.");
                return;
            }
            connection.RetrySessionRepair();

            // 복구를 시도한다고 알림.
            new SessionRepairing().Dispatch();
        }

        /// <summary>
        /// Bound to every MessageBase type of the protocol; it rejects types not marked ToServer
        /// and sends made while not connected, and otherwise reuses the shared stream for the
        /// packet.
        /// </summary>
        private void HandleMessage(MessageCore msg)
        {
            var msgType = msg.GetType();
            if (!HasDirection(msgType, MessageDirection.ToServer))
            {
                Debug.LogError("SSEModule.HandleMessage(): Can't send ToClient message to server: " + msgType);
                return;
            }
            if (!IsConnected)
            {
                Debug.LogError("SSEModule.HandleMessage(): Not connected: " + msgType);
                return;
            }

            // Writing the header rewinds the stream to 0, so every packet overwrites the previous
            // one from the start.
            SerializePacketHeader(msgType);

            if (SerializeWithoutFilter(msg) == false)
            {
                Debug.LogError("SSEModule.HandleMessage(): Serializing failed: " + msgType);
                return;
            }

            Send(stream);
        }

        /// <summary>
        /// Bound to every non-message protocol type. While disconnected, a request is answered at
        /// once as channel-closed so its caller still gets a reply.
        /// </summary>
        private void HandleRequest(MessageCore msgCore)
        {
            var msgType = msgCore.GetType();
            if (!HasDirection(msgType, MessageDirection.ToServer))
            {
                Debug.LogError("SSEModule.HandleRequest(): Can't send ToClient request to server: " + msgType);
                return;
            }

            ChannelRequestBase request = msgCore as ChannelRequestBase;
            if (!IsConnected)
            {
                request.SetChannelClosed();
                request.Reply();
                return;
            }

            // generate id
            matchId = ChannelRequestBase.GetNextMatchId(matchId);
            request.MatchId = matchId;
            reqToId.Add(request, request.MatchId);

            SerializePacketHeader(msgType);

            if (SerializeWithoutFilter(request) == false)
            {
                Debug.LogError("SSEModule.HandleRequest(): Serializing failed: " + msgType);
                return;
            }

            Send(stream);
        }

        /// <summary>
        /// MessageBase subclasses are routed to HandleMessage in both dispatch directions, and
        /// every other registered type goes to HandleRequest as a request only.
        /// </summary>
        private void RegisterProtocol()
        {
            if (protocol == null)
                return;

            foreach (var kVal in protocol.TypeToInfo)
            {
                var type = kVal.Key;
                if (type.IsSubclassOf(typeof(MessageBase)))
                {
                    GameSystem.Dispatcher.Register(type, new Action<MessageCore>(this.HandleMessage), TO_SERVER, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Both);
                }
                else
                {
                    GameSystem.Dispatcher.Register(type, new Action<MessageCore>(this.HandleRequest), TO_SERVER, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Request);
                }
            }
        }

        /// <summary>
        /// Uses exactly the same arguments as RegisterProtocol so that each registration is matched
        /// and removed.
        /// </summary>
        private void UnregisterProtocol()
        {
            if (protocol == null)
                return;

            foreach (var kVal in protocol.TypeToInfo)
            {
                var type = kVal.Key;
                if (type.IsSubclassOf(typeof(MessageBase)))
                {
                    GameSystem.Dispatcher.Unregister(type, new Action<MessageCore>(this.HandleMessage), TO_SERVER, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Both);
                }
                else
                {
                    GameSystem.Dispatcher.Unregister(type, new Action<MessageCore>(this.HandleRequest), TO_SERVER, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Request);
                }
            }
        }
        #endregion

        #region
        /// <summary>
        /// Created by Open and disposed and nulled by Close; Update skips I/O while it is null.
        /// </summary>
        private SilvervineServerEngine.Connection connection;

        /// <summary>
        /// These are shared by all outgoing packets and exist only while a protocol is set.
        /// </summary>
        private MemoryStream stream;
        private BinaryWriter writer;

        /// <summary>
        /// Holds the last match id handed out, and it is advanced through
        /// ChannelRequestBase.GetNextMatchId.
        /// </summary>
        private int matchId = 0;
        /// <summary>
        /// Holds the requests still waiting for a reply, keyed both ways so a reply id finds its
        /// request and a request can be removed directly.
        /// </summary>
        private BiDictionary<ChannelRequestBase, int> reqToId = new BiDictionary<ChannelRequestBase, int>();
        MessageReceived receivedMsg = new MessageReceived();
        /// <summary>
        /// Details starts as an empty list so that NotifyClosed can clear it when no details are
        /// given.
        /// </summary>
        Closed closedMsg = new Closed()
        {
            Details = new List<string>()
        };

        public override void OnRegistered()
        {
            CurrentState = State.Closed;
        }

        /// <summary>
        /// PerformIO is called once per update, only while a connection exists.
        /// </summary>
        public override void Update()
        {
            if (connection == null)
            {
                return;
            }

            connection.PerformIO();
        }

        /// <summary>
        /// Handlers are unregistered before closing so no outgoing message reaches a module that is
        /// going away.
        /// </summary>
        public override void OnUnregistering()
        {
            SetProtocol(null);
            Close();
        }
        
        /// <summary>
        /// 서버에 접속하는 함수
        /// </summary>
        /// <param name="gameName">
        /// 어떤 게임으로 접속하는지 나타내는 문자열.
        /// Silvervine 서버에서 현재 GameMode를 체크하기 위해 사용합니다.
        /// </param>
        /// <param name="serverEndpoint">gs-server 주소 (ip 또는 domain)</param>
        /// <param name="loginParams">gs-server 접속 파라미터 리스트</param>
        public void Open(string gameName, string serverEndpoint, List<string> loginParams)
        {
            ConnectionArgument connectionArguemnt = new ConnectionArgument();
            connectionArguemnt.ServerEndpoint = serverEndpoint;
            connectionArguemnt.GameName = gameName;
            connectionArguemnt.ConnectTimeoutMS = new int[] { 1000, 2000};
            connectionArguemnt.LoginParameters = loginParams;
            connection = new Connection(connectionArguemnt, this);
            connection.Start();
            
            // The Opening state is what HandshakeFailed and KickedByServer check to report a
            // failed Opened instead of a Closed.
            CurrentState = State.Opening;
        }
        
        /// <summary>
        /// 서버 연결을 종료하고 Closed 메시지를 보낸다.
        /// </summary>
        public void Close()
        {
            // Close does nothing when the module is already Closed or Disconnected, so it sends no
            // second Closing or Closed.
            if (IsClosed)
            {
                return;
            }

            new Closing().Dispatch();
            
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }

            this.SessionId = 0;

            CurrentState = State.Closed;

            // A local close is reported as LogicalLogout and also fails every request still
            // pending.
            NotifyClosed(KickReason.LogicalLogout);
        }
        
        /// <summary>
        /// Raw send for callers that build their own bytes; it returns false instead of queuing
        /// while not connected.
        /// </summary>
        public bool Send(byte[] buf)
        {
            if (IsConnected == false)
            {
                return false;
            }

            connection.EnqueueGameLogicMessageToServer(buf);
            return true;
        }
        #endregion

        #region Connection Callback
        /// <summary>
        /// Debug and Info go to Debug.Log with the level shown; Warn and Error go to
        /// Debug.LogWarning without the level; any other level is not printed.
        /// </summary>
        void IConnectionCallback.DebugLog(SLogLevel lv, string msg)
        {
            if(lv < SseLogLevel)
                return;

            var now = DateTime.Now;
            switch (lv)
            {
                case SLogLevel.Debug:
                case SLogLevel.Info:
                    Debug.Log("[Silvervine] " + now.ToLongTimeString() + ": " + lv + ":" + msg);
                    break;
                case SLogLevel.Warn:
                case SLogLevel.Error:
                    Debug.LogWarning("[Silvervine] " + now.ToLongTimeString() + ": " + msg);
                    break;
            }
        }

        /// <summary>
        /// A failed Opened is sent only while Opening. The state becomes Closed in every case, and
        /// no Closed message is sent.
        /// </summary>
        void IConnectionCallback.HandshakeFailed(HandshakeResultCode code)
        {
            if (CurrentState == State.Opening)
            {
                new Opened()
                {
                    Success = false,
                    Code = code,
                    SessionId = 0,
                    Details = null
                }.Dispatch();
            }
            CurrentState = State.Closed;
        }

        void IConnectionCallback.LoginCompleted(long sessionId, List<string> details)
        {
            this.CurrentState = State.Opened;
            this.SessionId = sessionId;
            new Opened()
            {
                Success = true,
                Code = HandshakeResultCode.Ok,
                SessionId = sessionId,
                Details = details
            }.Dispatch();
        }
        
        /// <summary>
        /// Without a protocol the raw bytes are forwarded as MessageReceived; with one, they are
        /// decoded by Dispatch.
        /// </summary>
        void IConnectionCallback.ReceivedGameLogicMessageFromServer(ArraySegment<byte> data)
        {
            if(protocol == null)
            {
                receivedMsg.Data = data;
                receivedMsg.Dispatch();
                receivedMsg.Data = default(ArraySegment<byte>);
                return;
            }

            Dispatch(data);
        }

        void IConnectionCallback.KickedByServer(KickReason reason, List<string> details)
        {
            State oldState = CurrentState;
            CurrentState = State.Closed;

            // A kick during Opening is reported as a failed Opened with the Blocked code, and no
            // Closed is sent.
            if (oldState == State.Opening)
            {
                new Opened()
                {
                    Success = false,
                    Code = HandshakeResultCode.Blocked,
                    SessionId = 0,
                    Details = details
                }.Dispatch();
                return;
            }
            else
            {
                Debug.LogWarning("SSEModule.KickedByServer(): " + reason);
                Debug.LogWarning(details.DumpString("\n"));
                // Any later kick closes with the server's reason and details and fails all pending
                // requests.
                NotifyClosed(reason, details);
            }
        }

        void IConnectionCallback.SessionRepairStarted()
        {
            Debug.Log("SSEModule.SessionRepairing(): ");
            this.CurrentState = State.Repairing;
            new SessionRepairing().Dispatch();
        }

        void IConnectionCallback.SessionRepairSucceeded()
        {
            Debug.Log("SSEModule.SessionRepairSucceeded(): ");
            this.CurrentState = State.Opened;
            new SessionRepaired()
            {
                Code = HandshakeResultCode.Ok
            }.DispatchResult(true);
        }

        void IConnectionCallback.SessionRepairFailed(HandshakeResultCode code)
        {
            Debug.Log("SSEModule.SessionRepairFailed(): " + code);
            this.CurrentState = State.Disconnected;
            new SessionRepaired()
            {
                Code = code
            }.DispatchResult(false);

            // When manual repair is on, a true result from Request defers the decision to the
            // DecideRepairRequest handler; otherwise the code falls through and closes at once.
            if (UseManualRepair == true)
            {
                var req = new DecideRepairRequest();
                if (req.Request(this) == true)
                {
                    // 처리가 유예되었을 수 있다.
                    return;
                }
            }

            CurrentState = State.Closed;
            NotifyClosed(KickReason.IllegalSessionID);
        }
        #endregion

        #region Closed Notification
        /// <summary>
        /// The reused Closed message takes the caller's details list, or its own list cleared, so
        /// stale details from an earlier close are never resent.
        /// </summary>
        void NotifyClosed(KickReason reason, List<string> details = null)
        {
            closedMsg.Reason = reason;
            if (details != null)
            {
                closedMsg.Details = details;
            }
            else
            {
                closedMsg.Details.Clear();
            }

            closedMsg.Dispatch();

            // 연결이 종료되었으므로, 보류된 요청에 대해서는 실패로 처리한다.
            ProcessPendingRequest();
        }

        /// <summary>
        /// Every pending request is answered as channel-closed and the map is emptied, so no caller
        /// keeps waiting after a disconnect.
        /// </summary>
        private void ProcessPendingRequest()
        {
            foreach (var kVal in reqToId)
            {
                var req = kVal.Key;
                req.SetChannelClosed();
                req.Reply();
            }
            reqToId.Clear();
        }
        #endregion
        #region SSE Controller Support
        /// <summary>
        /// 서버로 보낼 수 있는 message가 맞는지 체크하기 위한 함수
        /// 규칙을 통과하지 못하는 경우 보내지 못한다.
        /// </summary>
        private bool HasDirection(System.Type type, MessageDirection dir)
        {
            // Directions are flags: the check passes when the type's registered direction shares
            // any bit with dir, for example Both passes a ToServer check.
            MessageDirection fromType = protocol.ToDirection(type);
            return (fromType & dir) != 0;
        }

        /// <summary>
        /// 스트림의 처음에 header를 씁니다.
        /// 프로토콜 id를 써넣습니다.
        /// </summary>
        private void SerializePacketHeader(System.Type type)
        {
            // ToId returns 0 for a type the protocol does not know.
            int packetId = (int)protocol.ToId(type);
            
            stream.Position = 0;
            
            // write protocol id.
            writer.Write(packetId);
        }

        private bool SerializeWithoutFilter(MessageCore msg)
        {
            // The filter is cleared so that the whole message is serialized, then it is put back
            // for later local use.
            var save = msg.Filter;
            msg.Filter = null;
            var ret = GameSystem.MessageSerializer.Serialize(writer, msg);
            msg.Filter = save;

            return ret;
        }

        private void Send(MemoryStream memStream)
        {
            // GetBuffer returns the whole internal buffer, which can still hold bytes of a longer
            // earlier packet, so only the bytes up to Position are copied.
            byte[] buf = new byte[memStream.Position];
            System.Buffer.BlockCopy(memStream.GetBuffer(), 0, buf, 0, (Int32)memStream.Position);
            connection.EnqueueGameLogicMessageToServer(buf);
        }
        #endregion
    }
}
