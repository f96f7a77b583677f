using System;
using System.Net;
using System.Net.Sockets;
using ModuleShared;
using System.Threading.Tasks;
using System.Threading;

namespace RCONPlugin
{
    /// <summary>
    /// Speaks the UDP remote-admin protocol. It logs in with the password, reads datagrams, raises
    /// them as events and acknowledges server messages.
    /// </summary>
    public sealed class BattlEyeClient : IRconClient, IDisposable
    {
        private UdpClient client = null;
        private bool Disconnecting;
        private readonly ILogger log; // Logger for the class.

        private CancellationTokenSource internalTokenSource;
        private CancellationToken internalToken;
        private CancellationTokenSource startupTokenSource;
        private CancellationToken startupToken;

        public bool Connected { get; private set; }
        public bool StartupCheck { get; private set; }

        private string Password = "";
        private IPAddress Host = IPAddress.Loopback;
        private int Port = 7777;

        // Constructor method.
        public BattlEyeClient(ILogger log = null)
        {
            // Initializes the logger. DefaultLogger is in the default ModuleShared library.
            this.log = log ?? Utilities.DefaultLogger;
        }

        /// <summary>
        /// Allows one Connect at a time, including one started from Reconnect.
        /// </summary>
        private readonly SemaphoreSlim ConnectSemaphore = new SemaphoreSlim(1, 1);

