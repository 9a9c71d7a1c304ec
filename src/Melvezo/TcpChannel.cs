/*
 * A full-duplex TCP channel that frames each message as a 4-byte length header followed by that
 * many body bytes, using the stream's asynchronous Begin/End reads and writes. The I/O callbacks
 * run under lockObj and only add packets to lists or change curState. Update swaps those lists
 * into buffers, hands received packets to Received and returns them and the sent packets to the
 * packet pool. Initialize must succeed before anything else, since it starts the read loop.
 * Errors, end of stream and close signals move the channel toward Closed, and the Update after
 * that frees the client and unregisters the channel.
 */
using UnityEngine;
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;

/*
 *  Full-duplex TCP channel
 *        <------>
 *   <------------------>  
 */

namespace Melvezo 
{
    public class TcpChannel : IChannel
    {
        public string Id { get; private set; }
        /// <summary>
        /// Only Opened counts, and the read and write handlers test this, so completions that
        /// arrive after closing has begun do nothing.
        /// </summary>
        public bool IsConnected { get { return (curState == State.Opened); } }
        public bool IsClosing { get { return (curState == State.Closing) || (curState == State.ClosingGracefully) || (curState == State.ClosedGracefully); } }

        /// <summary>
        /// Holds the stack trace of the exception or end of stream that started closing; Initialize
        /// sets it to empty.
        /// </summary>
        public string ClosingReason { get; private set; }

        public TcpClient TcpClient { get; private set; }
        /// <summary>
        /// Fetched from TcpClient on each use, so it works only between Initialize and the Update
        /// that runs CleanupResources.
        /// </summary>
        public NetworkStream Stream { get { return this.TcpClient.GetStream(); } }
        public Socket Socket { get { return TcpClient.Client; } }
        public EndPoint Remote { get { return Socket.RemoteEndPoint; } }
        
        private const int HEADER_SIZE = 4;


        /// <summary>
        /// Header values that are not body lengths; Close is negative, which no length can be, and
        /// is written in place of a length to announce a graceful close.
        /// </summary>
        private enum Signal
        {
            Close = -1,
        }

        /// <summary>
        /// Transitions: Closed to Opened in Initialize; Opened to ClosingGracefully in Close, then
        /// to ClosedGracefully once the signal is written or the peer's signal arrives; any error
        /// or end of stream to Closing; Update takes both Closing and ClosedGracefully to Closed.
        /// </summary>
        private enum State
        {
            Closed,
            Opened,
            Closing,
            ClosingGracefully,
            ClosedGracefully
        }

        /// <summary>
        /// Uses the same BitConverter byte order that Handler_ReadHeader uses to decode headers.
        /// </summary>
        static TcpChannel()
        {
            closeSignalBytes = BitConverter.GetBytes((int)Signal.Close);
        }


        /// <summary>
        /// Guards curState and the packet lists between the I/O callback threads and the caller of
        /// Update.
        /// </summary>
        private object lockObj = new object();
        private State curState = State.Closed;

        private byte[] headerBuffer = new byte[HEADER_SIZE];
        private int headerValue = 0;
        /// <summary>
        /// Counts bytes of the current header or body read so far; ReadHeader and ReadBody reset it
        /// at the start of each part.
        /// </summary>
        private int bufferReadCount = 0;

        private Packet currentPacket;
        private byte[] bodyBuffer;

        /// <summary>
        /// Packets whose body write has started; Handler_WriteBody moves each to sentPackets, and
        /// CleanupResources returns any that are left to the pool.
        /// </summary>
        private List<Packet> sendingPackets = new List<Packet>();
        private List<Packet> sentPackets = new List<Packet>();
        /// <summary>
        /// Callbacks add to sentPackets and receivedPackets, and Update swaps each with its buffer,
        /// so the buffers are read outside the lock while callbacks keep filling the other lists.
        /// </summary>
        private List<Packet> sentPacketsBuffer = new List<Packet>();

        private List<Packet> receivedPackets = new List<Packet>();
        private List<Packet> receivedPacketBuffer = new List<Packet>();


        private static byte[] closeSignalBytes;


        public TcpChannel()
        {
        }

        /// <summary>
        /// Returns false for a client that is not connected, without registering; Id is set in both
        /// cases.
        /// </summary>
        public bool Initialize(string id, TcpClient tcpClient, bool useHeartBeat = true)
        {
            Id = id;

            if (tcpClient.Connected == false)
                return false;

            Cord.GetCurrentChannelMaster().Register(this);

            this.curState = State.Opened;
            this.TcpClient = tcpClient;

            ClosingReason = string.Empty;

            // Starts the receive loop; from here each finished header or body read starts the next
            // one.
            ReadHeader();

            return true;
        }

