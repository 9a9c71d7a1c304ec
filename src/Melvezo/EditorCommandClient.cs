/*
 * Connects over TCP and brings up a ChannelGate on the resulting channel. Open starts a connect
 * through the TcpChannelConnector under the CHANNEL name. The Connected handler keeps the channel
 * and activates the gate, then the Activated handler dispatches a RefreshCall and a ListCall. The
 * Closed handler and Close both drop the channel reference and cancel the connector, and
 * unregistering the module runs Close.
 */
namespace Melvezo
{
	public class EditorCommandClient : Module
	{
		const string CHANNEL = "EditorCommandServer";

        private TcpChannel channel;

        private TcpChannelConnector connector = new TcpChannelConnector();
        private ChannelGate gate = new ChannelGate();

        public EditorCommandClient()
        {
            // The gate is configured once, at construction and before any Open, with
            // EditorCommandProtocol in the ToClient direction.
            gate.Initialize(new EditorCommandProtocol(), MessageDirection.ToClient);
        }

        /// <summary>
        /// Reports gate activation, which comes after the TCP connect succeeds, not the mere
        /// existence of a channel.
        /// </summary>
        public bool IsConnected { get { return gate.IsActivated; } }


        public override void OnRegistered()
		{
		}

        public override void OnUnregistering()
        {
            Close();
        }

        public void Open(string serverIp, int port = EditorCommandProtocol.DEFAULT_PORT)
		{
			connector.InitiateConnect(serverIp, port, CHANNEL);
		}

        public void Close()
        {
            // Closing the channel and cancelling the connector are independent steps, so Close
            // works both before and after a channel is obtained.
            if (channel != null)
            {
                channel.Close();
                channel = null;
            }
            connector.Cancel();
        }

        [Handler(CHANNEL)]
        void Handler_TcpChannelConnector_Connected(TcpChannelConnector.Connected msg)
        {
            if (msg.Success == false)
            {
                UnityEngine.Debug.LogError("EditorCommandClient.Handler_TcpChannelConnector_Connected(): Failed to connect server: " + msg.ErrorMessage);
                return;
            }

            channel = msg.Channel;

            gate.Activate(channel);
        }

        [Handler(CHANNEL)]
        void Handler_ChannelGate_Activated(ChannelGate.Activated msg)
        {
            if (msg.Success == false)
            {
                UnityEngine.Debug.LogError("EditorCommandClient.Handler_ChannelGate_Activated(): Failed to activate ChannelGate");
                return;
            }

            (new DevCommandManager.RefreshCall()).Dispatch();
            (new Watcher.ListCall()).Dispatch();
        }

        [Handler(CHANNEL)]
        void Handler_ChannelMaster_Closed(ChannelMaster.Unregistered msg)
        {
            UnityEngine.Debug.Log("EditorCommandClient: Server disconnected.");

            channel = null;

            connector.Cancel();
        }

    }

}
