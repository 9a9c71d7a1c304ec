// Stand-in for the Photon chat client: no chat service is reachable, so a connect attempt is reported as a disconnect on the next Service() call.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public enum DebugLevel : byte { OFF = 0, ERROR = 1, WARNING = 2, INFO = 3, ALL = 5 }

    public enum ConnectionProtocol : byte { Udp = 0, Tcp = 1, WebSocket = 4, WebSocketSecure = 5 }
}

namespace ExitGames.Client.Photon.Chat
{
    public enum ChatState { Uninitialized, ConnectingToNameServer, Disconnected }

    public enum ChatDisconnectCause { None, ExceptionOnConnect }

    public interface IChatClientListener
    {
        void DebugReturn(DebugLevel level, string message);
        void OnDisconnected();
        void OnConnected();
        void OnChatStateChange(ChatState state);
        void OnGetMessages(string channelName, string[] senders, object[] messages);
        void OnPrivateMessage(string sender, object message, string channelName);
        void OnSubscribed(string[] channels, bool[] results);
        void OnUnsubscribed(string[] channels);
        void OnStatusUpdate(string user, int status, bool gotMessage, object message);
    }

    public class AuthenticationValues
    {
        public string UserId { get; set; }
        public AuthenticationValues(string userId) { UserId = userId; }
    }

    public class ChatChannel
    {
        public readonly string Name;
        public ChatChannel(string name) { Name = name; }
    }

    public class ChatClient
    {
        readonly IChatClientListener listener;

        public ConnectionProtocol TransportProtocol { get; private set; }
        public DebugLevel DebugOut { get; set; } = DebugLevel.ERROR;
        public ChatState State { get; private set; } = ChatState.Uninitialized;
        public ChatDisconnectCause DisconnectedCause { get; private set; }
        public bool CanChat { get { return false; } }   // never connected
        public readonly Dictionary<string, ChatChannel> PublicChannels = new Dictionary<string, ChatChannel>();
        public readonly Dictionary<string, ChatChannel> PrivateChannels = new Dictionary<string, ChatChannel>();

        public ChatClient(IChatClientListener listener, ConnectionProtocol protocol = ConnectionProtocol.Udp)
        {
            this.listener = listener;
            TransportProtocol = protocol;
        }

        // Starts an attempt; it fails on the next Service() since there is no chat service.
        public bool Connect(string appId, string appVersion, AuthenticationValues authValues)
        {
            State = ChatState.ConnectingToNameServer;
            listener.OnChatStateChange(State);
            return true;
        }

        /// <summary>
        /// Service does nothing here but fail a pending Connect: it sets ExceptionOnConnect and
        /// Disconnected, then calls DebugReturn, OnChatStateChange and OnDisconnected in that order
        /// within the same call, whereas Photon's ChatClient.Service sends and receives traffic
        /// with the chat service and dispatches its callbacks.
        /// </summary>
        public void Service()
        {
            if (State != ChatState.ConnectingToNameServer)
                return;
            DisconnectedCause = ChatDisconnectCause.ExceptionOnConnect;
            State = ChatState.Disconnected;
            listener.DebugReturn(DebugLevel.ERROR, "ChatClient: no chat service to connect to");
            listener.OnChatStateChange(State);
            listener.OnDisconnected();
        }

        public void Disconnect()
        {
            if (State == ChatState.ConnectingToNameServer)
                State = ChatState.Disconnected;
        }

        public bool Subscribe(string[] channels) { return false; }
        public bool Unsubscribe(string[] channels) { return false; }
        public bool PublishMessage(string channelName, object message) { return false; }
        public bool SendPrivateMessage(string target, object message) { return false; }
    }
}
