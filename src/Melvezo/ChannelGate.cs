/*
 * Bridges the local message dispatcher and one remote IChannel. Initialize fixes the protocol and
 * direction and must run before Activate. Activate then registers dispatcher handlers for every
 * protocol entry, subscribes to Channel.Received and starts a version handshake; until that
 * succeeds, outgoing handlers drop everything and incoming packets only feed the handshake.
 * Outgoing requests get a token filter recorded in tokenToEntry, so the remote's reply can be
 * restored to the original filter. Incoming requests are kept in reqToEntry until the local reply
 * is sent back. Deactivate answers pending channel requests, unregisters and clears all of this
 * per-session state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;


namespace Melvezo
{
    public class ChannelGate
    {
        /// <summary>
        /// Converts messages to packets and back and supplies the entry table and version messages;
        /// set by Initialize.
        /// </summary>
        public MessageProtocol Protocol;

        // Allowed message direction.
        public MessageDirection Direction;

        // Reversed direction of Direction (Should not be 'Both')
        public MessageDirection CounterDirection;

        /// <summary>
        /// Set by Activate and nulled by Deactivate; every handler and the unregister step
        /// dereference it.
        /// </summary>
        public IChannel Channel;

        /// <summary>
        /// False from Activate until FinishVersionCheck(true). While false, the three outbound
        /// handlers return early and Channel_Received routes every message to the version
        /// handshake.
        /// </summary>
        public bool IsActivated
        {
            get;
            private set;
        }



        // While sending(Dispatch), the message will be returned through
        // HandlerTable directly. It must be excepted by checking this variable.
        private bool isDispatching;


        // Record request messages which are sent through the channel already.
        // Will be cleared on the every activation.
        [SuppressMessage("Microsoft.Performance"
                         , "CA1805:DoNotInitializeUnnecessarily"
                         , Justification = "Do not delete this set-up code.")]
        private Dictionary<TokenFilter, RequestEntry> tokenToEntry = new Dictionary<TokenFilter, RequestEntry>();
        /// <summary>
        /// Requests that came from the remote, keyed by the request instance itself, waiting for
        /// the local reply. tokenToEntry above instead holds our outgoing requests, keyed by the
        /// token placed in their Filter.
        /// </summary>
        private Dictionary<RequestBase, RequestEntry> reqToEntry = new Dictionary<RequestBase, RequestEntry>();
        /// <summary>
        /// Recycled RequestEntry objects shared by both maps; the despawn methods append entries
        /// and the spawn methods take the last one.
        /// </summary>
        private List<RequestEntry> entryPool = new List<RequestEntry>(10);
        /// <summary>
        /// Hands out the token filters for outgoing requests; Activate reseeds it for each session.
        /// </summary>
        private TokenFilterBag tokenBag = new TokenFilterBag();


        /// <summary>
        /// Rejects Both because CounterDirection must be a single direction; in that case it
        /// returns false and leaves every field unchanged.
        /// </summary>
        public bool Initialize(MessageProtocol protocol, MessageDirection dir)
        {
            if (dir == MessageDirection.Both)
            {
                Debug.LogError("ChannelGate.Activate(): dir can't be Both.");
                return false;
            }

            this.Protocol = protocol;
            this.Direction = dir;

            // Example: Direction ToServer gives CounterDirection ToClient; any other single value
            // gives ToServer.
            this.CounterDirection = (Direction == MessageDirection.ToClient) ? MessageDirection.ToServer : MessageDirection.ToClient;

            return true;
        }

        /// <summary>
        /// Returns without touching any state if the channel is not connected, so a failed call
        /// leaves Channel unchanged.
        /// </summary>
        public void Activate( IChannel channel )
        {
            if ( channel.IsConnected == false )
            {
                Debug.LogError( "ChannelGate.Activate(): Channel is closed: " + channel.Id );
                return;
            }

            this.Channel = channel;
            // Reset because a previous session may have left it true; it only becomes true again
            // through the handshake.
            this.IsActivated = false;
            this.isDispatching = false;
            // The two directions use different seeds: 0 for ToClient, int.MinValue for ToServer.
            this.tokenBag.SetSeed(Direction == MessageDirection.ToClient ? 0 : int.MinValue);

            // Runs before registering handlers so no token or request entry from an earlier
            // session can match new traffic.
            ClearRemainedRequest();
            RegisterProtocolHandler();

            // Negotiating version...
            InitiateVersionCheck();
        }

        /// <summary>
        /// Can be reached directly or through ClosedMessageHandler. Deactivating is dispatched on
        /// Channel.Id first.
        /// </summary>
        public void Deactivate()
        {
            // 정상 종료되면 이 메시지가 전송되지 않을 수 있기에, 강제로 전송해준다..
            new Deactivating() { Channel = this.Channel }.Dispatch( Channel.Id );

            // Must come before ClearRemainedRequest, which empties tokenToEntry. The unregister
            // step still needs Channel, which is why it is nulled last.
            ResponseToChannelRequest();
            UnregisterProtocolHandler();
            ClearRemainedRequest();

            this.isDispatching = false;
            this.IsActivated = false;
            this.Channel = null;
        }

        /// <summary>
        /// Outgoing entries return their tokens to tokenBag; incoming entries release theirs
        /// through MessageSerializer.DespawnToken. Both kinds then go back to entryPool.
        /// </summary>
        private void ClearRemainedRequest()
        {
            // 요청(Req)을 처리하기 위해 대기(토큰) 중인 메시지들을 처리한다.
            // 일단 지우자...

            foreach (var pair in (tokenToEntry))
            {
                DespawnRequestingEntry(pair.Value);
            }
            tokenToEntry.Clear();

            foreach (var pair in (reqToEntry))
            {
                DespawnReplyginEntry(pair.Value);
            }
            reqToEntry.Clear();
        }

        /// <summary>
        /// Plain messages always get MessageHandler. A request type gets RequestHandler when
        /// Direction shares a bit with the entry's direction, and ReplyHandler when
        /// CounterDirection does. For example, a ToServer gate registers only RequestHandler for a
        /// ToServer entry and only ReplyHandler for a ToClient entry.
        /// </summary>
        private void RegisterProtocolHandler()
        {
            foreach( var pair in Protocol.IdToEntry )
            {
                MessageProtocol.Entry e = pair.Value;   // e(entry) = pair.Value

                Type msgType = e.Type;
                // An entry whose Filter equals Filter.Override is registered under this channel's
                // Id, so its handler sees only messages tagged with this channel. Otherwise the
                // entry's own filter, possibly null, is used.
                object filter = (e.Filter != null && e.Filter.Equals(Filter.Override)) ? Channel.Id : e.Filter;

                if( e.IsRequest == false )
                {
                    GameSystem.Dispatcher.Register( msgType, (Action<MessageCore>)this.MessageHandler, filter );
                }
                else
                {
                    // Request

                    if( ( Direction & e.Direction ) != 0 )
                    {
                        GameSystem.Dispatcher.Register(
                                                msgType
                                                , (Action<MessageCore>)this.RequestHandler
                                                , filter
                                                , HandlerPriority.Default
                                                , ChoreScheme.MultipleManaged
                                                , DispatchDirection.Request ); // do not dispatch RequestBase by founder
                    }

                    if( ( CounterDirection & e.Direction ) != 0 )
                    {
                        GameSystem.Dispatcher.Register(
                                                msgType
                                                , (Action<MessageCore>)this.ReplyHandler
                                                , filter
                                                , HandlerPriority.Default
                                                , ChoreScheme.MultipleManaged
                                                , DispatchDirection.Reply );
                    }

                }
            }

            // Closed 메시지의 경우에는 원격지에서 온 것이 아니라, 채널에서 내부적으로 만들어 보내는 것이므로 filter 를 Channel.Id 를 넣어준다.
            GameSystem.Dispatcher.Register( 
                                    typeof( ChannelMaster.Unregistered ), (Action<ChannelMaster.Unregistered>)this.ClosedMessageHandler, Channel.Id
                                    , HandlerPriority.Default
                                    , ChoreScheme.MultipleManaged
                                    , DispatchDirection.Both );

            // Subscribed after the dispatcher handlers are in place.
            Channel.Received += this.Channel_Received;

        }

        /// <summary>
        /// Mirrors RegisterProtocolHandler with the same filters and arguments. The Override filter
        /// is recomputed from Channel.Id, so Channel must still be set here.
        /// </summary>
        private void UnregisterProtocolHandler()
        {
            Channel.Received -= this.Channel_Received;

            GameSystem.Dispatcher.Unregister( typeof( ChannelMaster.Unregistered ), (Action<ChannelMaster.Unregistered>)this.ClosedMessageHandler, Channel.Id );

            foreach( var pair in Protocol.IdToEntry )
            {
                MessageProtocol.Entry e = pair.Value;

                Type msgType = e.Type;
                object filter = (e.Filter != null && e.Filter.Equals(Filter.Override)) ? Channel.Id : e.Filter;

                if( e.IsRequest == false )
                {
                    GameSystem.Dispatcher.Unregister( msgType, (Action<MessageCore>)this.MessageHandler, filter );
                }
                else
                {
                    // Request

                    if( ( Direction & e.Direction ) != 0 )
                    {
                        GameSystem.Dispatcher.Unregister( msgType
                                                , (Action<MessageCore>)this.RequestHandler
                                                , filter
                                                , HandlerPriority.Default
                                                , ChoreScheme.MultipleManaged
                                                , DispatchDirection.Request );
                    }

                    if( ( CounterDirection & e.Direction ) != 0 )
                    {
                        GameSystem.Dispatcher.Unregister( msgType
                                                , (Action<MessageCore>)this.ReplyHandler
                                                , filter
                                                , HandlerPriority.Default
                                                , ChoreScheme.MultipleManaged
                                                , DispatchDirection.Reply );
                    }

                }
            }

        }



        // local to remote
        private void MessageHandler( MessageCore msg )
        {
            // isDispatching 상태에서는 검사하지 않는다!
            if ( isDispatching ) return; // 들어오는 동일 메시지는 걸러져야 한다.


            if ( IsActivated == false ) return; // 채널이 활성화(초기화)되었을 때만 전송한다. !!CareFully!!

            // A null packet means the protocol could not convert the message; it is logged and
            // dropped.
            Packet packet = Protocol.ToPacket(msg);
            if ( packet == null )
            {
                Debug.LogError( "ChannelGate.MessageHandler(): Fail to make packet: " + msg.GetType().Name );
                return;
            }

            Channel.Send( packet );
        }

        // local to remote
        private void ClosedMessageHandler( ChannelMaster.Unregistered msg )
        {
            // Registered under this channel's Id, so it runs when ChannelMaster removes this
            // channel.
            Deactivate();
        }

        // local to remote
        private void RequestHandler( MessageCore msg )
        {
            if ( isDispatching ) return; // 들어오는 동일 메시지는 걸러져야 한다.


            if ( IsActivated == false ) return; // 채널이 활성화(초기화)되었을 때만 전송한다.


            // The request's Filter is swapped for a fresh token before serialisation. The entry
            // keeps the original filter, so the reply that comes back carrying the token can be
            // re-routed to it.
            RequestBase req = msg as RequestBase;
            RequestEntry entry = SpawnRequestingEntry(req);
            // Dictionary.Add throws if this token is already a key.
            tokenToEntry.Add(entry.Token, entry);

            req.Filter = entry.Token; // Token!
            Packet packet = Protocol.ToPacket(req);
            if ( packet == null )
            {
                Debug.LogError( "ChannelGate.RequestHandler(): Fail to make packet: " + req.GetType().Name );
                return;
            }

            Channel.Send( packet );

        }

        // local to remote
        private void ReplyHandler( MessageCore msg )
        {
            if ( isDispatching ) return; // 들어오는 동일 메시지는 걸러져야 한다.
            if ( IsActivated == false ) return; // 채널이 활성화(초기화)되었을 때만 전송한다.


            // Only requests that arrived from the remote are known here. reqToEntry is keyed by
            // the request instance, so the local reply must be the same object that
            // Channel_Received passed to Dispatcher.Request.
            RequestBase reply = msg as RequestBase;
            RequestEntry entry = reqToEntry.GetOrDefault(reply);
            if (entry == null) // not found
            {
                Debug.LogError("ChannelGate.ReplyHandler(): Unknown Request: " + reply.GetType().Name);
                return;
            }
            reply.Filter = entry.OriginalFilter; // 되돌려준다.
            Packet packet = Protocol.ToPacket(reply);
            if (packet == null)
            {
                Debug.LogError("ChannelGate.RequestHandler(): Fail to make packet: " + reply.GetType().Name);
                return;
            }


            Channel.Send( packet );

            // Once the reply is sent, the remote request is no longer pending, so its entry and
            // token are released.
            reqToEntry.Remove(reply);
            DespawnReplyginEntry(entry);
        }

        /// <summary>
        /// Scenario
        /// 1: remote runs them.
        /// 2: local runs them.
        /// </summary>
        private void Channel_Received( Packet packet )
        {
            // Packets the protocol cannot decode are ignored.
            MessageCore msg = Protocol.ToMessage(packet);
            if ( msg == null ) return;


            // Before activation, every decoded message is treated as part of the version
            // handshake, and nothing reaches the dispatcher.
            if ( IsActivated == false )
            {
                // 초기화되지 않은 상태이다. 초기화 과정을 진행한다. -> 버전이 유효하여 초기화 과정을 시작했다면, 그 다음은 이 기능이 처리되어야한다.
                ResponseVersionCheck( msg );
                return;
            }

            // 실제 상황에 제대로 배송되어야 한다.
            object filter = !Protocol.IsOverrideFilter(msg.GetType()) ? msg.Filter : Channel.Id;


            // Filter 역시 역방향으로 Dispatch 되어야 한다. Dispatch()/Reply() 는 다시 채널에 역으로 전달되지 않도록 막기 때문이다.
            RequestBase req = msg as RequestBase;
            // isDispatching is set around the dispatch so MessageHandler, registered for the same
            // type, does not send the message straight back over the channel.
            if ( req == null ) // message
            {
                isDispatching = true;
                GameSystem.Dispatcher.Dispatch(msg as MessageBase, filter ); // 메시지는 메시지타입ID로 배달하고 RequestBase 는 TokenFilter 로 라우팅한다.
                isDispatching = false;
                return;
            }

            // A token filter found in tokenToEntry marks the remote's reply to one of our own
            // requests; anything else is a new request from the remote.
            TokenFilter token = req.Filter as TokenFilter; // token filter

            // 돌아오는 요청이라면
            RequestEntry entry;
            if ( token != null && (entry = tokenToEntry.GetOrDefault(token)) != null )
            {
                // Restores the filter the local requester used before replying, so the reply
                // reaches it rather than the token.
                req.Filter = entry.OriginalFilter;

                isDispatching = true;


                GameSystem.Dispatcher.Reply(req );


                isDispatching = false;

                // The round trip is finished, so the token goes back to tokenBag and the entry to
                // the pool.
                tokenToEntry.Remove(entry.Token);
                DespawnRequestingEntry(entry);
                return;
            }

            // 신규 요청


            entry = SpawnReplyingEntry(req);
            // Recorded before Request is dispatched, so ReplyHandler can find the entry when the
            // local reply comes back.
            reqToEntry.Add(entry.Req, entry);
            isDispatching = true;


            GameSystem.Dispatcher.Request(entry.Req , this, filter  );


            isDispatching = false;

        }


        /// <summary>
        /// Only the ToClient side opens the handshake by sending its version; the ToServer side
        /// waits for it.
        /// </summary>
        private void InitiateVersionCheck()
        {
            if( Direction == MessageDirection.ToClient )
            {
                MessageProtocol.Version verMsg = Protocol.GetVersionMessage();
                Packet packet = Protocol.ToPacket( verMsg );
                Channel.Send( packet ); // "Send()" here. not "Dispatch()".
            }
        }

        /// <summary>
        /// The ToServer side expects a Version message, answers with the protocol's VersionResponse
        /// and adopts that answer's Accepted flag. The ToClient side expects a VersionResponse. Any
        /// other message fails the handshake; for example, a ToServer gate receiving a
        /// VersionResponse gets null from the cast and calls FinishVersionCheck(false).
        /// </summary>
        private void ResponseVersionCheck( MessageCore msg )
        {
            if( Direction == MessageDirection.ToServer )
            {
                MessageProtocol.Version ver = msg as MessageProtocol.Version;
                if( ver == null )
                {
                    FinishVersionCheck( false ); // 메시지 자체가 유효하지 않다. -> 불량 프로토콜.
                    return;
                }

                MessageProtocol.VersionResponse resMsg = Protocol.GetVersionResponseMessage( ver );
                Packet packet = Protocol.ToPacket( resMsg );

                Channel.Send( packet ); // "Send()" here. not "Dispatch()".
                FinishVersionCheck( resMsg.Accepted ); // Got Version and send response.

                return;
            }

            if( Direction == MessageDirection.ToClient )
            {
                MessageProtocol.VersionResponse resMsg = msg as MessageProtocol.VersionResponse;
                if( resMsg == null )
                {
                    FinishVersionCheck( false ); // 메시지 자체가 유효하지 않다. -> 불량 프로토콜.
                    return;
                }

                FinishVersionCheck( resMsg.Accepted ); // Got VersionResponse.

                return;
            }
        }

        /// <summary>
        /// Activated is dispatched on Channel.Id on both success and failure, so listeners always
        /// learn the outcome.
        /// </summary>
        private void FinishVersionCheck( bool success )
        {
            IsActivated = success; // 이 값이 true 가 되기 전까지는 메시지의 입출력이 전혀 되지 않는다.

            // 성공/실패 여부 전송
            new Activated() { Success = success, Channel = Channel }.Dispatch( Channel.Id );

            // Failure closes the channel rather than leaving it connected but inactive.
            if( success == false )
            {
                Channel.Close( true );
                // Deactivate() 는 메시지에 의해 이미 불려졌을 것이다.
            }
        }

        /// <summary>
        /// Only pending outgoing requests that are ChannelRequestBase get a channel-closed reply;
        /// ClearRemainedRequest simply discards the rest.
        /// </summary>
        private void ResponseToChannelRequest()
        {
            // 대기중인 요청에 대해서 채널 정지 신호로 응답한다.
            foreach( var pair in tokenToEntry )
            {
                RequestEntry entry = pair.Value;
                ChannelRequestBase req = entry.Req as ChannelRequestBase; // 어플리케이션에서 채널 요청을 처리하는 형식
                if( req == null ) continue;

                req.SetChannelClosed();
                // Without this, the reply would go out under the token instead of the requester's
                // own filter.
                req.Filter = entry.OriginalFilter;
                req.Reply();
            }
        }

        /// <summary>
        /// The token comes from tokenBag, so this entry must be released through
        /// DespawnRequestingEntry.
        /// </summary>
        private RequestEntry SpawnRequestingEntry(RequestBase req)
        {
            var entry = entryPool.Count > 0 ? entryPool.RemoveLast() : new RequestEntry();
            
            entry.Req = req;
            entry.OriginalFilter = req.Filter;
            entry.Token = tokenBag.SpawnNew();

            return entry;
        }
        private void DespawnRequestingEntry( RequestEntry entry)
        {
            tokenBag.Despawn(entry.Token);

            // References are cleared so pooled entries do not keep requests or filters alive.
            entry.Req = null;
            entry.OriginalFilter = null;
            entry.Token = null;

            entryPool.Add(entry);
        }

        /// <summary>
        /// For incoming requests the token is the remote's filter, not one from tokenBag, so
        /// DespawnReplyginEntry releases it through the serializer instead. Token is null if that
        /// filter is not a TokenFilter.
        /// </summary>
        private RequestEntry SpawnReplyingEntry(RequestBase req)
        {
            var entry = entryPool.Count > 0 ? entryPool.RemoveLast() : new RequestEntry();

            entry.Req = req;
            entry.OriginalFilter = req.Filter;
            entry.Token = req.Filter as TokenFilter;

            return entry;
        }
        private void DespawnReplyginEntry(RequestEntry entry)
        {
            GameSystem.MessageSerializer.DespawnToken(entry.Token);

            entry.Req = null;
            entry.OriginalFilter = null;
            entry.Token = null;

            entryPool.Add(entry);
        }


        #region OwnMessage
        /// <summary>
        /// Dispatched on Channel.Id after the handshake; when Success is false, the channel is
        /// closed right after.
        /// </summary>
        public class Activated : MessageBase
        {
            public bool Success;
            public IChannel Channel;
        }

        /// <summary>
        /// Dispatched on Channel.Id at the start of every Deactivate.
        /// </summary>
        public class Deactivating : MessageBase
        {
            public IChannel Channel;
        }
        #endregion


        #region Auxiliary classes/methods
        /// <summary>
        /// Holds the request, the filter it carried before the gate changed it, and the token used
        /// on the wire.
        /// </summary>
        private class RequestEntry
        {
            public RequestBase Req;
            public object OriginalFilter;
            public TokenFilter Token;
        }
        #endregion
    }

}
