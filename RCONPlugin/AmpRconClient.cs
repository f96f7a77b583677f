using System;
using System.Text;
using System.Threading.Tasks;
using System.Net.WebSockets;
using System.Threading;
using Newtonsoft.Json;
using ModuleShared;
using System.Text.RegularExpressions;
using System.Net;


namespace RCONPlugin
{
    /// <summary>
    /// Wrapper for AMP Rcon protocol
    /// </summary>
    public sealed class AMPRconClient : IRconClient, IDisposable
    {
        private CancellationTokenSource internalCancellationTokenSource;
        private CancellationTokenSource combinedTokenSource;

        /// <summary>
        /// The secure mode (SSL, WSS) to connect to the AMP instance.
        /// </summary>
        public bool SecureMode { get; set; } = true;

        /// <summary>
        /// The websocket connection to the AMP instance
        /// </summary>
        private ClientWebSocket WebSocketClient = null;
        private AMPAPI API = null;

        /// <summary>
        /// Determines whether the AMP client is connected to the AMP instance
        /// </summary>
        public bool Connected
        {
            get { return WebSocketClient?.State == WebSocketState.Open; }
        }

        private bool Disconnecting = false;

        public bool StartupCheck { get; private set; }
        private string Username { get; set; }
        private string Password { get; set; }

        /// <summary>
        /// Establishes a connection to the target AMP instance
        /// </summary>
        /// <param name="remoteAddress">the address of the target AMP instance</param>
        /// <param name="port">the port of the target AMP instance</param>
        /// <param name="password">the password of the AMP user</param>
        public async Task Connect(System.Net.IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
        {
            // "username@address" is split at its first '@': the part before it becomes the user name
            // and the part after it must parse as an IP address, so "name@host" logs in as "name".
            Regex regex = new Regex(@"^(.+?)@(.+)$");
            Match match = regex.Match($"{username}@{remoteAddress}");

            // A new source is created on every call, and the previous ones are disposed. The linked
            // source fires when either the caller's startup token or this internal token is cancelled.
            internalCancellationTokenSource?.Dispose();
            internalCancellationTokenSource = new CancellationTokenSource();
            var internalToken = internalCancellationTokenSource.Token;

            combinedTokenSource?.Dispose();
            combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken, internalToken);
            var combinedToken = combinedTokenSource.Token;

            if (match.Success)
            {
                Username = match.Groups[1].Value;
                Password = password;
                remoteAddress = IPAddress.Parse(match.Groups[2].Value);
            }
            else
            {
                // Without a user name the method returns before any login or socket is set up, and
                // StartupCheck keeps its previous value.
                return;
            }

            // SecureMode picks https or http here. Login later maps http to ws and any other
            // scheme to wss.
            UriBuilder BaseUri = new UriBuilder(SecureMode ? "https" : "http", remoteAddress.ToString(), port);
            API = new AMPAPI(BaseUri.Uri);

            StartupCheck = await Login();
        }

