/*
 * Keeps a TCP connection to a Source RCON server, logs in with a password and exchanges
 * length-prefixed packets. Connect stores the target, opens the socket after a delay, starts the
 * ReadSocket loop in the background and then calls Login. A failed connect, stream, login or read
 * schedules Reconnect, which runs Disconnect and then Connect again with the stored host, port and
 * password. ReadSocket parses each incoming packet and raises DataReceived for it; SendMessage and
 * SendMismatchedMessage match replies to requests with short-lived DataReceived handlers
 * registered under the request's ID. Writes go through SendPacket, which spaces them at least a
 * second apart, and Disconnect cancels the internal token that ends the read loop and any pending
 * reply wait.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin;

/// <summary>
/// One instance holds one connection at a time; the fields below are replaced on each Connect and
/// read by the background read loop and the send methods without locking.
/// </summary>
public sealed class SourceRconClient : IRconClient, IDisposable
{
    /// <summary>
    /// Raised for every parsed packet, before the type-specific events; the reply waits in
    /// SendMessage and SendMismatchedMessage subscribe here.
    /// </summary>
    public event EventHandler<SourceRconPacket>? DataReceived;
    /// <summary>
    /// Raised with the same packet right after DataReceived, typed as the interface packet.
    /// </summary>
    public event EventHandler<IRconPacket>? RConDataReceived;
    /// <summary>
    /// Raised only for ExecCommandOrAuthResponse packets, and not while disconnecting.
    /// </summary>
    public event EventHandler<SourceRconPacket>? ExecCommand;
    /// <summary>
    /// Raised only for Response_Value packets, and not while disconnecting.
    /// </summary>
    public event EventHandler<SourceRconPacket>? Response;
    /// <summary>
    /// Raised by SendPacket when writing or flushing the stream throws; the send is not retried.
    /// </summary>
    public event EventHandler<ErrorEventArgs>? Error;
    /// <summary>
    /// Raised by Disconnect only when the socket was still connected at that moment.
    /// </summary>
    public event EventHandler<EventArgs>? RConDisconnected;
    /// <summary>
    /// Pause before each TCP connect attempt; since Reconnect goes through Connect, it also spaces
    /// retries: with the default 5000 plus Disconnect's one-second sleep, a retry connects about
    /// six seconds after a failure.
    /// </summary>
    public int ConnectWaitDelayMs { get; set; } = 5000;
    /// <summary>
    /// Pause between starting the read loop and sending the login packet.
    /// </summary>
    public int LoginWaitDelayMs { get; set; } = 2000;
    /// <summary>
    /// Reflects the TcpClient's state as of its last operation, and is false before the first
    /// Connect.
    /// </summary>
    public bool Connected => client?.Connected ?? false;
    /// <summary>
    /// Set only after a successful login and cleared by every Disconnect.
    /// </summary>
    public bool StartupCheck { get; private set; } = false;
    /// <summary>
    /// Gates both SendMessage overloads; set after login in Connect and cleared by Disconnect.
    /// </summary>
    private bool loggedIn = false;
    private TcpClient? client;
    private NetworkStream? stream;
    /// <summary>
    /// Pending reply handlers keyed by request packet ID; replaced with an empty dictionary on each
    /// Connect, so it is null before the first one.
    /// </summary>
    private ConcurrentDictionary<int, EventHandler<SourceRconPacket>>? PacketQueue;
    /// <summary>
    /// Set for the length of Disconnect; while set, Connect, sends and Login return at once and the
    /// read loop stops.
    /// </summary>
    private bool Disconnecting = false;
    /// <summary>
    /// Password, Host and Port are stored by Connect so Reconnect can repeat the call.
    /// </summary>
    private string Password = "";
    private IPAddress Host = IPAddress.Loopback;
    private int Port = 7777;
    private readonly ILogger log;
    //Semaphore to ensure only one Connect() call is running at a time.
    private readonly SemaphoreSlim ConnectSemaphore = new(1, 1);
    /// <summary>
    /// Cancelled by Disconnect; a fresh source is made on each Connect, so cancelling it ends the
    /// current read loop and reply waits but not later connections.
    /// </summary>
    private CancellationTokenSource? internalTokenSource = null;
    private CancellationToken internalToken;
    /// <summary>
    /// Linked to the caller's token for one Connect; Reconnect passes CancellationToken.None, so
    /// after a reconnect only the internal token can stop the loops.
    /// </summary>
    private CancellationTokenSource? startupTokenSource = null;
    private CancellationToken startupToken;
    /// <summary>
    /// Largest accepted body length, 256 KiB; larger or negative length prefixes are treated as a
    /// broken stream.
    /// </summary>
    private const int MaxPacketLen = 262144;
    /// <summary>
    /// Upper bound on each reply wait in SendMessage and SendMismatchedMessage.
    /// </summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Time of the last SendPacket call; it starts at the default DateTime, so the first send never
    /// waits.
    /// </summary>
    private DateTime lastPacketTime;


    /// <summary>
    /// Falls back to the shared default logger when none is given.
    /// </summary>
    public SourceRconClient(ILogger? log = null)
    {
        this.log = log ?? Utilities.DefaultLogger;
    }


    /// <summary>
    /// Holds ConnectSemaphore from before the socket is made until login has finished or failed, so
    /// a Reconnect started from within this call waits until this call returns. The username
    /// parameter is not used. Cancelling startupCancelToken during a delay ends the attempt without
    /// a retry.
    /// </summary>
    public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
    {
        bool acquired = false;
        try
        {
            // Checked before the semaphore, so a Connect issued while Disconnect runs is dropped
            // rather than queued.
            if (Disconnecting)
            {
                log.Error((RawString)"Source RCON is disconnecting, not connecting...");
                return;
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Password cannot be null or empty", nameof(password));
            }
            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
            }

            Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
            Port = port;
            Password = password;

            await ConnectSemaphore.WaitAsync(startupCancelToken);
            acquired = true;

            // The token sources are replaced once the semaphore is taken, so a second concurrent
            // Connect leaves the fields the running one uses alone; the old ones are disposed.
            startupTokenSource?.Dispose();
            startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
            startupToken = startupTokenSource.Token;
            internalTokenSource?.Dispose();
            internalTokenSource = new CancellationTokenSource();
            internalToken = internalTokenSource.Token;

            PacketQueue = [];
            log.Debug($"Source RCON connecting to {Host}:{Port}...");
            // The client of an earlier attempt is closed first; Disconnect leaves it open when it
            // was no longer connected.
            client?.Dispose();
            client = new TcpClient();

            // A cancellation during this wait throws OperationCanceledException, which is logged
            // below and not retried.
            await Task.Delay(ConnectWaitDelayMs, startupToken);

            // ConnectAsync gets no token, so cancelling after the delay does not stop the attempt
            // itself; a refused connection throws SocketException, handled below with a Reconnect.
            await client.ConnectAsync(Host, Port);

            // Reconnects only when neither token has been cancelled; otherwise the attempt just
            // ends.
            if (!Connected && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                log.Warning($"Source RCON failed to connect.");
                // Started with Task.Run rather than awaited, since awaiting it would make its
                // Connect wait on the semaphore this call still holds.
                _ = Task.Run(Reconnect);
                return;
            }

            stream = client?.GetStream();

            if (stream == null)
            {
                log.Error($"Source RCON failed to get stream.");
                if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    _ = Task.Run(Reconnect);
                }
                return;
            }

            // Ten-second timeouts on the stream, the same span as ReplyTimeout.
            stream.ReadTimeout = 10000;
            stream.WriteTimeout = 10000;
            // The read loop starts before login because the login reply reaches
            // SendMismatchedMessage through DataReceived, which only ReadSocket raises.
            _ = Task.Run(ReadSocket);


            // This local shadows the field; the field is set only once login succeeds.
            bool loggedIn = false;
            if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                await Task.Delay(LoginWaitDelayMs, startupToken);
                loggedIn = await Login();
            }

            if (!loggedIn)
            {
                if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    log.Warning($"Source RCON failed to login.");
                    _ = Task.Run(Reconnect);
                }
                return;
            }

            // Both flags are set only on this path; SendMessage calls polling loggedIn proceed
            // from here.
            this.loggedIn = true;
            log.Debug($"Source RCON logged in successfully");
            StartupCheck = true;
        }
        catch (SocketException sx)
        {
            // A refused or unreachable host lands here and is retried; Reconnect itself skips the
            // retry if a token has been cancelled.
            log.Error($"Source RCON failed to connect:\n{sx.Message}.");
            _ = Task.Run(Reconnect);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during either delay ends the attempt without a retry.
            log.Debug($"Source RCON connection cancelled");
        }
        catch (Exception ex)
        {
            log.Error($"Source RCON failed to connect:\n{ex.Message}");
            log.WriteException(ex);
            _ = Task.Run(Reconnect);
        }
        finally
        {
            // Releases only if this call holds it; an exception thrown before or in WaitAsync
            // must neither free another Connect's hold nor push the count past 1.
            if (acquired)
            {
                ConnectSemaphore.Release();
            }
        }
    }


    /// <summary>
    /// Runs synchronously and blocks the caller for at least one second. Works before any Connect,
    /// since the null-conditional calls skip what does not exist yet.
    /// </summary>
    public void Disconnect()
    {
        try
        {
            log.Info($"Source RCON disconnecting...");
            // Set first so the read loop, sends and Login stop taking new work while the socket is
            // being closed.
            Disconnecting = true;
            // Before any Connect there is no source to cancel.
            internalTokenSource?.Cancel();
            // During this second the read loop and pending reply waits see the cancelled token
            // before the socket is closed under them.
            Thread.Sleep(1000);

            if (Connected)
            {
                try
                {
                    // Closing the stream makes a pending read throw, which ReadSocket logs and
                    // returns from; with the internal token already cancelled it schedules no
                    // Reconnect.
                    client?.GetStream().Close();
                    client?.Close();
                }
                catch
                {
                    log.Error($"Source RCON failed to disconnect");
                }

                RConDisconnected?.Invoke(this, EventArgs.Empty);
            }



            loggedIn = false;
            // Cleared before returning, so a Connect that follows, as in Reconnect, is not
            // refused.
            Disconnecting = false;
            log.Info($"Source RCON disconnected");
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON disconnect cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Source RCON failed to disconnect:\n{e.Message}");
            log.WriteException(e);
        }
        finally
        {
            StartupCheck = false;
        }
    }


    /// <summary>
    /// Runs a full Disconnect then Connect with the stored target; each call site starts it with
    /// Task.Run, and it does nothing while disconnecting or once either token is cancelled.
    /// </summary>
    async Task Reconnect()
    {
        try
        {
            if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                // Disconnect cancels the internal token, ending the current read loop; Connect
                // then makes new token sources, so the new connection is unaffected.
                Disconnect();
                // Passing CancellationToken.None means the retried connection can no longer be
                // cancelled by the original caller's token.
                await Connect(Host, Port, Password, CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON reconnect cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Source RCON failed to reconnect:\n{e.Message}");
            log.WriteException(e);
        }
    }


    /// <summary>
    /// Runs once per connection: each packet is a four-byte length prefix, read with BitConverter
    /// in the machine's byte order, followed by that many body bytes. Any read, length or parse
    /// failure ends the loop and, unless disconnecting or cancelled, schedules Reconnect. For
    /// example, a prefix of 14 reads a 14-byte body, parses it and raises DataReceived,
    /// RConDataReceived and at most one typed event.
    /// </summary>
    async Task ReadSocket()
    {
        try
        {
            while (Connected
                && !Disconnecting
                && !startupToken.IsCancellationRequested
                && !internalToken.IsCancellationRequested)
            {
                if (stream == null)
                {
                    log.Error($"Source RCON stream is null.");
                    if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                    {
                        _ = Task.Run(Reconnect);
                    }
                    return;
                }

                byte[] packetLen = new byte[4];

                try
                {
                    log.Developer($"Source RCON ReadSocket waiting for packet...");
                    // Reads until all four length bytes are in; at end of stream the unfilled bytes
                    // of packetLen stay zero.
                    _ = await stream.ReadAtLeastAsync(packetLen.AsMemory(0, 4), 4, false, startupToken);
                }
                catch (ObjectDisposedException)
                {
                    // No reconnect here: a disposed stream ends the loop quietly.
                    log.Warning($"Source RCON ReadSocket failed to read packet due to object being disposed of. If the server was stopped, this is normal.");
                    return;
                }
                catch
                {
                    log.Error($"Source RCON failed to read packet length.");
                    if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                    {
                        _ = Task.Run(Reconnect);
                    }
                    return;
                }

                // A prefix of 0 passes this check and is handled as a closed connection below;
                // 262145 or a negative value fails it.
                int len = BitConverter.ToInt32(packetLen, 0);
                if (len > MaxPacketLen || len < 0)
                {
                    log.Error($"Source RCON received malformed packet. Length too long or too short.");
                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                    {
                        _ = Task.Run(Reconnect);
                    }
                    return;
                }

                // The buffer holds the body only; the length prefix is not passed on to parsing.
                byte[] data = new byte[len];

                if (stream != null)
                {
                    try
                    {
                        log.Developer($"Source RCON reading data from packet...");
                        int read = 0;
                        // ReadAsync may return fewer bytes than asked for, so this loops until the
                        // full body is in; a zero count means end of stream, and the cut-off body
                        // is dropped so the check below treats it as a closed connection.
                        while (read < len)
                        {
                            int count = await stream.ReadAsync(data.AsMemory(read, len - read), startupToken);
                            if (count == 0)
                            {
                                data = [];
                                break;
                            }
                            read += count;
                        }
                    }
                    catch
                    {
                        log.Error($"Source RCON failed to read packet data.");
                        if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        {
                            _ = Task.Run(Reconnect);
                        }
                        return;
                    }
                }

                // Fires when the prefix said zero or the stream ended before the body was in.
                if (data.Length == 0)
                {
                    log.Warning($"Source RCON packet data empty. This typically means the server closed the connection.");
                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                    {
                        _ = Task.Run(Reconnect);
                    }
                    return;
                }

                // A parse failure and a null result are handled alike, as a broken stream.
                if (!SourceRconPacket.TryParse(data, out SourceRconPacket? packet))
                {
                    log.Error($"Source RCON unable to parse packet.");
                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                    {
                        _ = Task.Run(Reconnect);
                    }
                    return;
                }
                if (packet == null)
                {
                    log.Error($"Source RCON packet is null.");
                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                    {
                        _ = Task.Run(Reconnect);
                    }
                    return;
                }

                // Subscribers, pending reply handlers included, run synchronously on the read
                // loop, so a slow handler delays reading the next packet.
                DataReceived?.Invoke(this, packet);
                RConDataReceived?.Invoke(this, packet);

                // The typed events are skipped while disconnecting, but DataReceived above is not.
                if (packet.Type == SourceRconPacket.PacketType.ExecCommandOrAuthResponse && !Disconnecting)
                {
                    ExecCommand?.Invoke(this, packet);
                }
                else if (packet.Type == SourceRconPacket.PacketType.Response_Value && !Disconnecting)
                {
                    Response?.Invoke(this, packet);
                }
            }
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON ReadSocket cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Source RCON failed to ReadSocket:\n{e.Message}");
            log.WriteException(e);
        }
    }


    /// <summary>
    /// Sends one packet, waiting in whole-second steps until at least a second has passed since the
    /// previous send. For example, if the last send was 0.4 s ago, it waits one second and writes
    /// about 1.4 s after it. Write errors go to the Error event rather than being thrown.
    /// </summary>
    async Task SendPacket(SourceRconPacket data)
    {
        try
        {
            if (!Connected)
            {
                log.Debug($"Source RCON tried to send packet when disconnected. Not sending...");
                return;
            }

            // Wait for delay before sending next packet
            DateTime currentTime = DateTime.Now;
            while ((currentTime - lastPacketTime).TotalSeconds < 1)
            {
                await Task.Delay(1000);
                currentTime = DateTime.Now;
                log.Info((RawString)"Waiting for a second before sending next packet...");
            }

            byte[] bytes = data.GetBytes();

            if (stream != null
                && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                try
                {
                    await stream.WriteAsync(bytes, startupToken);
                    await stream.FlushAsync(startupToken);
                }
                catch (Exception ex)
                {
                    Error?.Invoke(this, new ErrorEventArgs(ex));
                }
            }

            // Recorded even when the write was skipped or failed, and set to the time before the
            // write, so the next send is spaced from this one either way.
            lastPacketTime = currentTime;
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON SendPacket cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Source RCON failed to SendPacket:\n{e.Message}");
            log.WriteException(e);
        }
    }


    /// <summary>
    /// Sends without registering a reply handler; SendMessage returns null in this mode and the
    /// result is discarded.
    /// </summary>
    public async Task PostMessage(SourceRconPacket data)
    {
        await SendMessage(data, true);
    }


    /// <summary>
    /// Sends the text as an ExecCommandOrAuthResponse packet and does not wait for a reply. If
    /// login has not finished it polls every five seconds for up to 12 tries, about a minute, then
    /// gives up without sending.
    /// </summary>
    public async Task SendMessage(string Message)
    {
        if (Disconnecting)
        {
            log.Debug($"Source RCON is disconnecting, not sending message...");
            return;
        }

        if (!Connected)
        {
            log.Debug($"Source RCON not connected when sending message. Not sending...");
            return;
        }

        if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
        {
            log.Debug($"Source RCON SendMessage cancelled");
            return;
        }

        int sendAttempts = 0;

        while (!loggedIn && sendAttempts < 12)
        {
            log.Debug((RawString)"Source RCON waiting for login before sending message...");
            await Task.Delay(5000);
            sendAttempts++;
        }

        if (!loggedIn)
        {
            log.Error((RawString)"Source RCON failed to login before sending message. Not sending...");
            return;
        }

        SourceRconPacket exec = new(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, Message ?? "");
        await SendPacket(exec);
    }


    /// <summary>
    /// Sends a packet and, unless ignoreResponse is set, returns the first incoming packet whose ID
    /// equals the request's ID. It returns null on timeout, cancellation, error, or when login has
    /// not finished within the same one-minute wait as the string overload.
    /// </summary>
    public async Task<SourceRconPacket?> SendMessage(SourceRconPacket data, bool ignoreResponse = false)
    {
        try
        {
            if (Disconnecting)
            {
                log.Debug($"Source RCON is disconnecting, not sending message...");
                return null;
            }

            if (!Connected)
            {
                log.Debug($"Source RCON not connected when sending message. Not sending...");
                return null;
            }

            if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
            {
                log.Debug($"Source RCON SendMessage cancelled");
                return null;
            }

            int sendAttempts = 0;

            while (!loggedIn && sendAttempts < 12)
            {
                log.Debug((RawString)"Source RCON waiting for login before sending message...");
                await Task.Delay(5000);
                sendAttempts++;
            }

            if (!loggedIn)
            {
                log.Error((RawString)"Source RCON failed to login before sending message. Not sending...");
                return null;
            }

            TaskCompletionSource<SourceRconPacket> tcs = new();

            if (!ignoreResponse)
            {
                EventHandler<SourceRconPacket>? handler = null;
                handler = (s, e) =>
                {
                    // Packets with other IDs are ignored, leaving the handler subscribed for the
                    // right one.
                    if (e.ID == data.ID)
                    {
                        _ = PacketQueue!.TryRemove(data.ID, out _);
                        DataReceived -= handler;
                        tcs.TrySetResult(e);
                    }
                };
                // Registered before sending so a fast reply cannot arrive before the handler
                // exists. TryAdd leaves an entry already stored under this ID in place; matching
                // is done by the DataReceived subscription either way.
                _ = PacketQueue!.TryAdd(data.ID, handler);
                DataReceived += handler;
            }

            await SendPacket(data);

            if (ignoreResponse)
            {
                return null;
            }

            // Waits for a packet with a matching ID for as long as the stream's read timeout; a
            // timeout or a Disconnect ends the wait, and the catch below returns null.
            return await tcs.Task.WaitAsync(ReplyTimeout, internalToken);
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON SendMessage cancelled");
            return null;
        }
        catch (Exception e)
        {
            log.Error($"Source RCON failed to SendMessage:\n{e.Message}");
            log.WriteException(e);
            return null;
        }
    }


    /// <summary>
    /// Waits for a reply whose ID is either the request's ID or AlternateID, and skips the login
    /// wait, which lets Login use it before loggedIn is set.
    /// </summary>
    async Task<SourceRconPacket?> SendMismatchedMessage(SourceRconPacket data, int AlternateID)
    {

        try
        {
            if (Disconnecting)
            {
                log.Debug($"Source RCON is disconnecting, not sending mismatched message...");
                return null;
            }

            if (!Connected)
            {
                log.Debug($"Source RCON not connected when sending mismatched message. Not sending...");
                return null;
            }

            if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
            {
                log.Debug($"Source RCON SendMismatchedMessage cancelled");
                return null;
            }

            TaskCompletionSource<SourceRconPacket> tcs = new();

            EventHandler<SourceRconPacket>? handler = null;
            handler = (s, e) =>
            {
                if (e.ID == data.ID || e.ID == AlternateID)
                {
                    // The queue entry is removed under the request ID even when the alternate ID
                    // matched.
                    _ = PacketQueue!.TryRemove(data.ID, out _);
                    DataReceived -= handler;
                    tcs.TrySetResult(e);
                }
            };
            PacketQueue!.TryAdd(data.ID, handler);
            DataReceived += handler;

            await SendPacket(data);

            return await tcs.Task.WaitAsync(ReplyTimeout, internalToken);
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON SendMismatchedMessage cancelled");
            return null;
        }
        catch (Exception e)
        {
            log.Error($"Source RCON failed to SendMismatchedMessage:\n{e.Message}");
            log.WriteException(e);
            return null;
        }
    }


    /// <summary>
    /// Sends the stored password in an Auth packet with ID 0 and waits for a reply with ID 0 or -1.
    /// Source RCON answers a rejected password with ID -1, so only a reply with ID 0 counts as
    /// success; a timeout also yields false.
    /// </summary>
    public async Task<bool> Login()
    {
        try
        {
            if (Disconnecting)
            {
                log.Debug($"Source RCON is disconnecting, not logging in...");
                return false;
            }

            if (!Connected)
            {
                log.Error($"Source RCON not connected, cannot login...");
                return false;
            }

            if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
            {
                log.Debug($"Source RCON Login cancelled");
                return false;
            }

            log.Debug($"Source RCON sending login request...");

            SourceRconPacket loginPacket = new()
            {
                Type = SourceRconPacket.PacketType.Auth,
                Body = Password,
                ID = 0
            };

            try
            {
                SourceRconPacket? loginResponse = await SendMismatchedMessage(loginPacket, -1);
                return loginResponse?.ID == loginPacket.ID; //Login succeeded if the response ID is the same as the request ID.
            }
            catch (InvalidOperationException)
            {
                log.Debug((RawString)"Tried to send a login packet while not connected. Connection was probably dropped very quickly.");
                return false;
            }
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON Login cancelled");
            return false;
        }
        catch (Exception e)
        {
            log.Error($"Source RCON failed to Login:\n{e.Message}");
            log.WriteException(e);
            return false;
        }
    }


    /// <summary>
    /// Runs Disconnect first, so it blocks for about a second, then disposes the token sources, the
    /// semaphore and the stream.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
        internalTokenSource?.Dispose();
        startupTokenSource?.Dispose();
        ConnectSemaphore?.Dispose();
        stream?.Dispose();
    }
}
