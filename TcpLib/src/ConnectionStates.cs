/*
 * Connection state values and the event payloads that TcpConnection raises for state changes and
 * receive errors.
 */
using System;

namespace TcpLib
{
    public enum ConnectionStates
    {
        Closed,
        Connected,
        /// <summary>
        /// Set when reading fails while connected, as opposed to Closed, which is set on a clean
        /// end of stream or by Close.
        /// </summary>
        Lost
    }

    public class ConnectionStateChangeEventArgs : EventArgs
    {
        public ConnectionStates State { get; private set; }

        public ConnectionStateChangeEventArgs(ConnectionStates state)
        {
            State = state;
        }
    }

    public class ErrorEventArgs : EventArgs
    {
        public Exception TcpError { get; private set; }

        public ErrorEventArgs(Exception tcpError)
        {
            TcpError = tcpError;
        }
    }
}