        /// <summary>
        /// True means the writes were started, not finished. It returns false when the channel is
        /// not Opened, or when starting a write throws, which also moves the channel to Closing.
        /// </summary>
        public bool Send(Packet packet)
        {
            lock (lockObj)
            {
                if (!IsConnected)
                {
                    Debug.LogWarning("TcpChannel.Send(): Not Connected");
                    return false;
                }

                try
                {
                    // header
                    int length = (int)packet.Length;
                    // The body length goes into the header bytes, which are written first so the
                    // reader knows how many body bytes follow.
                    packet.SetHeader(length);

                    // Send header
                    byte[] headerBuffer = packet.HeaderData;

                    Stream.BeginWrite(headerBuffer, 0, headerBuffer.Length, Handler_WriteHeader, packet);

                    // body
                    sendingPackets.Add(packet);
                    Stream.BeginWrite(packet.Buffer, 0, length, Handler_WriteBody, packet);
                }
                catch (Exception e)
                {
                    this.SwitchToClosing(e);

                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Called from Update once per received packet; the packet goes back to the pool right
        /// after, so a handler must copy what it keeps.
        /// </summary>
        public Action<Packet> Received { get; set; }


        /// <summary>
        /// Does nothing on Closed or Closing. With gracefully false it only marks Closing, and the
        /// next Update frees the client. From Opened a graceful close writes the close signal, and
        /// a second graceful call during that does nothing.
        /// </summary>
        public void Close(bool gracefully = true)
        {
            lock (lockObj)
            {
                try
                {
                    if (this.curState == State.Closed)
                        return;

                    if (this.curState == State.Closing)
                        return;

                    if (gracefully == false)
                    {
                        this.curState = State.Closing;
                        return;
                    }

                    if (this.curState == State.Opened)
                        this.SendCloseSignal();
                }
                catch (Exception e)
                {
                    SwitchToClosing(e);
                }
            }
        }

        public bool UpdateRequired { get { return true; } }

        public void Update()
        {
            lock (lockObj)
            {
                switch (this.curState)
                {
                    case State.Closed:
                        break;

                    case State.Opened:
                        this.RetrievePackets();
                        break;

                    // Packets already received are retrieved before cleanup, so they are still
                    // dispatched in this Update.
                    case State.Closing:
                        this.RetrievePackets();
                        this.CleanupResources();
                        this.curState = State.Closed;
                        break;

                    case State.ClosingGracefully:
                        this.RetrievePackets();
                        break;

                    case State.ClosedGracefully:
                        this.RetrievePackets();
                        this.CleanupResources();
                        this.curState = State.Closed;
                        break;
                }
                
            }

            // Runs outside the lock; callbacks never touch the buffers it reads, since only
            // RetrievePackets swaps them.
            this.DispatchPackets();

            // The state is read after dispatch, so a channel that reached Closed in this Update is
            // unregistered in the same call.
            if (this.curState == State.Closed)
                Cord.GetCurrentChannelMaster().Unregister(this);
        }

        private void Handler_WriteHeader(IAsyncResult ar)
        {
            lock (lockObj)
            {
                try
                {
                    if (!IsConnected)
                        return;

                    Stream.EndWrite(ar);
                }
                catch (Exception e)
                {
                    SwitchToClosing(e);
                }
            }
        }

        private void Handler_WriteBody(IAsyncResult ar)
        {
            lock (lockObj)
            {
                try
                {
                    if (!IsConnected)
                        return;

                    Stream.EndWrite(ar);

                    Packet packet = ar.AsyncState as Packet;

                    sendingPackets.SwitchingRemove(packet);
                    sentPackets.Add(packet);
                }
                catch (Exception e)
                {
                    SwitchToClosing(e);
                }
            }
        }

        /// <summary>
        /// A read can return fewer bytes than asked, so the next read continues at offset
        /// bufferReadCount; for example 1 byte and then 3 complete the 4-byte header. Zero bytes
        /// means the peer closed the stream. A close signal stops the loop, since no further read
        /// is started.
        /// </summary>
        private void Handler_ReadHeader(IAsyncResult ar)
        {
            lock (lockObj)
            {
                try
                {
                    if (!IsConnected)
                        return;

                    int readCount = Stream.EndRead(ar);

                    if (readCount == 0)
                    {
                        curState = State.Closing;
                        RecordCloseReason();
                        return;
                    }

                    bufferReadCount += readCount;

                    if (bufferReadCount < HEADER_SIZE)
                    {
                        Stream.BeginRead(headerBuffer, bufferReadCount, HEADER_SIZE - bufferReadCount, Handler_ReadHeader, null);
                        return;
                    }

                    headerValue = BitConverter.ToInt32(headerBuffer, 0);

                    if (headerValue == (int)TcpChannel.Signal.Close)
                    {
                        curState = State.ClosedGracefully;
                        return;
                    }

                    ReadBody();
                }
                catch (Exception e)
                {
                    SwitchToClosing(e);
                }
            }
        }

        /// <summary>
        /// The body is collected the same way against headerValue: for a length of 10, a read of 6
        /// starts another read of 4 at offset 6. Then the packet is queued and the next header is
        /// read.
        /// </summary>
        private void Handler_ReadBody(IAsyncResult ar)
        {
            lock (lockObj)
            {
                try
                {
                    if (!IsConnected)
                        return;

                    int readCount = Stream.EndRead(ar);

                    if (readCount == 0)
                    {
                        curState = State.Closing;
                        RecordCloseReason();
                        return;
                    }

                    bufferReadCount += readCount;

                    if (bufferReadCount < headerValue)
                    {
                        Stream.BeginRead(bodyBuffer, bufferReadCount, headerValue - bufferReadCount, Handler_ReadBody, null);
                        return;
                    }

                    receivedPackets.Add(currentPacket);
                    currentPacket = null;

                    ReadHeader();
                }
                catch (Exception e)
                {
                    SwitchToClosing(e);
                }
            }
        }

        /// <summary>
        /// Checks for ClosingGracefully rather than Opened; if an error or Close(false) changed the
        /// state, the write is left as it is.
        /// </summary>
        private void Handler_WriteCloseSignal(IAsyncResult ar)
        {
            lock (lockObj)
            {
                try
                {
                    if (curState != State.ClosingGracefully)
                        return;

                    Stream.EndWrite(ar);

                    curState = State.ClosedGracefully;
                }
                catch (Exception e)
                {
                    this.SwitchToClosing(e);
                }
            }
        }


        /// <summary>
        /// Called only from Update under the lock. It frees the client, a partly read packet and
        /// unsent packets.
        /// </summary>
        private void CleanupResources()
        {
            if (TcpClient != null)
            {
                TcpClient.Close();
                TcpClient = null;
            }

            if (currentPacket != null)
            {
                GameSystem.PacketPool.Despawn(currentPacket);
                currentPacket = null;
            }

            GameSystem.PacketPool.Despawn(sendingPackets);
        }

        private void ReadHeader()
        {
            bufferReadCount = 0;
            headerValue = 0;

            Stream.BeginRead(headerBuffer, 0, HEADER_SIZE, Handler_ReadHeader, null);
        }

        /// <summary>
        /// The pool packet is sized and given its length up front, so the body is read straight
        /// into its buffer.
        /// </summary>
        private void ReadBody()
        {
            int capacity = headerValue;

            bufferReadCount = 0;

            currentPacket = GameSystem.PacketPool.Spawn(capacity);
            currentPacket.SetLength(capacity);

            bodyBuffer = currentPacket.Buffer;

            Stream.BeginRead(bodyBuffer, 0, capacity, Handler_ReadBody, null);
        }

        private void SendCloseSignal()
        {
            // The state is set before the write starts, so Handler_WriteCloseSignal accepts the
            // completion even if it runs at once.
            curState = State.ClosingGracefully;
            Stream.BeginWrite(closeSignalBytes, 0, closeSignalBytes.Length, Handler_WriteCloseSignal, null);
        }

        private void RetrievePackets()
        {
            Util.Swap(ref receivedPackets, ref receivedPacketBuffer);
            Util.Swap(ref sentPackets, ref sentPacketsBuffer);
        }

        private void DispatchPackets()
        {
            if (Received != null)
            {
                for (int i = 0; i < receivedPacketBuffer.Count; i++)
                    Received(receivedPacketBuffer[i]);
            }

            GameSystem.PacketPool.Despawn(receivedPacketBuffer);
            GameSystem.PacketPool.Despawn(sentPacketsBuffer);
        }

        /// <summary>
        /// The next Update frees the client; the reason recorded is the exception's stack trace.
        /// </summary>
        private void SwitchToClosing(Exception e)
        {
            Debug.LogException(e);

            curState = State.Closing;

            ClosingReason = e.StackTrace;
        }

        private void RecordCloseReason(string stackTrace = null)
        {
            // With no argument, the current call stack is captured, which shows the read handler
            // that saw end of stream.
            if (stackTrace == null)
                stackTrace = new System.Diagnostics.StackTrace().ToString();

            ClosingReason = stackTrace;
        }

        /// <summary>
        /// Length, a colon, then each byte in decimal followed by a space; for example two bytes 1
        /// and 2 give "2: 1 2 ".
        /// </summary>
        private string DumpString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(data.Length).Append(": ");

            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];

                sb.Append(b);
                sb.Append(' ');
            }

            return sb.ToString();
        }
    }
}