        /// <summary>
        /// Disconnects from the AMP instance
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // Repeated calls are no-ops while the socket is not open or a close is already
                // under way.
                if (!Connected || Disconnecting) { return; }
                Disconnecting = true;
                WebSocketClient.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).UnwrapTask();
                // If the close has not reached Closed yet, the socket is aborted and the flag is
                // cleared so a later Login or Disconnect can run again.
                if (WebSocketClient.State != WebSocketState.Closed) { WebSocketClient.Abort(); Disconnecting = false; }
                Thread.Sleep(1000);
                RConDisconnected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Utilities.DefaultLogger?.Error($"Error disconnecting from AMP RCON: {ex.Message}");
            }
            finally
            {
                // StartupCheck is cleared on every path, including an early return or a failed
                // close.
                StartupCheck = false;
            }
        }

        public async Task<bool> Login()
        {
            // Attempt to login with the user-supplied user + password.
            var AMPLogin = await API.Core.Login(Username, Password, string.Empty, false); // An empty Token means don't use 2FA.
            // If it worked, set the login token.
            if (AMPLogin.Value<bool>("success"))
            {
                API.LoginToken = AMPLogin.Value<string>("sessionID");
                WebSocketClient?.Dispose();
                WebSocketClient = new ClientWebSocket();
                try
                {
                    var RemoteUri = new UriBuilder(API.BaseURI.Scheme == "http" ? "ws" : "wss", API.BaseURI.Host, API.BaseURI.Port, "/stream/" + API.LoginToken).Uri;
                    // The Origin header is built from the HTTP base URI, so it names the panel's
                    // own scheme, host and port.
                    WebSocketClient.Options.SetRequestHeader("Origin", $"{API.BaseURI.Scheme}://{API.BaseURI.Host}:{API.BaseURI.Port}");
                    WebSocketClient.Options.SetRequestHeader("Sec-WebSocket-Extensions", "client_max_window_bits");
                    WebSocketClient.Options.SetRequestHeader("Pragma", "no-cache");
                    WebSocketClient.Options.SetRequestHeader("Cache-Control", "no-cache");
                    await WebSocketClient.ConnectAsync(RemoteUri, CancellationToken.None);
                    Disconnecting = false;
                    // The receive loop runs unawaited, so Login returns as soon as the socket is
                    // open.
                    Task.Run(ReceiveFromSocket);
                    return true;
                }
                catch (Exception ex)
                {
                    Utilities.DefaultLogger?.Error($"Error connecting to AMP RCON: {ex.Message}");
                    return false;
                }
            }
            return false;
        }

        private async Task ReceiveFromSocket()
        {
            // The loop ends only when the socket leaves Open. After that, RConDisconnected is
            // raised once from here.
            var Received = new List<byte>();
            while (WebSocketClient.State == WebSocketState.Open)
            {
                // Each read takes up to 65535 bytes. Reads are gathered until one ends the message,
                // which is then decoded whole.
                var ResponseBuffer = WebSocket.CreateClientBuffer(65535, 65535);
                try
                {
                    var Response = await WebSocketClient.ReceiveAsync(ResponseBuffer, CancellationToken.None);
                    Received.AddRange(ResponseBuffer.Take(Response.Count));
                    if (Response.EndOfMessage)
                    {
                        string Message = Encoding.UTF8.GetString(Received.ToArray());
                        Received.Clear();
                        if (!string.IsNullOrWhiteSpace(Message))
                        {
                            ProcessMessage(Message);
                        }
                    }
                }
                catch { }
            }

            RConDisconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when data is received from an RCON client.
        /// </summary>
        public event EventHandler<IRconPacket> RConDataReceived;
        /// <summary>
        /// Occurs when the RCON client has disconnection from the RCON server.
        /// </summary>
        public event EventHandler<EventArgs> RConDisconnected;

        private void ProcessMessage(string data)
        {
            var PushedMessage = JsonConvert.DeserializeObject<PushedMessage<ConsoleEntry>>(data);
            // Only console entries from the GSMyAdmin source are forwarded; every other pushed
            // message is ignored.
            if (PushedMessage.Source == "GSMyAdmin" && PushedMessage.Message == "ConsoleEntry")
            {
                RConDataReceived?.Invoke(this, new AMPRconPacket() { Body = PushedMessage.Parameters.ToString() });
            }
        }

        /// <summary>
        /// Sends a command message to the AMP instance
        /// </summary>
        /// <param name="Message">the message to send</param>
        /// <returns>a task to complete the send command</returns>
        public async Task SendMessage(string Message)
        {
            // While not connected, the message is dropped without an error.
            if(Connected)
            {
                // Each call gets a fresh Id as 32 hex digits ("N" format). The request goes over
                // the stream socket, not the HTTP API.
                var Parameters = new
                {
                    Endpoint = "Core",
                    Method = "SendConsoleMessage", // The API function to call.
                    Id = Guid.NewGuid().ToString("N"),
                    Parameters = new { ConsoleMessage = Message } // The data the function expects.
                };

                byte[] OutputBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Parameters));
                ArraySegment<byte> OutputBuffer = new ArraySegment<byte>(OutputBytes);
                await WebSocketClient.SendAsync(OutputBuffer, WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }

        /// <summary>
        /// Releases the unmanaged resources owned by this instance
        /// </summary>
        public void Dispose()
        {
            // Disconnect runs first so the close is sent before the socket is disposed.
            Disconnect();
            WebSocketClient?.Dispose();
            internalCancellationTokenSource?.Dispose();
            combinedTokenSource?.Dispose();
        }
    }
}
