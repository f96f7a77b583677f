using System;
using System.Net;

namespace MinecraftModule.SleepServer
{
    /// class <c>ClientConnectedEventArgs</c> Describes a client connection to the sleep Server, contains information about the type of connection as well as the IP endpoint of the connection
    public class ClientConnectedEventArgs : EventArgs
    {
        /// property <c>ConnectionType</c> Type of connection Initiated/Legacy Ping or handshake
        public ClientConnectionType ConnectionType { get; private set; }
        /// property <c>ClientAddress</c> Address that the Client connected from
        public IPAddress ClientAddress { get; private set; }
        /// property <c>ClientPort</c> Port that the Client connected from
        public int ClientPort { get; private set; }
        /// property <c>ClientName</c> Name of the Client
        public string ClientName { get; private set; }

        /// <summary>
        /// Constructor for Describing A client event
        /// </summary>
        /// <param name="remoteEndpoint">Endpoint of the connection</param>
        /// <param name="type">Type of connection that was made</param>
        /// <param name="name">Name of the client</param>
        public ClientConnectedEventArgs( IPEndPoint remoteEndpoint, ClientConnectionType type, string name )
        {
            // Sets the connection type
            ConnectionType = type;
            // Sets the remote address from the endpoint 
            ClientAddress = remoteEndpoint.Address;
            // Sets the remote Port from the endpoint
            ClientPort = remoteEndpoint.Port;
            // Sets the client name
            ClientName = name;
        }
    }
}
