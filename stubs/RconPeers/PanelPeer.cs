// Stand-in for the panel's own API: POST /API/Core/Login and the console stream WebSocket at /stream/<sessionID>.
using System.Collections.Concurrent;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace RconPeers;

public class PanelPeer : TcpPeer
{
    public string User { get; }
    readonly ConcurrentDictionary<string, string> sessions = new();

    public PanelPeer(int port, string password, string user) : base(port, password) => User = user;

    protected override async Task Serve(NetworkStream stream)
    {
        var request = await Http.Read(stream);
        if (request.Method == "POST" && request.Path == "/API/Core/Login")
        {
            var login = JObject.Parse(request.Body);
            var id = Guid.NewGuid().ToString();
            if ((string)login["username"] != User || (string)login["password"] != Password)
            {
                await Http.Respond(stream, "200 OK", new JObject { ["success"] = false, ["resultReason"] = "Login failed" }.ToString());
                return;
            }
            sessions[id] = User;
            await Http.Respond(stream, "200 OK", new JObject { ["success"] = true, ["sessionID"] = id }.ToString());
            return;
        }
        if (!request.Path.StartsWith("/stream/") || !sessions.TryGetValue(request.Path[8..], out var user))
        {
            await Http.Respond(stream, "401 Unauthorized");
            return;
        }
        using var socket = await Http.Upgrade(stream, request);
        for (string text; (text = await Http.Receive(socket)) != null;)
        {
            var call = JObject.Parse(text);
            if ((string)call["Endpoint"] != "Core" || (string)call["Method"] != "SendConsoleMessage") continue;
            var entry = new JObject { ["Timestamp"] = DateTime.UtcNow, ["Source"] = user, ["Type"] = "Console", ["Contents"] = Command((string)call["Parameters"]["ConsoleMessage"]) };
            await Http.Send(socket, new JObject { ["Source"] = "GSMyAdmin", ["Message"] = "ConsoleEntry", ["Parameters"] = entry }.ToString());
        }
    }
}
