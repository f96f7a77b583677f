// Stand-in for the HTTP and WebSocket side of game servers and the panel: one request per connection, WebSocket upgrade.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace RconPeers;

public record HttpRequest(string Method, string Path, Dictionary<string, string> Headers, string Body);

public static class Http
{
    public static async Task<HttpRequest> Read(Stream stream)
    {
        var head = new List<byte>();
        var b = new byte[1];
        while (head.Count < 4 || head[^1] != '\n' || head[^2] != '\r' || head[^3] != '\n' || head[^4] != '\r')
        {
            if (await stream.ReadAsync(b) == 0) throw new EndOfStreamException();
            head.Add(b[0]);
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var headers = new Dictionary<string, string>();
        foreach (var line in lines.Skip(1))
        {
            int i = line.IndexOf(':');
            if (i > 0) headers[line[..i].Trim().ToLowerInvariant()] = line[(i + 1)..].Trim();
        }
        // Only Content-Length sizes the body; unlike an HTTP/1.1 server, this stub does not read a
        // chunked request body.
        var body = new byte[headers.TryGetValue("content-length", out var n) ? int.Parse(n) : 0];
        await stream.ReadExactlyAsync(body);
        var start = lines[0].Split(' ');
        return new HttpRequest(start[0], Uri.UnescapeDataString(start[1]), headers, Encoding.UTF8.GetString(body));
    }

    public static async Task Respond(Stream stream, string status, string json = "")
    {
        var body = Encoding.UTF8.GetBytes(json);
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
        await stream.WriteAsync(body);
    }

    /// <summary>Answers the upgrade request and returns the server end of the WebSocket.</summary>
    public static async Task<WebSocket> Upgrade(Stream stream, HttpRequest request)
    {
        // No Upgrade, Connection or Sec-WebSocket-Version header is checked here, unlike an RFC
        // 6455 server, which refuses a handshake without them.
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(request.Headers["sec-websocket-key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
    }

    /// <summary>The next text message, or null once the client closes.</summary>
    public static async Task<string> Receive(WebSocket socket)
    {
        var message = new MemoryStream();
        var buffer = new byte[4096];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), default);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    public static Task Send(WebSocket socket, string json) => socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, default);
}
