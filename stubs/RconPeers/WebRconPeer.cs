// Stand-in for a game server's WebSocket RCON: ws://host:port/<password>, JSON packets {Identifier, Message, Name, Type}.
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace RconPeers;

public class WebRconPeer : TcpPeer
{
    public WebRconPeer(int port, string password) : base(port, password) { }

    protected override async Task Serve(NetworkStream stream)
    {
        var request = await Http.Read(stream);
        if (request.Path != "/" + Password)
        {
            await Http.Respond(stream, "401 Unauthorized");
            return;
        }
        using var socket = await Http.Upgrade(stream, request);
        for (string text; (text = await Http.Receive(socket)) != null;)
        {
            var packet = JObject.Parse(text);
            await Http.Send(socket, new JObject { ["Identifier"] = packet["Identifier"], ["Message"] = Command((string)packet["Message"]), ["Name"] = "WebRcon", ["Type"] = "Generic" }.ToString());
        }
    }
}
