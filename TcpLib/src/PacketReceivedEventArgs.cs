/*
 * Passes a data byte array, and optionally a separate header array, to event handlers; both are
 * stored as given.
 */
using System;
using System.Net.Sockets;

namespace TcpLib
{
    public class PacketReceivedEventArgs : EventArgs
    {
        private byte[] header;
        private byte[] data;

        public byte[] Header
        {
            get { return header; }
        }

        public byte[] Data
        {
            get { return data; }
        }

        /// <summary>
        /// With this constructor, Header stays null, so handlers must check it before use.
        /// </summary>
        public PacketReceivedEventArgs(byte[] data)
        {
            this.data = data;
        }

        public PacketReceivedEventArgs(byte[] header, byte[] data)
        {
            this.header = header;
            this.data = data;
        }
    }
}