        // Connect asyncronously to the remote server.
        // The IPAddress and Port are for the IP/port of the remote BE server, the password is for your BE RCON.
        public async Task Connect(System.Net.IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
        {
            bool acquired = false;
            try
            {
                // Ensure that the password is defined.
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

                // New sources are made on every Connect because Disconnect cancels the internal
                // one, and a cancelled source cannot be reset. They are made once the semaphore is
                // held, so a waiting Connect leaves the running one's tokens alone.
                startupTokenSource?.Dispose();
                startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
                startupToken = startupTokenSource.Token;

                // An earlier connection's source is cancelled before its client is closed below, so
                // its reader ends instead of reconnecting.
                internalTokenSource?.Cancel();
                internalTokenSource?.Dispose();
                internalTokenSource = new CancellationTokenSource();
                internalToken = internalTokenSource.Token;

                // Command sequence IDs restart from 0 for each connection.
                BattlEyePacket.ResetID();
                // Create a new UDP client, closing the one an earlier Connect left, which also
                // ends that connection's reader.
                client?.Dispose();
                client = new UdpClient(Host.ToString(), Port);

                Connected = true;

                log.Debug($"BattlEye RCON connected successfully");

                // Together with the next delay this waits 6 seconds before login. Cancelling the
                // startup token ends either wait with OperationCanceledException, caught below.
                await Task.Delay(1000, startupToken); // wait for the server to be ready

                // The reader must run before Login, because the login reply only arrives through
                // DataReceived raised from ReadSocket.
                Task.Run(ReadSocket);

                bool loginStatus = false;
                await Task.Delay(5000, startupToken); // wait for the server to be ready
                if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    loginStatus = await Login();
                }
                // Check if the client is connected to the remote server, we'll use the RCON login to determine that.
                if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    // On a failed login, Connected stays true and StartupCheck stays false.
                    if (!loginStatus)
                    {
                        log.Error("BattlEye RCON failed to login...");
                        return;
                    }
                    log.Info("BattlEye RCON logged in successfully");
                    StartupCheck = true;
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("BattlEye RCON connection cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"BattlEye RCON failed to connect:\n{ex.Message}");
                log.WriteException(ex);
            }
            finally
            {
                // Released only when this call holds it, so a path that never acquired it (bad
                // argument, cancelled wait) neither frees another Connect's hold nor pushes the
                // count past 1, which would throw SemaphoreFullException.
                if (acquired)
                {
                    ConnectSemaphore.Release();
                }
            }
        }

        // Happens when the client receives data from the BE server.
        public event EventHandler<BattlEyePacket> DataReceived;

        // Happens when the client has disconnected from the BE server.
        public event EventHandler<EventArgs> RConDisconnected;

        // Just disconnecting from the BE server.
        public void Disconnect()
        {
            try
            {
                log.Info("BattlEye RCON disconnecting...");
                Disconnecting = true;
                // Cancelling first stops the read loop and blocks further sends and logins. Before
                // any Connect there is no source to cancel.
                internalTokenSource?.Cancel();
                // ReadSocket waits in ReceiveAsync without a token. Closing the client below ends
                // that wait with ObjectDisposedException, which ReadSocket logs as a warning.
                Thread.Sleep(1000);

                if (Connected)
                {
                    try
                    {
                        // Closes the UDP connection to the BE server.
                        client?.Close();
                        Connected = false;
                    }
                    catch
                    {
                        log.Debug("BattlEye RCON failed to disconnect");
                    }

                    // Triggers the RConDisconnected event.
                    RConDisconnected?.Invoke(this, EventArgs.Empty);
                }
                // Cleared so SendPacket and Login work again after the next Connect.
                Disconnecting = false;
                log.Info("BattlEye RCON disconnected successfully");
            }
            catch (OperationCanceledException)
            {
                log.Debug("BattlEye RCON disconnect cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"BattlEye RCON failed to disconnect:\n{ex.Message}");
                log.WriteException(ex);
            }
            finally
            {
                StartupCheck = false;
            }
        }

        private async Task Reconnect()
        {
            try
            {
                // Skipped while a disconnect is in progress or either token is cancelled.
                // Disconnect cancels the internal token, and Connect then creates a new one.
                if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    Disconnect();
                    // The new connection is no longer tied to the original startup token.
                    await Connect(Host, Port, Password, CancellationToken.None);
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("BattlEye RCON reconnect cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"BattlEye RCON failed to reconnect:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        public Task SendMessage(string Message)
        {
            // The public constructor gives each command the next sequence ID.
            return SendPacket(new BattlEyePacket() { Type = BattlEyePacket.PacketType.CommandSend, Body = Message });
        }

        // Sending data packets to the BE server.
        private async Task SendPacket(BattlEyePacket data)
        {
            // Every failure is logged and swallowed, so callers cannot tell a dropped send from a
            // sent one.
            try
            {
                if (Disconnecting)
                {
                    log.Debug("BattlEye RCON is disconnecting, not sending message...");
                    return;
                }
                if (!Connected)
                {
                    log.Debug("BattlEye RCON not connected when sending message. Not sending...");
                    return;
                }
                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug("BattlEye RCON SendMessage cancelled");
                    return;
                }

                var payload = data.GetBytes();

                await client.SendAsync(payload, payload.Length);
            }
            catch (OperationCanceledException)
            {
                log.Debug("BattlEye RCON SendMessage cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"BattlEye RCON failed to SendMessage:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        // This is for logging in to the RCON server with the password.
        public async Task<bool> Login()
        {
            try
            {
                if (Disconnecting)
                {
                    log.Debug("BattlEye RCON is disconnecting, not logging in...");
                    return false;
                }

                if (!Connected)
                {
                    log.Error("BattlEye RCON not connected, cannot login...");
                    return false;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug("BattlEye RCON Login cancelled");
                    return false;
                }

                log.Debug("BattlEye RCON sending login request...");

                bool result = false;

                // The handler is attached before the login packet goes out so a fast reply is not
                // missed.
                LoginTcs = new TaskCompletionSource<bool>();
                DataReceived += BattlEyeClient_AwaitingLogin;

                try
                {
                    // A login packet carries no sequence byte and leaves the ID counter unchanged.
                    await SendPacket(new BattlEyePacket(false) { Type = BattlEyePacket.PacketType.Login, Body = Password });
                }
                catch
                {
                    log.Debug("BattlEye RCON was unable to send login packet. not logging in...");
                    LoginTcs.TrySetResult(false);
                    DataReceived -= BattlEyeClient_AwaitingLogin;
                    return false;
                }

                // Blocks this thread for up to 500 ms. On timeout the result stays false and the
                // handler stays attached; a cancelled startup token throws and returns false
                // below.
                if (LoginTcs.Task.Wait(500, startupToken))
                {
                    result = await LoginTcs.Task;
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                log.Debug("BattlEye RCON Login cancelled");
                return false;
            }
            catch (Exception ex)
            {
                log.Error($"BattlEye RCON failed to Login:\n{ex.Message}");
                log.WriteException(ex);
                return false;
            }
        }

        private TaskCompletionSource<bool> LoginTcs;

        private void BattlEyeClient_AwaitingLogin(object sender, BattlEyePacket e)
        {
            try
            {
                if (e.Type == BattlEyePacket.PacketType.LoginFailed || e.Type == BattlEyePacket.PacketType.LoginSuccess)
                {
                    if (LoginTcs != null)
                    {
                        DataReceived -= BattlEyeClient_AwaitingLogin;
                        // TrySetResult tolerates a reply arriving after the task has already
                        // completed.
                        LoginTcs.TrySetResult(e.Type == BattlEyePacket.PacketType.LoginSuccess);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("BattlEye RCON connection cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"BattlEye RCON failed to connect:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        // Polling for data from the RCON server, like "player x said y"
        private async Task ReadSocket()
        {
            // The token of the connection this reader was started for; a later Connect cancels it.
            CancellationToken token = internalToken;
            try
            {
                // Keeps polling while its connected to the server.
                while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !token.IsCancellationRequested)
                {
                    try
                    {
                        var receive = await client.ReceiveAsync();
                        if (receive.Buffer.Length == 0) continue; // keep polling if theres nothing received

                        BattlEyePacket packet;

                        // Try to parse the byte array into a RCON packet we can understand.
                        if (!BattlEyePacket.TryParse(receive.Buffer, out packet))
                            continue;

                        DataReceived?.Invoke(this, packet);
                        RConDataReceived?.Invoke(this, packet);

                        // Each server message must be acknowledged with its own ID. The ack is
                        // built without a new ID so the echoed one is kept and the counter does
                        // not move.
                        if (packet.Type == BattlEyePacket.PacketType.Message)
                            await SendPacket(new BattlEyePacket(false) { Type = BattlEyePacket.PacketType.MessageAck, ID = packet.ID });
                    }
                    catch (SocketException error)
                    {
                        if (!Disconnecting && !startupToken.IsCancellationRequested && !token.IsCancellationRequested)
                        {
                            log.Error($"Socket exception: {error.SocketErrorCode}. Retrying...");
                            // Reconnect runs on its own task and starts a new reader, so this loop
                            // breaks instead of retrying.
                            _ = Task.Run(() => Reconnect());
                        }
                        break;
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                log.Warning("BattlEye RCON ReadSocket failed to read packet due to object being disposed of. If the server was stopped, this is normal.");
            }
            catch (OperationCanceledException)
            {
                log.Debug("BattlEye RCON ReadSocket cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"BattlEye RCON failed to ReadSocket:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        public void Dispose()
        {
            Disconnect();
            client?.Dispose();
            ConnectSemaphore?.Dispose();
            internalTokenSource?.Dispose();
            startupTokenSource?.Dispose();
        }

        public event EventHandler<IRconPacket> RConDataReceived;
    }
}
