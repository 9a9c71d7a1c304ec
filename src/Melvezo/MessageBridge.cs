/*
 * Joins two Cords so that messages of a shared protocol raised on one Cord's dispatcher are copied
 * into the other Cord's queue. Each Cord owns a MessageBridge, and Connect and Disconnect only
 * queue a call on it. The call's handler then builds a Link on the Cord that is one of its ends.
 * The initiating side installs its LinkHandler and queues Prepared to the other side, which
 * installs its own and raises Opened. Update must run each frame to drain the queue. Tearing down
 * either side sends Closing across so the other side removes its half too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo
{
	public class MessageBridge
	{
		public class ConnectCall : MessageBase
		{
			public Cord Client;
			public Cord Server;
			public MessageProtocol Protocol;
			public object ProtocolFilter;
		}

		public class DisconnectCall : MessageBase
		{
			public Cord Client;
			public Cord Server;
			public MessageProtocol Protocol;
			public object ProtocolFilter;
		}

		public class Opened : MessageBase
		{
			public Link Link;
		}

		public class Closing : MessageBase
		{
			public MessageBridge Sender;
			public Link Link;
		}

		public class Prepared : MessageBase
		{
			public Link Link;
		}

		public class Link
		{
			public Cord Client;
			public Cord Server;
			public Cord Initiator;

			public MessageProtocol Protocol;
			public object ProtocolFilter;

			/// <summary>
			/// Anything that isn't Client maps to Server, and anything else maps to Client.
			/// </summary>
			public Cord GetCounterCord(Cord cord)
			{
				return (Client == cord) ? Server : Client;
			}
		}
		
		/// <summary>
		/// One per installed Link on each side. It listens on this Cord's dispatcher for the
		/// protocol's messages and copies them into the other Cord's queue. It also replays entries
		/// that arrive from the other side.
		/// </summary>
		class LinkHandler
		{
			Link link;
			Cord curCord;
			MessageBridgeQueue counterQueue;

			Dispatcher dispatcher;
			bool isDispatching;
			/// <summary>
			/// Holds the original ReplyAs of each request that came in from the other side.
			/// Dispatch sends the request with this handler as ReplyAs so the reply can be caught.
			/// ReplyHandler then puts the saved value back before returning it.
			/// </summary>
			Dictionary<RequestBase, object> reqToReplyAs = new Dictionary<RequestBase, object>();

            public LinkHandler()
            {
            }
			
			public void Initialize(Link link_, Cord curCord_)
			{
				link = link_;
				curCord = curCord_;

                var cord = link.GetCounterCord(curCord);
				counterQueue = cord.GetQueue();
				dispatcher = curCord_.GetDispatcher();

				Register();
			}
			
			public void Cleanup()
			{
				Unregister();
				ReplyToChannelRequest();
			}

			public void Dispatch(MessageBridgeQueue.Entry e)
			{
				// While an entry from the other side is being raised here, this handler's
				// forwarding handlers see it too; the flag makes them ignore it so it isn't sent
				// straight back.
				isDispatching = true;

				if (e.Direction == DispatchDirection.Both)
				{
					dispatcher.Dispatch(e.Message as MessageBase, e.Filter);
				}
				else
				{
					var req = e.Message as RequestBase;

					if (e.Direction == DispatchDirection.Request)
					{
						reqToReplyAs[req] = req.ReplyAs;
						dispatcher.Request(req, this, req.Filter);
					}
					else
					{
						dispatcher.Reply(req);
					}
				}

				isDispatching = false;
			}
			
			void Register()
			{
				// The client end sends ClientToServer. Messages and requests are forwarded only
				// when the entry's direction includes this side's direction. Replies are watched
				// for requests going the counter way, using this handler as the filter, because
				// Dispatch issued them with this handler as ReplyAs.
				MessageDirection myDir = (link.Client == curCord) ? MessageDirection.ClientToServer : MessageDirection.ServerToClient;
				MessageDirection counterDir = myDir.ToOpposite();

				foreach (var kvp in link.Protocol.IdToEntry)
				{
					var entry = kvp.Value;
					Type type = entry.Type;
					// An entry filter equal to Filter.Override is swapped for the link's
					// ProtocolFilter. Unregister computes the same value so each removal pairs
					// with its registration.
					object filter = (entry.Filter != null && entry.Filter.Equals(Filter.Override)) ? link.ProtocolFilter : entry.Filter;

					if (entry.IsRequest == false)
					{
						if ((myDir & entry.Direction) != 0)
							dispatcher.Register(type, (Action<MessageBase>)MessageHandler, filter, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Both, false);
					}
					else
					{
						if ((myDir & entry.Direction) != 0)
							dispatcher.Register(type, (Action<RequestBase>)RequestHandler, filter, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Request, false);

						if ((counterDir & entry.Direction) != 0)
							dispatcher.Register(type, (Action<RequestBase>)ReplyHandler, this, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Reply, false);
					}
				}
			}
			
			void Unregister()
			{
				MessageDirection myDir = (link.Client == curCord) ? MessageDirection.ClientToServer : MessageDirection.ServerToClient;
				MessageDirection counterDir = myDir.ToOpposite();

				foreach (var kvp in link.Protocol.IdToEntry)
				{
					var entry = kvp.Value;
					Type type = entry.Type;
					object filter = (entry.Filter != null && entry.Filter.Equals(Filter.Override)) ? link.ProtocolFilter : entry.Filter;

					if (entry.IsRequest == false)
					{
						if ((myDir & entry.Direction) != 0)
							dispatcher.Unregister(type, (Action<MessageBase>)MessageHandler, filter, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Both);
					}
					else
					{
						if ((myDir & entry.Direction) != 0)
							dispatcher.Unregister(type, (Action<RequestBase>)RequestHandler, filter, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Request);

						if ((counterDir & entry.Direction) != 0)
							dispatcher.Unregister(type, (Action<RequestBase>)ReplyHandler, this, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Reply);
					}
				}
			}

			void MessageHandler(MessageBase msg)
			{
				// 현재프레임내 에서만 동작을 보장하는 훈수쯤인 Dispatch는 전달하지 않음.
				if (isDispatching)
					return;

				// 일반 메시지면 언제나 전달.
				counterQueue.EnqueueDispatch(link, msg, msg.Filter);
			}

			void RequestHandler(RequestBase req)
			{
				// 현재프레임내 에서만 동작을 보장하는 훈수쯤인 Dispatch는 전달하지 않음.
				if (isDispatching)
					return;

				counterQueue.EnqueueRequest(link, req, req.ReplyAs, req.Filter);
			}

			void ReplyHandler(RequestBase req)
			{
				// 현재프레임내 에서만 동작을 보장하는 훈수쯤인 Dispatch는 전달하지 않음.
				if (isDispatching)
					return;

				// Puts back the ReplyAs saved in Dispatch and drops the map entry before the reply
				// is queued to the other side.
				req.ReplyAs = reqToReplyAs.GetOrDefault(req);
				reqToReplyAs.Remove(req);

				counterQueue.EnqueueReply(link, req);
			}
			
			/// <summary>
			/// Runs on cleanup for requests still waiting for a reply. Only ChannelRequestBase ones
			/// are answered: they are marked closed and sent back with their original ReplyAs.
			/// Every other pending entry is dropped when the map is cleared.
			/// </summary>
			void ReplyToChannelRequest()
			{
				foreach (var kvp in reqToReplyAs)
				{
					var chReq = kvp.Key as ChannelRequestBase;
					if (chReq == null)
						continue;

					chReq.SetChannelClosed();
					chReq.ReplyAs = kvp.Value;

					counterQueue.EnqueueReply(link, chReq);
				}

				reqToReplyAs.Clear();
			}
		}

		Cord curCord;
		Dispatcher dispatcher;
		/// <summary>
		/// Set by Cord.StopCall; DispatchQueue checks it after each entry.
		/// </summary>
		bool stopCommanded;

		List<Link> links = new List<Link>();
		Dictionary<Link, LinkHandler> linkToHandler = new Dictionary<Link, LinkHandler>();

		public MessageBridgeQueue Queue = new MessageBridgeQueue();

		public void Initialize(Cord cord)
		{
			Queue.Clear();
			curCord = cord;

            dispatcher = curCord.GetDispatcher();
            dispatcher.RegisterMethods(this);
		}

		public void Cleanup()
		{
			DisconnectAll();
			Queue.Clear();

            dispatcher.UnregisterMethods(this);
			dispatcher = null;
			curCord = null;
		}

		public void Update()
		{
			DispatchQueue();
		}

		public void Connect(Link link)
		{
			var call = new ConnectCall();
			call.Client = link.Client;
			call.Server = link.Server;
			call.Protocol = link.Protocol;
			call.ProtocolFilter = link.ProtocolFilter;

			// Cord에서 받은다음 동작해야하는것이 아니기에 Both Cord에 전달한다.
			Queue.EnqueueDispatch(null, call, null);
		}

		public void Disconnect(Link link)
		{
			var call = new DisconnectCall();
			call.Client = link.Client;
			call.Server = link.Server;
			call.Protocol = link.Protocol;
			call.ProtocolFilter = link.ProtocolFilter;

			// Cord에서 받은다음 동작해야하는것이 아니기에 Both Cord에 전달한다.
			Queue.EnqueueDispatch(null, call, null);
		}

		[Handler]
		void Handler(ConnectCall call)
		{
			if (call.Client == call.Server)
			{
				Debug.LogError("MessageBridge.Handler(): Client and Server are same.");
				return;
			}
			if (call.Client != curCord && call.Server != curCord)
			{
				Debug.LogError("MessageBridge.Handler(): Client or Server should be current cord.");
				return;
			}

			var link = new Link();
			link.Client = call.Client;
			link.Server = call.Server;
			link.Initiator = curCord;
			link.Protocol = call.Protocol;
			link.ProtocolFilter = call.ProtocolFilter;

			DoConnect(link);
		}

		[Handler]
		void Handler(DisconnectCall call)
		{
			var link = new Link();
			link.Client = call.Client;
			link.Server = call.Server;
			link.Protocol = call.Protocol;
			link.ProtocolFilter = call.ProtocolFilter;

			DoDisconnect(link);
		}

		[Handler]
		void Handler(Closing msg)
		{
			// inside my cord.
			if (msg.Sender == this)
				return;

			// inside counter cord.
			for (int i = 0; i < links.Count; ++i)
			{
				// The Closing came from the other side's NotifyClosing. Removing the matching link
				// here sends a Closing back, which matches nothing because the first side has
				// already removed its link.
				if (IsSame(links[i], msg.Link))
				{
					DoDisconnect(links[i]);
					break;
				}
			}
		}

		[Handler]
		void Handler(Prepared msg)
		{
			// When Prepared reaches the other side, the Initiator isn't this Cord, so this side
			// installs its own half through DoConnect.
			if (msg.Link.Initiator == curCord)
			{
				NotifyOpended(msg.Link);
			}
			else
			{
				DoConnect(msg.Link);
			}
		}

		[Handler]
		void Handler(Cord.StopCall msg)
		{
			stopCommanded = true;
		}

		int FindIndex(Link target)
		{
			for (int i = 0; i < links.Count; ++i)
			{
				if (IsSame(links[i], target))
					return i;
			}
			return -1;
		}
		
		/// <summary>
		/// Client and Server are compared with !=, Protocol with Equals, and Initiator not at all.
		/// That is why the Link built from a DisconnectCall, which has no Initiator, still matches
		/// an installed one. Two null filters count as equal; otherwise a non-null lhs filter must
		/// Equals the rhs one.
		/// </summary>
		bool IsSame(Link lhs, Link rhs)
		{
			if (lhs.Client != rhs.Client)
				return false;

			if (lhs.Server != rhs.Server)
				return false;
			
			if (lhs.Protocol.Equals(rhs.Protocol) == false)
				return false;

			if (lhs.ProtocolFilter == null && rhs.ProtocolFilter == null)
				return true;

			if (lhs.ProtocolFilter != null && lhs.ProtocolFilter.Equals(rhs.ProtocolFilter) == false)
				return false;

			return true;
		}

		void DisconnectAll()
		{
			while (links.Count > 0)
				DoDisconnect(links[0]);
		}

		bool DoConnect(Link link)
		{
			if (FindIndex(link) != -1)
			{
				Debug.LogError("MessageBridge.DoConnect(): Connection already exist: "
					+ link.Client.Id + " / " + link.Client.Name + " / "
					+ link.Server.Id + " / " + link.Server.Name + " / "
					+ link.Initiator.Id + " / " + link.Initiator.Name + " / "
					+ link.Protocol.GetType().Name + " / "
					+ link.ProtocolFilter);
				return false;
			}

			InstallLink(link);
			
			// The initiator installs first and queues Prepared to the other Cord. That Cord runs
			// DoConnect with a foreign Initiator, installs its half, and raises Opened.
			if (link.Initiator == curCord)
			{
				// DoConnect를 요청한 Initiator측에서 먼저 Link메시지를 반대편에 전달.
				var msg = new Prepared();
				msg.Link = link;

				var cord = link.GetCounterCord(curCord);
				var queue = cord.GetQueue();
				queue.EnqueueDispatch(null, msg, null);
			}
			else
			{
				NotifyOpended(link);
			}

			return true;
		}

		bool DoDisconnect(Link link)
		{
			int index = FindIndex(link);
			if (index == -1)
			{
				Debug.LogError("MessageBridge.DoDisconnect(): Connection already exist: "
					+ link.Client.Id + " / " + link.Client.Name + " / "
					+ link.Server.Id + " / " + link.Server.Name + " / "
					+ link.Initiator.Id + " / " + link.Initiator.Name + " / "
					+ link.Protocol.GetType().Name + " / "
					+ link.ProtocolFilter);
				return false;
			}

			// Listeners get Closing while the handler is still installed. UninstallLink then
			// unregisters it and answers any pending channel requests.
			NotifyClosing(link);
			UninstallLink(index);

			return true;
		}

		void NotifyOpended(Link link)
		{
			var msg = new Opened();
			msg.Link = link;
			msg.Dispatch();
		}

		void NotifyClosing(Link link)
		{
			var msg = new Closing();
			msg.Sender = this;
			msg.Link = link;
			// Raised here first, where Handler(Closing) skips it because Sender is this bridge. It
			// is then queued to the other Cord so that bridge removes its matching link.
			msg.Dispatch();

			var cord = link.GetCounterCord(curCord);
			var queue = cord.GetQueue();
			queue.EnqueueDispatch(null, msg);
		}

		void InstallLink(Link link)
		{
			var handler = new LinkHandler();
			handler.Initialize(link, curCord);

			links.Add(link);
			linkToHandler.Add(link, handler);
		}
		
		void UninstallLink(int index)
		{
			var link = links[index];

			var handler = linkToHandler[link];
			handler.Cleanup();

			linkToHandler.Remove(link);
			links.RemoveAt(index);
		}

		void DispatchQueue()
		{
			var entries = Queue.BeginDequeue();
			for (int i = 0; i < entries.Count; ++i)
			{
				var e = entries[i];

				// Entries without a Link, such as those from Connect, Disconnect, DoConnect and
				// NotifyClosing, go straight to this Cord's dispatcher. Linked entries go through
				// their handler so its forwarders skip them.
				if (e.Link == null)
				{
					switch (e.Direction)
					{
					case DispatchDirection.Request:
						dispatcher.Request(e.Message as RequestBase, e.ReplyAs, e.Filter);
						break;
					case DispatchDirection.Reply:
						dispatcher.Reply(e.Message as RequestBase);
						break;
					case DispatchDirection.Both:
						dispatcher.Dispatch(e.Message as MessageBase, e.Filter);
						break;
					}
				}
				else
				{
					var handler = linkToHandler.GetOrDefault(e.Link);
					if (handler == null)
					{
						Debug.LogError("MessageBridge.DispatchQueue(): No such Link.");
						continue;
					}

					handler.Dispatch(e);
				}

				// After a Cord.StopCall the loop stops early. EndDequeue still resets and pools
				// every entry, so unprocessed ones are discarded.
				if (stopCommanded)
					break;
			}

			Queue.EndDequeue();
		}
	}
}
