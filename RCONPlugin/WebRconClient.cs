/*
 * Keeps a WebSocket connection to an RCON server, sends commands as JSON text frames and raises
 * events for each JSON message received. Connect stores the target, waits five seconds, opens the
 * socket and starts a background receive loop. A failed connect or a broken receive schedules
 * Reconnect, which runs Disconnect and then Connect again with the stored host, port and password.
 * Disconnect sets the Disconnecting flag and cancels the internal token. The receive loop,
 * Reconnect and SendMessage check both, so a deliberate shutdown does not start another reconnect.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using ModuleShared;

namespace RCONPlugin;
/// <summary>
/// Implementation of IRconClient that communicates via WebSockets
/// </summary>
public sealed class WebRconClient : IRconClient, IDisposable
{
    /// <summary>
    /// Only true while Disconnect runs; Connect and SendMessage return early during that window.
    /// </summary>
    private bool Disconnecting = false;
    private ClientWebSocket? WebSocketClient;
    private readonly ILogger log;
    private CancellationTokenSource? internalTokenSource;
    /// <summary>
    /// Replaced by each Connect and cancelled by Disconnect, so a loop or send tied to an old
    /// connection sees cancellation.
    /// </summary>
    private CancellationToken internalToken;
    private CancellationTokenSource? startupTokenSource;
    private CancellationToken startupToken;

    /// <summary>
    /// False when no socket exists yet, and for any state other than Open, such as Connecting or
    /// CloseReceived.
    /// </summary>
    public bool Connected { get => WebSocketClient?.State == WebSocketState.Open; }

    /// <summary>
    /// Set only after the socket connects and the receive loop starts; every Disconnect clears it.
    /// </summary>
    public bool StartupCheck { get; private set; }

    /// <summary>
    /// Raised together with DataReceived, with the same packet object.
    /// </summary>
    public event EventHandler<IRconPacket>? RConDataReceived;
    public event EventHandler<WebRconPacket>? DataReceived;
    public event EventHandler<EventArgs>? RConDisconnected;

    /// <summary>
    /// Starts at one of one; Connect's finally releases only when the count is zero, so the count
    /// never goes past its maximum.
    /// </summary>
    private readonly SemaphoreSlim ConnectSemaphore = new SemaphoreSlim( 1, 1 );

    /// <summary>
    /// Kept from the last Connect so Reconnect can repeat the same connection.
    /// </summary>
    private IPAddress Host = IPAddress.Loopback;
    private int Port = 7777;
    private string Password = "";

    public WebRconClient( ILogger? log = null )
    {
        this.log = log ?? ModuleShared.Utilities.DefaultLogger;
    }

    /// <summary>
    /// Connects to the remote host
    /// </summary>
    /// <param name="remoteAddress">The server's IP Address</param>
    /// <param name="port">The server's Port</param>
    /// <param name="password">The password to the Rcon Server</param>
    /// <param name="username">The username to the Rcon Server (optional)</param>
    /// <param name="startupCancelToken">A cancellation token for the startup process</param>
    public async Task Connect( IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "" )
    {
        try
        {
            if( Disconnecting )
            {
                log.Error( (RawString)"Web RCON is disconnecting, not connecting..." );
                return;
            }
            // Validate inputs
            if( string.IsNullOrWhiteSpace( password ) )
            {
                // This exception and the port one below are caught by the outer handler and only
                // logged, so the caller's task completes normally; for example port 0 logs an
                // error and returns.
                throw new ArgumentException( "Password cannot be null or empty", nameof( password ) );
            }

            if( port < 1 || port > 65535 )
            {
                throw new ArgumentOutOfRangeException( nameof( port ), "Port must be between 1 and 65535" );
            }

            Host = remoteAddress;
            Port = port;
            Password = password;

            // Create linked cancellation token source
            startupTokenSource?.Dispose();
            startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource( startupCancelToken );
            startupToken = startupTokenSource.Token;
            // Each call makes new token sources, so cancellation from an earlier Disconnect does
            // not carry over into the new connection; the earlier ones are disposed.
            internalTokenSource?.Dispose();
            internalTokenSource = new CancellationTokenSource();
            internalToken = internalTokenSource.Token;

            WebSocketClient = new ClientWebSocket();

            Uri wsuri = new UriBuilder( "ws", Host.ToString(), Port, Password ).Uri;

            // Cancelling the caller's token during this wait throws OperationCanceledException,
            // which is logged at debug level.
            await Task.Delay( 5000, startupCancelToken );
            // Attempt to connect with cancellation token
            try
            {
                await WebSocketClient.ConnectAsync( wsuri, startupCancelToken );
            }
            catch( Exception e )
            {
                log.Error( $"Web RCON failed to connect:\n{e.Message}." );
                // The reconnect runs in the background and Connect returns at once with
                // StartupCheck still false.
                Task.Run( Reconnect );
                return;
            }
            log.Info( (RawString)"Web RCON connected" );
            // Not awaited; the loop runs until the socket closes or a cancel or disconnect flag is
            // seen.
            _ = Task.Run( ReceiveFromSocket );

            StartupCheck = true;
        }
        catch( OperationCanceledException )
        {
            log.Debug( $"Web RCON connection cancelled" );
        }
        catch( Exception e )
        {
            log.Error( $"Web RCON failed to connect:\n{e.Message}" );
            log.WriteException( e );
        }
        finally
        {
            // Ensure semaphore is released
            if( ConnectSemaphore.CurrentCount == 0 )
            {
                ConnectSemaphore.Release();
            }
        }
    }

    private async Task ReceiveFromSocket()
    {
        try
        {
            // Fragments are gathered until a receive ends the message, which is then decoded whole.
            var received = new List<byte>();
            // The flags are checked only between receives, because the receive itself is not
            // cancellable.
            while( Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested )
            {
                // A fresh 65535-byte buffer for each receive.
                var buffer = WebSocket.CreateClientBuffer( 65535, 65535 );

                try
                {
                    // With no token, only closing or aborting the socket ends a pending receive;
                    // Disconnect does that, and the catch below then finds the internal token
                    // cancelled.
                    var result = await WebSocketClient!.ReceiveAsync( buffer, CancellationToken.None );
                    // Only the filled part of the buffer is kept, so a 20-byte frame appends 20
                    // bytes.
                    received.AddRange( buffer.Take( result.Count ) );
                    if( result.EndOfMessage )
                    {
                        var string_message = Encoding.UTF8.GetString( received.ToArray() );
                        received.Clear();

                        // Empty or whitespace-only messages are dropped without raising events.
                        if( !string.IsNullOrWhiteSpace( string_message ) )
                        {
                            try
                            {
                                // A message that is not valid packet JSON is logged and skipped,
                                // and the loop keeps reading.
                                WebRconPacket packet = JsonConvert.DeserializeObject<WebRconPacket>( string_message )!;
                                RConDataReceived?.Invoke( this, packet );
                                DataReceived?.Invoke( this, packet );
                            }
                            catch( Exception e )
                            {
                                log.Error( $"Web RCON failed to parse packet. Skipping..." );
                                log.WriteException( e );
                            }
                        }
                    }
                }
                catch
                {
                    // surpress once we're disconnected without throwing unnecessary exceptions
                    if( !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested )
                    {
                        // After an unexpected receive failure, waits one second and schedules a
                        // reconnect; the loop ends either way.
                        await Task.Delay(1000);
                        _ = Task.Run( Reconnect );
                    }
                    return;
                }
            }
        }
        catch( OperationCanceledException )
        {
            log.Debug( $"Web RCON ReadSocket cancelled" );
        }
        catch( Exception e )
        {
            log.Error( $"Web RCON failed to ReadSocket:\n{e.Message}" );
            log.WriteException( e );
        }
    }

    public void Disconnect()
    {
        try
        {
            log.Info( $"Web RCON disconnecting..." );
            // Set first, so the receive loop's catch, hit when the socket closes, does not
            // schedule a reconnect.
            Disconnecting = true;

            // Before any Connect there is no token source to cancel and no socket to close.
            internalTokenSource?.Cancel();
            // cancelling / closing the socket causes a WebSocketException - wait
            Thread.Sleep( 1000 );

            // don't care about catching exceptions when closing the client, we're done here
            try
            {
                // Before any Connect the socket is null, and the resulting exception is swallowed
                // here with any close error.
                WebSocketClient!.CloseAsync( WebSocketCloseStatus.NormalClosure, "", CancellationToken.None ).UnwrapTask();
            }
            catch { }

            if( WebSocketClient != null && WebSocketClient.State != WebSocketState.Closed )
            {
                // Abort forces the socket down when the close did not finish.
                WebSocketClient.Abort();
            }

            // Cleared so a later Connect is not refused; the cancelled internal token still blocks
            // the old loop.
            Disconnecting = false;
            // Raised on every disconnect, including the one Reconnect performs before connecting
            // again.
            RConDisconnected?.Invoke( this, EventArgs.Empty );

            log.Info( $"Web RCON disconnected successfully." );
        }
        catch( OperationCanceledException )
        {
            log.Debug( $"Web RCON disconnect cancelled" );
        }
        catch( Exception e )
        {
            log.Error( $"Web RCON failed to disconnect:\n{e.Message}" );
            log.WriteException( e );
        }
        finally
        {
            // Runs even if disconnecting failed, so StartupCheck reads false after any Disconnect
            // call.
            StartupCheck = false;
        }
    }

    private async Task Reconnect()
    {
        try
        {
            // Skips the reconnect when a deliberate disconnect or a cancellation is in effect.
            if( !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested )
            {
                // Disconnect cancels the old internal token and tears down the socket, and Connect
                // then creates new ones.
                Disconnect();
                // With no token, the new startup token can never be cancelled from outside, so
                // only Disconnect stops later retries.
                await Connect( Host, Port, Password, CancellationToken.None );
            }
        }
        catch( OperationCanceledException )
        {
            log.Debug( $"Web RCON reconnect cancelled" );
        }
        catch( Exception e )
        {
            log.Error( $"Web RCON failed to reconnect:\n{e.Message}" );
            log.WriteException( e );
        }
    }

    public Task<bool> Login()
    {
        // There is no login exchange; the password travels in the connect URI.
        return Task.FromResult( true );
    }

    public async Task SendMessage( string Message )
    {
        try
        {
            if( Disconnecting )
            {
                log.Debug( $"Web RCON is disconnecting, not sending message..." );
                return;
            }
            if( !Connected )
            {
                log.Debug( $"Web RCON not connected when sending message. Not sending..." );
                return;
            }
            if( startupToken.IsCancellationRequested || internalToken.IsCancellationRequested )
            {
                log.Debug( $"Web RCON SendMessage cancelled" );
                return;
            }

            var packet = new WebRconPacket() { Body = Message };
            var bytes = new ArraySegment<byte>( packet.GetBytes() );

            // Sent as one complete text frame; Disconnect's cancel of the internal token cancels a
            // pending send.
            await WebSocketClient!.SendAsync( bytes, WebSocketMessageType.Text, true, internalToken );
        }
        catch( OperationCanceledException )
        {
            log.Debug( $"Web RCON SendMessage cancelled" );
        }
        catch( Exception e )
        {
            log.Error( $"Web RCON failed to SendMessage:\n{e.Message}" );
            log.WriteException( e );
        }
    }

    public void Dispose()
    {
         WebSocketClient?.Dispose();
         ConnectSemaphore?.Dispose();
         internalTokenSource?.Dispose();
         startupTokenSource?.Dispose();
    }
}
