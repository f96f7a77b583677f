using System.Net;

namespace RCONPlugin;
/// <summary>
/// Authentication provider that has one method that validates a password passed to it
/// </summary>
public interface IRconAuthProvider
{
    bool Validate( string password, IPEndPoint source );
}

/// <summary>
/// Contract for an RCON client: connect, optional login, send commands, and get received packets
/// and disconnects as events.
/// </summary>
public interface IRconClient : IDisposable
{
    /// <summary>
    /// Connects to the remote host
    /// </summary>
    /// <param name="remoteAddress">The server's IP Address</param>
    /// <param name="port">The server's Port</param>
    /// <param name="password">The password to the Rcon Server</param>
    /// <param name="username">The username to the Rcon Server (optional)</param>
    /// <param name="startupCancelToken">The cancellation token</param>
    Task Connect( IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "" );

    /// <summary>
    /// Whether or not a connection exists to the server
    /// </summary>
    bool Connected { get; }
    /// <summary>
    /// True once startup has connected successfully; cleared again on disconnect.
    /// </summary>
    bool StartupCheck { get; }

    /// <summary>
    /// Sent when the client receives data
    /// </summary>
    event EventHandler<IRconPacket>? RConDataReceived;
    /// <summary>
    /// Sent when the client disconnects
    /// </summary>
    event EventHandler<EventArgs>? RConDisconnected;

    /// <summary>
    /// Disconnects from the remote host
    /// </summary>
    void Disconnect();

    /// <summary>
    /// If the remote server requires a username/password combo, send them here
    /// </summary>
    /// <returns>True if login processing must continue. False otherwise</returns>
    Task<bool> Login();

    /// <summary>
    /// Sends a message to the RCON server (IE: a command to be executed)
    /// </summary>
    /// <param name="Message">The message to send</param>
    Task SendMessage( string Message );
}

/// <summary>
/// A message sent to or received from an RCON server; GetBytes gives its wire encoding.
/// </summary>
public interface IRconPacket
{
    /// <summary>
    /// The message contained in the packet
    /// </summary>
    string Body { get; set; }

    /// <summary>
    /// Returns the exact bytes to write to the connection for this packet.
    /// </summary>
    byte[] GetBytes();
}

/// <summary>
/// Contract for an RCON server that binds to IPBinding and Port, authenticates clients through
/// AuthProvider, and reports authentication, commands and packets as events.
/// </summary>
public interface IRconServer
{
    /// <summary>
    /// The provider that will handle authenticating connected clients
    /// </summary>
    IRconAuthProvider AuthProvider { get; set; }

    /// <summary>
    /// The password to the RCON server
    /// </summary>
    string Password { get; set; }

    /// <summary>
    /// The IP Address the server will bind to (IE: 127.0.0.1)
    /// </summary>
    IPAddress IPBinding { get; set; }

    /// <summary>
    /// The port the server will bind to (IE: 7777)
    /// </summary>
    int Port { get; set; }

    /// <summary>
    /// Triggered when a user authentication fails
    /// </summary>
    event EventHandler<SourceRconServer.SessionEventArgs> AuthenticationFailure;

    /// <summary>
    /// Triggered when user authentication is successful
    /// </summary>
    event EventHandler<SourceRconServer.SessionEventArgs> AuthenticationSuccess;

    /// <summary>
    /// Triggered when a user executes a command
    /// </summary>
    event EventHandler<SourceRconServer.CommandExecEventArgs> CommandExecuted;

    /// <summary>
    /// Triggered when the server recieves a packet
    /// </summary>
    event EventHandler<SourceRconPacket> DataReceived;

    /// <summary>
    /// Triggered when the server recieves an RCON command packet
    /// </summary>
    event EventHandler<SourceRconPacket> RConDataReceived;

    /// <summary>
    /// Starts the RCON server
    /// </summary>
    void Start();

    /// <summary>
    /// Stops the RCON server
    /// </summary>
    void Stop();
}
