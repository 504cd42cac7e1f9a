/*
 * Sends and receives length-framed packets over a TcpClient given through SetTcpClient. SendPacket
 * builds each packet from a copy of Header with the data length written into it. Setting
 * AutoReceive starts ReceiveLoop, which reads a header, decodes the length, reads that many bytes
 * and raises OnPacketReceived. Header, lengthOffset and lengthSize must agree on both ends. State
 * changes go through SetState under _stateLock, so each change is raised once. Close sets Closed
 * first, so the read failure that follows raises neither OnError nor a state change.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TcpLib
{
    /// <summary>
    /// One framed TCP connection. Every packet is the Header followed by the data; the data length
    /// stands in the header at lengthOffset, as a little-endian integer of lengthSize bytes.
    /// </summary>
    public class TcpConnection
    {
        private readonly int _lengthOffset;
        private readonly int _lengthSize;
        /// <summary>
        /// Serializes writes so that packets sent from several threads are not interleaved on the
        /// stream.
        /// </summary>
        private readonly object _sendLock = new object();
        private readonly object _stateLock = new object();
        private TcpClient _client;
        private NetworkStream _stream;
        private Thread _receiveThread;

        public event EventHandler<ConnectionStateChangeEventArgs> OnConnectionStateChanged;
        public event EventHandler<ErrorEventArgs> OnError;
        public event EventHandler<PacketReceivedEventArgs> OnPacketReceived;

        public TcpConnection(int lengthOffset, int lengthSize)
        {
            _lengthOffset = lengthOffset;
            _lengthSize = lengthSize;
        }

        /// <summary>
        /// This must be set before sending or receiving. Its length fixes the header size read by
        /// ReceiveLoop, and it must cover the bytes from lengthOffset to lengthOffset + lengthSize.
        /// </summary>
        public byte[] Header { get; set; }

        public ConnectionStates ConnectionState { get; private set; }

        public bool IsConnected
        {
            get { return ConnectionState == ConnectionStates.Connected; }
        }

        public string RemoteIPAddress { get; private set; }

        /// <summary>
        /// Setting it to true starts reading packets on a thread of its own.
        /// </summary>
        public bool AutoReceive
        {
            get { return _receiveThread != null; }
            set
            {
                if (value && _receiveThread == null)
                {
                    // A background thread does not keep the process alive. ReceiveLoop reads
                    // Header and _stream at once, so both must be set before this runs.
                    _receiveThread = new Thread(ReceiveLoop) { IsBackground = true };
                    _receiveThread.Start();
                }
            }
        }

        public void SetTcpClient(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
            // The address is stored as text, and the state moves to Connected, raising
            // OnConnectionStateChanged unless the connection was already Connected.
            RemoteIPAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            SetState(ConnectionStates.Connected);
        }

        public void SendPacket(byte[] data)
        {
            var packet = new byte[Header.Length + data.Length];
            Buffer.BlockCopy(Header, 0, packet, 0, Header.Length);
            // Each byte takes the next 8 bits, lowest first. With lengthSize 2, data of 300 bytes
            // (0x012C) writes 0x2C and then 0x01 into the packet copy, so Header itself is never
            // changed.
            for (int i = 0; i < _lengthSize; i++)
            {
                packet[_lengthOffset + i] = (byte)(data.Length >> (8 * i));
            }
            Buffer.BlockCopy(data, 0, packet, Header.Length, data.Length);
            lock (_sendLock)
            {
                _stream.Write(packet, 0, packet.Length);
            }
        }

        /// <summary>
        /// Closes the connection. OnConnectionStateChanged tells of what the connection finds by
        /// itself, so it is not raised here: the owner knows.
        /// </summary>
        public void Close()
        {
            lock (_stateLock)
            {
                // Setting Closed before closing the client lets ReceiveLoop see the state as not
                // connected when its pending read fails.
                ConnectionState = ConnectionStates.Closed;
            }
            _client.Close();
        }

        private void SetState(ConnectionStates state)
        {
            lock (_stateLock)
            {
                // Returning on an unchanged state keeps a repeated Closed or Lost from closing the
                // client twice or raising the event again.
                if (ConnectionState == state)
                {
                    return;
                }
                ConnectionState = state;
            }
            // Both Closed and Lost close the client, which also ends any read still pending.
            if (state != ConnectionStates.Connected)
            {
                _client.Close();
            }
            if (OnConnectionStateChanged != null)
            {
                OnConnectionStateChanged(this, new ConnectionStateChangeEventArgs(state));
            }
        }

        private void ReceiveLoop()
        {
            try
            {
                var header = new byte[Header.Length];
                while (ReadFully(header))
                {
                    int length = 0;
                    for (int i = 0; i < _lengthSize; i++)
                    {
                        // This mirrors SendPacket: bytes 0x2C and 0x01 give 0x2C | 0x01 << 8 =
                        // 300.
                        length |= header[_lengthOffset + i] << (8 * i);
                    }
                    var data = new byte[length];
                    // The stream ended partway through a packet's data, which is handled like a
                    // clean close.
                    if (!ReadFully(data))
                    {
                        break;
                    }
                    if (OnPacketReceived != null)
                    {
                        // The header buffer is reused for the next packet, so handlers receive a
                        // copy.
                        OnPacketReceived(this, new PacketReceivedEventArgs((byte[])header.Clone(), data));
                    }
                }
                // This is reached when the remote side closes between packets. If Close already
                // set Closed, SetState returns without raising anything.
                SetState(ConnectionStates.Closed);
            }
            catch (Exception ex)
            {
                // after Close() the pending read fails; that is no error
                if (IsConnected)
                {
                    if (OnError != null)
                    {
                        OnError(this, new ErrorEventArgs(ex));
                    }
                    SetState(ConnectionStates.Lost);
                }
            }
        }

        private bool ReadFully(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                // Read may return fewer bytes than asked, so the loop keeps reading. A return of 0
                // means the remote side closed the stream.
                int count = _stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }
                read += count;
            }
            return true;
        }
    }
}
