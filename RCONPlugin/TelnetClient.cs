/*
 * Keeps a line-based Telnet RCON connection alive. Connect waits, connects, starts a background
 * reader and sends a formatted login line, and on failure schedules Reconnect, which calls
 * Disconnect and then Connect again. A semaphore allows only one Connect at a time. A startup
 * token linked to the caller's token and an internal token cancelled by Disconnect stop waits and
 * retries. Each received line is raised as a TelnetRconPacket, and SendMessage writes UTF-8 text
 * followed by LineEnding.
 */
using ModuleShared;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace RCONPlugin
{
    public sealed class TelnetClient : IRconClient, IDisposable
    {
        public event EventHandler<IRconPacket> RConDataReceived;
        public event EventHandler<EventArgs> RConDisconnected;

        TcpClient client;
        private NetworkStream stream;

        /// <summary>
        /// Reflects the state of the socket's last operation, and is false before the first
        /// Connect.
        /// </summary>
        public bool Connected => client?.Connected ?? false;
        /// <summary>
        /// Set only after a login attempt returns true; Disconnect does not reset it.
        /// </summary>
        public bool StartupCheck { get; private set; } = false;

        /// <summary>
        /// Host, Port and Password are kept so that Reconnect can repeat the last Connect.
        /// </summary>
        string Password = "";
        IPAddress Host = IPAddress.Loopback;
        int Port = 7777;

        /// <summary>
        /// Checked by Connect, Login, SendMessage and the read loop, and true only while Disconnect
        /// runs.
        /// </summary>
        private bool Disconnecting = false;
        /// <summary>
        /// Passed to string.Format with the password as {0}, so "login {0}" with password "pw"
        /// sends "login pw".
        /// </summary>
        public string LoginFormat { get; set; } = "{0}";

        public string LineEnding { get; set; } = Environment.NewLine;

        private readonly ILogger log;
        /// <summary>
        /// One slot, so a second Connect waits until the first has finished or failed.
        /// </summary>
        private readonly SemaphoreSlim ConnectSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Cancelled by Disconnect and replaced by each Connect, so a reconnect starts with a fresh
        /// token.
        /// </summary>
        private CancellationTokenSource internalTokenSource;
        private CancellationToken internalToken;

        /// <summary>
        /// Linked to the token given to Connect; Reconnect passes CancellationToken.None, so after
        /// a reconnect only Disconnect can stop the retries.
        /// </summary>
        private CancellationTokenSource startupTokenSource;
        private CancellationToken startupToken;

        public TelnetClient(ILogger log = null) {
            this.log = log;
            if (this.log == null) { this.log = ModuleShared.Utilities.DefaultLogger; }
        }
        /// <summary>
        /// The argument checks throw inside the try, so the catch below logs them and the caller
        /// sees a normal return. Host, Port and Password are stored before the semaphore is taken.
        /// </summary>
        public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "") {
            bool acquired = false;
            try {
                if (Disconnecting) {
                    log.Error("Telnet is disconnecting, not connecting...");
                    return;
                }

                //Setup params & cancellation tokens
                if (string.IsNullOrWhiteSpace(password)) { throw new ArgumentException("Password cannot be null or empty", nameof(password)); }
                if (port < 1 || port > 65535) { throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535"); }
                Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
                Port = port;
                Password = password;

                //Make sure we only connect once.
                await ConnectSemaphore.WaitAsync(startupCancelToken);
                acquired = true;

                //Replace the tokens of the previous connection only once we hold the semaphore.
                startupTokenSource?.Dispose();
                startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
                startupToken = startupTokenSource.Token;
                internalTokenSource?.Dispose();
                internalTokenSource = new CancellationTokenSource();
                internalToken = internalTokenSource.Token;

                //Create the client, closing the one of an earlier attempt.
                client?.Dispose();
                client = new TcpClient();

                // Together with the later 2 s and 5 s delays, the login is sent at least 12
                // seconds after Connect starts.
                await Task.Delay(5000, startupToken);

                //Try to connect to the client
                try {
                    // Connect errors are only logged at debug level; the Connected check below
                    // decides what happens next.
                    await client.ConnectAsync(Host, Port);
                }
                catch (Exception ex) {
                    log.Debug($"Telnet failed to connect:\n{ex.Message}");
                }

                //See if we have succeeded to connect to the server.
                if (!Connected && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                    log.Warning($"Telnet RCON failed to connect.");
                    // Reconnect runs on the thread pool after this Connect releases the semaphore.
                    // Its Disconnect sleeps 1 s and its Connect waits 5 s, so failed attempts
                    // repeat about every 6 s plus the connect time.
                    _ = Task.Run(Reconnect);
                    return;
                }

                //Now that the client is actually connected, fetch the stream and ensure its not null.
                stream = client?.GetStream();
                if (stream == null) {
                    log.Error($"Telnet stream is null.");
                    if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                        _ = Task.Run(Reconnect);

                    }
                    return;
                }


                // These timeouts apply to synchronous reads and writes on NetworkStream; the async
                // calls used here are not bounded by them.
                stream.ReadTimeout = 10000;
                stream.WriteTimeout = 10000;

                // The reader starts before the login so the server's prompt and replies are
                // consumed and raised as events.
                _ = Task.Run(WaitForInput);

                await Task.Delay(2000, startupToken);

                //Now Login.
                bool Success = false;
                if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                    await Task.Delay(5000, startupToken);
                    // Login returns true even when the formatted line was skipped. SendMessage
                    // catches its own errors, so a failed write also yields true here.
                    Success = await Login();
                }

                //Check if the login has failed, and retry if so unless cancelled.
                if (!Success) {
                    if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                        log.Warning($"Telnet RCON failed to login.");
                        _ = Task.Run(Reconnect);
                    }
                    return;
                }

                log.Debug($"Telnet RCON logged in successfully");
                StartupCheck = true;
            }
            catch (OperationCanceledException) {
                log.Debug($"Telnet connection cancelled");
                return;
            }
            catch (Exception e) {
                log.Error($"Telnet failed to connect:\n{e.Message}");
                log.WriteException(e);
            }
            finally {
                //Allow a new connection once we've failed or the connection has been established.
                if (acquired) { ConnectSemaphore.Release(); }
            }
        }
        /// <summary>
        /// Reads lines until the connection, a token or Disconnect stops it. Disposing the
        /// StreamReader at the end also disposes the network stream it wraps.
        /// </summary>
        private async Task WaitForInput() {
            try {
                using StreamReader sr = new StreamReader(stream);
                bool HasData = false;
                while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                    if (stream == null) {
                        log.Error($"Telnet stream is null.");
                        if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                            _ = Task.Run(Reconnect);
                        }
                        return;
                    }
                    try {
                        // Waits 250 ms before a read that follows an idle pass, and 10 ms after a
                        // line arrived. ReadLineAsync still blocks until a line, the end of the
                        // stream or an error.
                        if (!HasData) { await Task.Delay(250); } else { await Task.Delay(10); }
                        HasData = false;
                        // Takes no token, so cancelling does not interrupt a pending read; only
                        // closing the client does.
                        string line = await sr.ReadLineAsync();
                        //End of stream: the server closed the connection, so reconnect as after a failed read.
                        if (line == null) {
                            if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                                _ = Task.Run(Reconnect);
                            }
                            return;
                        }
                        // The line is raised without its line terminator.
                        RConDataReceived?.Invoke(this, new TelnetRconPacket(line));
                        HasData = true;
                    }
                    catch {
                        log.Error($"Telnet failed to read packet data.");
                        if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                            _ = Task.Run(Reconnect);
                        }
                        return;
                    }
                }
            }
            catch (OperationCanceledException) {
                log.Debug($"Telnet ReadSocket cancelled");
                return;
            }
            catch (Exception e) {
                log.Error($"Telnet ReadSocket failed due to the following exception:\n{e}");
                // Unlike the inner catch, this path reconnects without checking the flags;
                // Reconnect checks them itself.
                _ = Task.Run(Reconnect);
                return;
            }
        }

        /// <summary>
        /// Blocking call: it cancels the internal token so pending delays in Connect throw, then
        /// sleeps 1 s so the loops can observe the flags. After that it closes the connection.
        /// RConDisconnected fires only if the client was still connected.
        /// </summary>
        public void Disconnect() {
            try {
                log.Info($"Telnet disconnecting...");
                Disconnecting = true;
                internalTokenSource?.Cancel();
                Thread.Sleep(1000);
                if (Connected) {
                    try {
                        client?.GetStream().Close();
                        client?.Close();
                    }
                    catch {
                        log.Error($"Telnet failed to disconnect");
                    }
                    RConDisconnected?.Invoke(this, EventArgs.Empty);
                }
                Disconnecting = false;
                log.Info($"Telnet disconnected");
            }
            catch (OperationCanceledException) {
                log.Debug($"Telnet disconnect cancelled");
                return;
            }
            catch (Exception e) {
                log.Error($"Telnet failed to disconnect:\n{e}");
                return;
            }
        }

        /// <summary>
        /// Skips the attempt when a disconnect or cancellation is in progress. Connect then
        /// receives CancellationToken.None, so the caller's original token no longer applies.
        /// </summary>
        private async Task Reconnect() {
            try {
                if (Disconnecting || startupToken.IsCancellationRequested || internalToken.IsCancellationRequested) {
                    return;
                }
                Disconnect();
                await Connect(Host, Port, Password, CancellationToken.None);
            }
            catch (OperationCanceledException) {
                log.Debug($"Telnet reconnect cancelled");
                return;
            }
            catch (Exception e) {
                log.Error($"Telnet failed to reconnect due to the following exception:\n{e}");
                return;
            }
        }

        /// <summary>
        /// Returns false when disconnecting, not connected or cancelled, or when string.Format
        /// throws on a malformed LoginFormat.
        /// </summary>
        public async Task<bool> Login() {
            try {
                if (Disconnecting) {
                    log.Debug($"Telnet is disconnecting, not logging in...");
                    return false;
                }
                if (!Connected) {
                    log.Error($"Telnet not connected, cannot login...");
                    return false;
                }
                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested) {
                    log.Debug($"Telnet Login cancelled");
                    return false;
                }
                log.Debug($"Telnet sending login request...");
                string formattedmsg = string.Format(LoginFormat, Password);
                // An empty or single-space login line is not sent, and the login still counts as
                // successful.
                if (!string.IsNullOrEmpty(formattedmsg) && formattedmsg != " ") {
                    await SendMessage(formattedmsg);
                }
                return true;
            }

            catch (OperationCanceledException) {
                log.Debug($"Telnet Login cancelled");
                return false;
            }
            catch (Exception e) {
                log.Error($"Telnet failed to login due to the following exception:\n{e}");
                return false;
            }
        }

        /// <summary>
        /// Drops the message when disconnecting, disconnected or cancelled, and logs errors instead
        /// of throwing, so callers get no failure signal.
        /// </summary>
        public async Task SendMessage(string Message) {
            try {
                if (Disconnecting) {
                    log.Debug($"Telnet is disconnecting, not sending message...");
                    return;
                }
                if (!Connected) {
                    log.Debug($"Telnet not connected when sending message. Not sending...");
                    return;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested) {
                    log.Debug($"Telnet SendMessage cancelled");
                    return;
                }

                // For "status" with the line ending "\r\n" this writes 8 bytes.
                byte[] messageBytes = Encoding.UTF8.GetBytes(Message + LineEnding);
                // Uses the startup token, so cancelling the token given to Connect also cancels
                // writes; Disconnect's internal token is not used here.
                await stream.WriteAsync(messageBytes, startupToken);
            }
            catch (OperationCanceledException) {
                log.Debug($"Telnet SendMessage cancelled");
                return;
            }
            catch (Exception e) {
                log.Error($"Telnet failed to send message due to the following exception:\n{e}");
                return;
            }
        }

        public void Dispose() {
            // Runs first so the read loop and retries stop before their token sources and the
            // stream are disposed; it blocks for about a second.
            Disconnect();

            internalTokenSource?.Dispose();
            startupTokenSource?.Dispose();
            ConnectSemaphore?.Dispose();
            stream?.Dispose();
        }

    }


    /// <summary>
    /// Wraps one received line, or text to send. GetBytes returns the UTF-8 bytes without a line
    /// ending, and a null Body makes Encoding.GetBytes throw.
    /// </summary>
    class TelnetRconPacket : IRconPacket
    {
        public TelnetRconPacket() { }
        public TelnetRconPacket(string Body) {
            this.Body = Body;
        }
        public string Body { get; set; }

        public override string ToString() {
            return Body;
        }

        public byte[] GetBytes() {
            return Encoding.UTF8.GetBytes(Body);
        }
    }

}
