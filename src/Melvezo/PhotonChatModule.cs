/*
 * Wraps a Photon Chat ChatClient in a Module. OnRegistered creates the client, Update pumps it
 * through Service, and OnUnregistering disconnects it. Outgoing calls such as Connect, Subscribe,
 * Send and SendTo are passed straight to the client. Incoming IChatClientListener callbacks arrive
 * during Service and are turned into message objects sent through MessageBase.Dispatch. Each
 * message type has a single instance that is reused, so every callback overwrites its fields, and
 * listeners must copy any data they want to keep. The forwarding properties read chatClient, so
 * they only work after OnRegistered has run.
 */
using ExitGames.Client.Photon;
using ExitGames.Client.Photon.Chat;
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Melvezo {
    public class PhotonChatModule : Module, IChatClientListener {
        public string AppId;
		public string UserId;
        public string Version = "1.0";

        private ChatClient chatClient;

		public class Connected : MessageBase {
			public bool Connection;
			public ChatDisconnectCause Cause;
		}

		public class StateChanged : MessageBase {
			public ExitGames.Client.Photon.Chat.ChatState State;
		}

		public class Subscribed : MessageBase {
			public string Channel;
			public bool Connection;
		}

		public class MessageReceived : MessageBase {
			public string Channel;
			public bool Private; // user-to-user oriented.
			public string Sender;
			public object Message;
		}

		public class UserStatusChanged : MessageBase {
			public string User;
			public int Status;
			public object StatusObject;
		}

		private Connected connectedMsg = new Connected();
		private StateChanged stateChangedMsg = new StateChanged();
		private Subscribed subscribedMsg = new Subscribed();
		private MessageReceived messageReceivedMsg = new MessageReceived();
		private UserStatusChanged userStatusChangedMsg = new UserStatusChanged();

        public ExitGames.Client.Photon.DebugLevel DebugLevel {
            get { return chatClient.DebugOut; }
            set { chatClient.DebugOut = value; }
        }

        public Dictionary<string, ChatChannel> PublicChannels {
            get { return chatClient.PublicChannels; }
        }

        public Dictionary<string, ChatChannel> PrivateChannels {
            get { return chatClient.PrivateChannels; }
        }

        public ChatState State {
            get { return chatClient.State; }
        }

        public bool CanChat {
            get { return chatClient.CanChat; }
        }

        //--------------------

        public override void OnRegistered() {
            // WebGL builds use secure WebSockets because a browser cannot open a raw TCP socket;
            // every other platform uses TCP.
            var protocol = ApplicationEx.IsForWebGL ? ConnectionProtocol.WebSocketSecure : ConnectionProtocol.Tcp;
            chatClient = new ChatClient(this, protocol);
        }

		public override void Update() {
			chatClient.Service();
		}

		public override void OnUnregistering() {
			chatClient.Disconnect();
		}

		//-------------

		public bool Connect() {
			// Connect refuses to start without both ids and reports this by returning false, not
			// by throwing.
			if (this.AppId.IsNullOrEmpty() || this.UserId.IsNullOrEmpty()) {
				Debug.LogError("PhotonChatModule.OnRegistered(): Failed: " + this.AppId + " / " + this.UserId);
				return false;
			}

			// The version sent to the server comes from the game config, not from the Version
			// field, and falls back to "undefined" when the lookup yields null.
			string version = GameSystem.Config["Version"] ?? "undefined";

			return chatClient.Connect(this.AppId, version, new AuthenticationValues(this.UserId));
		}

		/// <summary>
		/// The returned bool only reports whether the request was queued. The result for each
		/// channel arrives later through OnSubscribed.
		/// </summary>
		public bool Subscribe(params string[] channels) {
			return chatClient.Subscribe(channels);
		}

		public bool Unsubscribe(params string[] channels) {
			return chatClient.Unsubscribe(channels);
		}

        public bool Send(string channel, object messageObj) {
            // When the client cannot chat yet, the call returns false and nothing is queued.
            if (!CanChat) {
                return false;
            }

            return chatClient.PublishMessage(channel, messageObj);
        }

        public bool SendTo(string user, object messageObj) {
            if (!CanChat) {
                return false;
            }

			return chatClient.SendPrivateMessage(user, messageObj);
        }

		//=================

		void IChatClientListener.DebugReturn(DebugLevel level, string message) {
			// Photon debug levels rise with verbosity, so a message is dropped when it is more
			// verbose than DebugOut. For example, with DebugOut at WARNING, INFO messages are
			// skipped.
			if (level > DebugLevel) {
				return;
			}

			Debug.Log("PhotonChatModule.DebugReturn(): " + level + " / " + message);
		}

		void IChatClientListener.OnConnected() {
			connectedMsg.Connection = true;
			connectedMsg.Cause = ChatDisconnectCause.None;
			connectedMsg.Dispatch();
		}

		void IChatClientListener.OnDisconnected() {
			Reset();

			connectedMsg.Connection = false;
			// The cause is read from the client at callback time, so it describes the disconnect
			// that just happened.
			connectedMsg.Cause = chatClient.DisconnectedCause;
			connectedMsg.Dispatch();
		}

		void IChatClientListener.OnChatStateChange(ChatState state) {
			stateChangedMsg.State = state;
			stateChangedMsg.Dispatch();
		}

		void IChatClientListener.OnSubscribed(string[] channels, bool[] results) {
			// channels and results are parallel arrays. Each channel gets its own dispatch, keyed
			// by its name, with Connection set to that channel's result.
			for (int i = 0; i < channels.Length; ++i) {
				string channelName = channels[i];

				subscribedMsg.Connection = results[i];
				subscribedMsg.Channel = channelName;
				subscribedMsg.Dispatch(channelName);
			}
		}

		void IChatClientListener.OnUnsubscribed(string[] channels) {
			for (int i = 0; i < channels.Length; ++i) {
				string channelName = channels[i];

				// Unsubscribing reuses the Subscribed message with Connection false, so listeners
				// for a channel tell joining from leaving by that flag.
				subscribedMsg.Connection = false;
				subscribedMsg.Channel = channelName;
				subscribedMsg.Dispatch(channelName);
			}
		}

		void IChatClientListener.OnGetMessages(string channelName, string[] senders, object[] messages) {
			// Channel is set once for the batch. senders and messages are parallel, and each pair
			// is dispatched separately, keyed by the channel name.
			messageReceivedMsg.Channel = channelName;

			for (int i = 0; i < senders.Length; ++i) {
				string sender = senders[i];

				messageReceivedMsg.Sender = sender;
				messageReceivedMsg.Message = messages[i];
				messageReceivedMsg.Dispatch(channelName);
			}
		}

		void IChatClientListener.OnPrivateMessage(string sender, object message, string channelName) {
			// Private messages reuse the same message type, keyed by the private channel name the
			// client reports.
			messageReceivedMsg.Channel = channelName;
			messageReceivedMsg.Sender = sender;
			messageReceivedMsg.Message = message;
			messageReceivedMsg.Dispatch(channelName);
		}

		void IChatClientListener.OnStatusUpdate(string user, int status, bool gotMessage, object message) {
			userStatusChangedMsg.User = user;
			userStatusChangedMsg.Status = status;
			// StatusObject is null unless the update carried a status message.
			userStatusChangedMsg.StatusObject = gotMessage ? message : null;
			userStatusChangedMsg.Dispatch();
		}

        //-------------

        private void Reset() {
        }
    }
}
