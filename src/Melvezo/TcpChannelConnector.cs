/*
 * Opens one TCP connection as a chore coroutine. InitiateConnect starts it, and the coroutine
 * begins an async connect and waits on a callback signal. It then completes the connect, wraps a
 * connected client in a TcpChannel and dispatches a Connected message through Cord with TargetId.
 * Only one attempt runs at a time, marked by connectChore; Cleanup or Cancel drop a pending
 * attempt and close its client.
 */
using UnityEngine;
using System;
using System.Net.Sockets;
using System.Collections;

/*
 *  Simple TCP Channel Connector
 *  Just connects one time.
 */

namespace Melvezo
{
    public class TcpChannelConnector
    {
        /// <summary>
        /// Success is true only when a channel was created; ErrorMessage comes from the exception
        /// EndConnect threw, and is null otherwise.
        /// </summary>
        public class Connected : MessageBase
        {
            public bool Success;
            public TcpChannel Channel;
            public string ErrorMessage;
        }

        public string ServerName;
        public int TargetPort;
        public string TargetId;

        private TcpClient tcpClient;
        private Chore connectChore = null;

        public bool IsConnecting { get { return (connectChore != null); } }

        public TcpChannel Channel { get; private set; }

        public TcpChannelConnector()
        {
        }

        public bool InitiateConnect()
        {
            return InitiateConnect(ServerName, TargetPort, TargetId);
        }

        /// <summary>
        /// Returns false while an attempt is pending. The targets are stored, so the parameterless
        /// overload repeats this attempt.
        /// </summary>
        public bool InitiateConnect(string serverName, int port, string id)
        {
            if (connectChore != null)
            {
                Debug.LogWarning("TcpChannelConnector.InitiateConnect(): Already trying to connect");
                return false;
            }

            ServerName = serverName;
            TargetPort = port;
            TargetId = id;
            // Assigned before it runs: a connect that fails at once finishes the chore inside
            // Execute, and its own 'connectChore = null' must not be overwritten afterwards.
            connectChore = Chore.Create(this.ConnectChore);
            connectChore.Execute();

            return true;
        }

        public void Cancel()
        {
            Cleanup();
        }

        /// <summary>
        /// Does nothing when no attempt is pending, so a channel from a finished attempt is kept.
        /// </summary>
        public void Cleanup()
        {
            if (connectChore == null)
                return;

            connectChore.Reset();
            connectChore = null;

            if (tcpClient != null)
            {
                tcpClient.Close();
                tcpClient = null;
            }

            Channel = null;
        }

        private IEnumerator ConnectChore()
        {
            tcpClient = new TcpClient();
            var signal = WaitFor.AsyncCallback();

            try
            {
                tcpClient.BeginConnect(ServerName, TargetPort, (AsyncCallback)signal, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                yield break;
            }

            yield return signal;

            string errorMessage = null;

            try
            {
                // A failed connect throws here; its message is kept for the Connected message
                // rather than thrown.
                tcpClient.EndConnect(signal.Result);
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
            }

            if (tcpClient.Connected)
            {
                Channel = new TcpChannel();
                Channel.Initialize(TargetId, tcpClient);

                // The channel now owns the client; clearing the field keeps a later Cleanup from
                // closing it.
                tcpClient = null;
            }

            Cord.Dispatch(new Connected() { Success = (Channel != null), ErrorMessage = errorMessage, Channel = Channel }, TargetId);
            connectChore = null;
        }
    }
}
