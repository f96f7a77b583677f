/*
 * Runs a Source RCON server over TCP. Each accepted client gets a RconClientSession and a blocking
 * read loop that reads a 4-byte length, then the packet, parses it and dispatches it by type. Auth
 * packets are checked against Password or AuthProvider, command packets go to CommandExecuted
 * subscribers who reply through the session, and an upgrade packet switches the connection to TLS.
 * Sessions are kept in a concurrent dictionary keyed by ClientID, so Broadcast and Stop can reach
 * them from other threads. Set the properties before Start; Stop ends the accept chain and closes
 * the open sessions.
 */
using ModuleShared;
using Newtonsoft.Json.Bson;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace RCONPlugin
{
    public sealed class SourceRconServer : IRconServer, IDisposable
    {
        TcpListener tcp;
        /// <summary>
        /// Set by Start and cleared by Stop. The accept chain and every read loop check it before
        /// continuing.
        /// </summary>
        bool listening;

        /// <summary>
        /// A declared packet length above this (256 KiB) or below zero closes the client without
        /// reading the packet.
        /// </summary>
        const int MaxPacketLen = 262144;
        /// <summary>
        /// A session is ended when AuthAttempts exceeds this value, that is, on the sixth
        /// consecutive failed login.
        /// </summary>
        const int MaxFailedAttempts = 5;

        /// <summary>
        /// Read again on every upgrade, because UpgradeConnection loads the certificate from this
        /// file each time.
        /// </summary>
        public string RCONSCertificatePath { get; set; } = "";
        public string RCONSCertificatePassword { get; set; } = "";

        /// <summary>
        /// Written by the accept callbacks and read by Broadcast and Stop on other threads, hence
        /// the concurrent dictionary.
        /// </summary>
        readonly ConcurrentDictionary<int, RconClientSession> Sessions;

        /// <summary>
        /// Both events fire for every parsed packet before HandlePacket runs, so they also see Auth
        /// packets and packets from unauthenticated sessions.
        /// </summary>
        public event EventHandler<SourceRconPacket> DataReceived;
        public event EventHandler<SourceRconPacket> RConDataReceived;
        /// <summary>
        /// Raised only for type 2 packets from authenticated sessions. Subscribers answer through
        /// the session in the event args.
        /// </summary>
        public event EventHandler<CommandExecEventArgs> CommandExecuted;
        public event EventHandler<SessionEventArgs> AuthenticationFailure;
        public event EventHandler<SessionEventArgs> AuthenticationSuccess;

        public System.Net.IPAddress IPBinding { get; set; }
        public int Port { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// When true, the read loop discards one extra byte after each packet.
        /// </summary>
        public bool ConformantMode { get; set; }
        public bool EnableRCONS { get; set; }

        /// <summary>
        /// If this is true, the server will disconnect clients who are not connecting over RCONS.
        /// </summary>
        public bool RequireSecureConnection { get; set; }

        /// <summary>
        /// When set, Validate replaces the plain comparison of the packet body with Password.
        /// </summary>
        public IRconAuthProvider AuthProvider { get; set; }

        public SourceRconServer() {
            Sessions = new ConcurrentDictionary<int, RconClientSession>();
            IPBinding = IPAddress.Any;
            Port = 27015;
        }

        /// <summary>
        /// The secure-connection check throws even when the server is already listening. A failure
        /// to bind is only logged, and listening stays false.
        /// </summary>
        public void Start() {
            if(RequireSecureConnection && !EnableRCONS) {
                throw new InvalidOperationException("RCONS must be enabled to require a secure connection.");
            }

            if (listening)
                return;

            tcp = new TcpListener(IPBinding, Port);
            try {
                tcp.Start();
                listening = true;
                WaitNextClient();
            }
            catch (Exception e) {
                Utilities.DefaultLogger.Error($"Unable to start RCON server : {e.Message}");
            }
        }

        /// <summary>
        /// Each accept callback calls this again before serving its client, so one accept is always
        /// pending while clients are being served.
        /// </summary>
        void WaitNextClient() {
            if (!listening)
                return;

            tcp.BeginAcceptTcpClient(HandleNextClient, tcp);
        }

        public void Broadcast(SourceRconPacket packet) {

            // Only authenticated sessions receive the packet. Each SendPacket takes that session's
            // write lock, so this can run alongside the session's own replies.
            Sessions.Values.Where(s => s.Authenticated).ForEach(s => s.SendPacket(packet));
        }

        /// <summary>
        /// Runs on a thread-pool thread for each accepted client and stays in the read loop until
        /// the client goes away. The thread is blocked for the whole connection.
        /// </summary>
        void HandleNextClient(IAsyncResult result) {
            TcpListener listener = result.AsyncState as TcpListener;
            Stream stream;
            TcpClient client;
            NetworkStream nwstream;

            //End the client connection.
            try {
                // After Stop this throws because the listener has been stopped. The error is
                // logged and the accept chain is not rearmed.
                client = listener.EndAcceptTcpClient(result);
                nwstream = client.GetStream();
                stream = nwstream;

            }
            catch (Exception e) {
                Utilities.DefaultLogger.Error($"Unable to accept RCON client : {e.Message}");
                return;
            }

            // Wait for the next client
            WaitNextClient();

            // Register the client session
            RconClientSession session;
            bool added;
            // TryAdd fails only when the key already exists. Each new session draws a fresh
            // ClientID, so the loop retries with a new one.
            do {
                session = new RconClientSession(nwstream, client, (client.Client.RemoteEndPoint as IPEndPoint));
                added = Sessions.TryAdd(session.ClientID, session);
            }
            while (!added);


            try {
                // stream starts as the network stream and is replaced by the TLS stream when
                // HandlePacket upgrades the connection.
                while (client.Connected && listening) {
                    byte[] nextByte = new byte[4];

                    //Read the packet to determine the size.
                    try {
                        // Throws at end of stream or when End has closed the client, which leaves
                        // the loop and runs the cleanup in finally.
                        stream.ReadExactly(nextByte, 0, 4);
                    }
                    catch {
                        break;
                    }
                    // BitConverter uses the machine's byte order, which is little-endian on common
                    // hardware, matching the Source RCON wire format.
                    int PacketSize = BitConverter.ToInt32(nextByte, 0);

                    //Check if the packet reported as sent is bigger than the max allowable.
                    if (PacketSize < 0 || PacketSize > MaxPacketLen) {
                        // The return still runs the finally block, so the session is removed from
                        // Sessions.
                        client.Close();
                        return;
                    }

                    // Read the complete packet
                    byte[] buffer = new byte[PacketSize];
                    // The buffer excludes the size prefix, which is the form TryParse expects.
                    // Packets of fewer than 10 bytes fail TryParse and are skipped, and the loop
                    // reads the next one.
                    stream.ReadExactly(buffer, 0, PacketSize);

                    // EOS?
                    if (buffer.Length == 0)
                        return;

                    //Read away the extra null byte the client sends if using Conformant Mode.
                    if (ConformantMode)
                        stream.ReadByte();

                    // Try to parse & handle the packet
                    SourceRconPacket packet;
                    if (SourceRconPacket.TryParse(buffer, out packet)) {
                        DataReceived?.Invoke(this, packet);
                        RConDataReceived?.Invoke(this, packet);
                        // stream is passed by ref so that an upgrade changes what the next loop
                        // iteration reads from.
                        HandlePacket(packet, session, ref stream);

                        //Set the time the packet was received to now in UTC.
                        if (session.Authenticated) {
                            // Updated after handling, so the Auth packet that logs a client in
                            // also sets the time.
                            session.LastPacketReceived = DateTime.UtcNow;
                        }

                    }
                }
            }
            catch (Exception e) {
                Utilities.DefaultLogger.WriteExceptionDebug(e);
            }
            finally {
                // Unregister the client session
                session.End();
                // End already closed the client; removing the session keeps Broadcast and Stop
                // from reaching a dead connection.
                Sessions.TryRemove(session.ClientID, out session);
                if (client.Connected)
                    client.Close();

            }
        }


        /// <summary>
        /// Unauthenticated sessions may only send Auth or Upgrade_Connection; this lets a client
        /// switch to TLS before sending its password. Any other type closes the client, and the
        /// next read in the loop then fails. Other types from authenticated sessions, such as
        /// Response_Value, fall through the switch and are ignored.
        /// </summary>
        void HandlePacket(SourceRconPacket packet, RconClientSession session, ref Stream ReadStream) {
            if (packet.Type != SourceRconPacket.PacketType.Auth && packet.Type != SourceRconPacket.PacketType.Upgrade_Connection) {
                //Kick any users who haven't authed first
                if (!session.Authenticated) {
                    session.End();
                    return;
                }
            }
            switch (packet.Type) {
                case SourceRconPacket.PacketType.Auth:
                    // With RequireSecureConnection set, an Auth packet sent before an upgrade
                    // closes the connection instead of being checked.
                    if (RequireSecureConnection && !session.IsSecure) {
                        session.End();
                        return;
                    }
                    HandleLogin(packet, session);
                    break;

                case SourceRconPacket.PacketType.ExecCommandOrAuthResponse:
                    HandleExecCommand(packet, session);
                    break;

                case SourceRconPacket.PacketType.Upgrade_Connection:
                    // With RCONS disabled the request gets no reply, and the connection stays in
                    // plain TCP.
                    if (!EnableRCONS)
                        break;
                    ReadStream = UpgradeConnection(session, ReadStream);
                    break;
            }
        }
        /// <summary>
        /// The TLS handshake runs before session.Upgrade. Upgrade then sends Upgrade_Accepted on
        /// the session's current write stream and only afterwards points writes at the TLS stream.
        /// A handshake or certificate-load exception reaches the read loop's catch and ends the
        /// session.
        /// </summary>
        private SslStream UpgradeConnection(RconClientSession session, Stream OriginalStream) {
            SslStream CryptoStream = new SslStream(OriginalStream, true);
            X509Certificate crt = new X509Certificate(RCONSCertificatePath, RCONSCertificatePassword);
            CryptoStream.AuthenticateAsServer(crt);
            session.Upgrade(CryptoStream);
            return CryptoStream;
        }

        /// <summary>
        /// Sends no reply itself; any answer must come from a CommandExecuted subscriber.
        /// </summary>
        void HandleExecCommand(SourceRconPacket packet, RconClientSession session) {
            CommandExecuted?.Invoke(this, new CommandExecEventArgs(packet, session));
        }

        /// <summary>
        /// On success it sends a type 2 reply and a welcome message, both echoing the Auth packet's
        /// ID. On failure it sends a type 0 packet with ID -1, the ID that Source RCON clients
        /// treat as a failed login. Failures are counted per session and are reset by a success.
        /// </summary>
        void HandleLogin(SourceRconPacket packet, RconClientSession session) {

            if (AuthProvider != null ? AuthProvider.Validate(packet.Body, session.RemoteEndpoint) : packet.Body == Password) {
                session.AuthAttempts = 0;
                session.Authenticated = true;

                // Send auth response
                session.ReplyWithAuthResponse(packet, "No text body");

                // Send welcome message
                session.ReplyToPacket(packet, $"Welcome User {packet.ID}");

                AuthenticationSuccess?.Invoke(this, new SessionEventArgs(session));
            }
            else {
                session.AuthAttempts++;
                //Send preflight data necessary for logging into the server.  As gacked from Source
                session.SendPacket(new SourceRconPacket() { Type = SourceRconPacket.PacketType.Response_Value, ID = -1, Body = "" });
                AuthenticationFailure?.Invoke(this, new SessionEventArgs(session));
                if (session.AuthAttempts > MaxFailedAttempts) {
                    session.End();
                }
            }
        }

        /// <summary>
        /// Clearing listening first stops the accept chain and read loops. Stopping the listener
        /// makes the pending accept callback fail. Ending the sessions closes their clients, so
        /// their blocked reads throw. Start can be called again afterwards.
        /// </summary>
        public void Stop() {
            if (!listening)
                return;
            listening = false;
            tcp.Stop();
            tcp.Dispose();
            // End the open sessions too, whose threads would otherwise wait for their next packet
            Sessions.Values.ForEach(s => s.End());
        }

        /// <summary>
        /// Same as Stop; a second call does nothing because listening is already false.
        /// </summary>
        public void Dispose() {
            this.Stop();
        }

        public class SessionEventArgs:EventArgs
        {
            public SessionEventArgs(RconClientSession Session) {
                this.Session = Session;
            }
            public RconClientSession Session { get; private set; }
        }
        public class CommandExecEventArgs :EventArgs
        {
            public CommandExecEventArgs(SourceRconPacket Packet, RconClientSession Session) {
                this.Packet = Packet;
                this.Session = Session;
            }
            public SourceRconPacket Packet { get; private set; }
            public RconClientSession Session { get; private set; }
        }

        /// <summary>
        /// Holds the write side of one connection, its authentication state and its timings. The
        /// server's read loop owns the reading side.
        /// </summary>
        public class RconClientSession
        {
            public RconClientSession(NetworkStream stream, TcpClient client, IPEndPoint endpoint) {
                OriginalStream = stream;
                Client = client;
                RemoteEndpoint = endpoint;
                WriteStream = OriginalStream;
                // Interlocked.Increment gives unique IDs across accept threads, starting at 1.
                ClientID = Interlocked.Increment(ref LastClientID);
                ConnectTime = DateTime.UtcNow;
                // A separate thread closes the client if it has not authenticated within
                // MaxClientAuthTime, which defaults to 10 seconds. The thread reads that value as
                // soon as it starts, just after construction.
                System.Threading.Thread thread=new System.Threading.Thread(()=> {
                    System.Threading.Thread.Sleep(MaxClientAuthTime);
                    if (!Authenticated)
                    {
                        End();
                    }
                });
                thread.Start();
            }

            static volatile int LastClientID = 0;
            public int MaxClientAuthTime { get; set; } = 10000;
            /// <summary>
            /// volatile because the timeout thread reads the flag while the read loop thread sets
            /// it.
            /// </summary>
            volatile bool _Authenticated = false;
            public bool Authenticated {
                get {
                    return this._Authenticated;
                }
                set {
                    this._Authenticated = value;
                }
            }
            NetworkStream OriginalStream { get; set; }
            /// <summary>
            /// Starts as the network stream and is swapped for the TLS stream by Upgrade.
            /// </summary>
            Stream WriteStream { get; set; }
            readonly object WriteLock = new object();
            TcpClient Client { get; set; }
            public int ClientID { get; private set; }

            public bool IsSecure { get; private set; }
            public int AuthAttempts { get; set; }
            public DateTime ConnectTime { get; private set; }
            /// <summary>
            /// Stays default(DateTime) until the first packet from an authenticated session, so
            /// TimeSinceLastActivity is very large before that.
            /// </summary>
            public DateTime LastPacketReceived { get; set; }
            public TimeSpan SessionLength { get { return DateTime.UtcNow.Subtract(ConnectTime); } }
            public TimeSpan TimeSinceLastActivity { get { return DateTime.UtcNow.Subtract(LastPacketReceived); } }
            public IPEndPoint RemoteEndpoint { get; private set; }


            public void SendPacket(SourceRconPacket Packet) {
                byte[] bytes = Packet.GetBytes();
                try {
                    // Broadcast writes from another thread than the session's replies
                    lock (WriteLock) {
                        // Broadcast writes from another thread than the session's replies, so this
                        // lock keeps their frames from interleaving.
                        WriteStream.Write(bytes, 0, bytes.Length);
                    }

                }
                catch (Exception e) {
                    Utilities.DefaultLogger.Error($"Unable to write RCON packet : {e.ToString()}");
                    // Closing the client makes the read loop's next read fail, which removes the
                    // session.
                    Client.Close();
                }
            }

            /// <summary>
            /// Echoes the request's ID so the client can match the response to its command.
            /// </summary>
            public void ReplyToPacket(SourceRconPacket ReplyTo, string Body) {
                SourceRconPacket response = new SourceRconPacket() {
                    ID = ReplyTo.ID,
                    Type = SourceRconPacket.PacketType.Response_Value,
                    Body = Body
                };
                SendPacket(response);
            }

            /// <summary>
            /// Sends a type 2 packet with the request's ID and an empty body; GetBytes turns the
            /// null body into an empty string.
            /// </summary>
            internal void ReplyWithAuthResponse(SourceRconPacket ReplyTo, string Body) {
                var response = new SourceRconPacket() {
                    ID = ReplyTo.ID,
                    Type = SourceRconPacket.PacketType.ExecCommandOrAuthResponse,
                    Body = null,
                };
                SendPacket(response);
            }

            /// <summary>
            /// Only closes the TcpClient. The blocked read in HandleNextClient then fails and
            /// performs the cleanup, so End can be called from any thread.
            /// </summary>
            internal void End() {
                Client.Close();
            }

            internal void Upgrade(Stream CryptoStream) {
                // Sent before WriteStream is replaced, so this packet goes out on the stream in
                // use before the upgrade.
                this.SendPacket(new SourceRconPacket { Type = SourceRconPacket.PacketType.Upgrade_Accepted, ID = 0, Body = "" });
                WriteStream = CryptoStream;
                IsSecure = true;
            }
        }
    }

}
