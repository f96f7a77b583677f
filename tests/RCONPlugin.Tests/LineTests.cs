using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RconPeers;
using Xunit;

namespace RCONPlugin.Tests;

public class TelnetTests
{
    [Fact]
    public async Task ClientLogsInWithLoginFormatAndExchangesLines()
    {
        using var peer = new TelnetPeer(0, "secret") { LoginFormat = "login {0}" };
        using var client = new TelnetClient { LoginFormat = "login {0}" };
        using var wrong = new TelnetClient { LoginFormat = "login {0}" };
        var lines = Net.Bodies(client);
        var refused = Net.Bodies(wrong);
        // a server that closes each connection at once: the client notices and connects again
        using var closing = new TcpPeerThatCloses();
        using var dropped = new TelnetClient();
        _ = Net.Connect(dropped, closing.Port, "secret");
        await Task.WhenAll(Net.Connect(client, peer.Port, "secret"), Net.Connect(wrong, peer.Port, "nope"));
        Assert.True(client.StartupCheck);
        await client.SendMessage("list");
        await wrong.SendMessage("list");
        await Net.Until(() => lines.Count == 2 && refused.Count == 1 && closing.Accepted == 2);
        Assert.Equal(["Logon successful.", "Executed: list"], lines);
        Assert.Equal(["Password incorrect, disconnecting."], refused);
        Assert.Equal(2, closing.Accepted);
    }
}

/// <summary>A peer that closes each connection as soon as it is accepted.</summary>
class TcpPeerThatCloses() : TcpPeer(0, "")
{
    public int Accepted;

    protected override Task Serve(NetworkStream stream)
    {
        Interlocked.Increment(ref Accepted);
        return Task.CompletedTask;
    }
}

public class WebRconTests
{
    [Fact]
    public async Task ClientConnectsWithPasswordInPathAndExchangesPackets()
    {
        using var peer = new WebRconPeer(0, "secret");
        using var client = new WebRconClient();
        using var wrong = new WebRconClient();
        var packets = new ConcurrentQueue<WebRconPacket>();
        client.DataReceived += (s, p) => packets.Enqueue(p);
        // a Disconnect before any Connect leaves the client usable
        client.Disconnect();
        await Task.WhenAll(Net.Connect(client, peer.Port, "secret"), Net.Connect(wrong, peer.Port, "nope"));
        Assert.True(client.StartupCheck);
        Assert.False(wrong.StartupCheck);
        await client.SendMessage("status");
        await Net.Until(() => !packets.IsEmpty);
        var reply = Assert.Single(packets);
        Assert.Equal(("Executed: status", "Generic"), (reply.Body, reply.Type));
        wrong.Disconnect();
    }
}

public class PanelTests
{
    [Fact]
    public async Task ClientLogsInThroughApiAndStreamsConsole()
    {
        using var peer = new PanelPeer(0, "secret", "admin");
        using var client = new AMPRconClient { SecureMode = false };
        var entries = Net.Bodies(client);
        await Net.Connect(client, peer.Port, "secret", "admin");
        Assert.True(client.Connected);
        await client.SendMessage("status");
        await Net.Until(() => !entries.IsEmpty);
        Assert.Equal(["[admin] Executed: status"], entries);

        using var wrong = new AMPRconClient { SecureMode = false };
        await Net.Connect(wrong, peer.Port, "nope", "admin");
        Assert.False(wrong.Connected || wrong.StartupCheck);
        // without a user name it does not log in at all
        using var nameless = new AMPRconClient { SecureMode = false };
        await Net.Connect(nameless, peer.Port, "secret");
        Assert.False(nameless.StartupCheck);
    }
}

public class UdpLoggerTests
{
    [Fact]
    public async Task LoggerReceivesLogLines()
    {
        using var logger = new UDPlogger(IPAddress.Any);
        var lines = new ConcurrentQueue<string>();
        logger.MessageReceived += (s, line) => lines.Enqueue(line);
        // started off xunit's context, as in a program, so an exception escaping Listen ends the run
        await Task.Run(logger.Listen);
        using var udp = new UdpClient();
        var to = new IPEndPoint(IPAddress.Loopback, logger.ListeningPort);
        byte[] line = [0xFF, 0xFF, 0xFF, 0xFF, .. "RL 12/14/2026 - 02:00:00: Server started\n\0"u8];
        udp.Send(line, to);
        await Net.Until(() => lines.Count == 1);
        // a packet too short for header and trailer gives an empty line
        udp.Send(line[..6], to);
        await Net.Until(() => lines.Count == 2);
        Assert.Equal(["12/14/2026 - 02:00:00: Server started", ""], lines);
        // Dispose frees the port, and the pending receive it ends does not take the process down
        logger.Dispose();
        using var rebound = new UdpClient(to);
        await Task.Delay(200);
    }
}
