/*
 * Exercises the Source RCON client, server and packet codec over loopback. Serve starts a server
 * with password "secret" whose CommandExecuted handler replies with the command body in upper
 * case, so a reply can be matched to its command. Tests drive that server through SourceRconClient
 * or a raw TcpClient, and each test takes its own free port from Net.FreePort.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;
using static RCONPlugin.SourceRconPacket.PacketType;

namespace RCONPlugin.Tests;

public class SourceTests
{
    static SourceRconServer Serve(int port)
    {
        var server = new SourceRconServer { IPBinding = IPAddress.Loopback, Port = port, Password = "secret" };
        // Replies on the session that sent the packet; a server without this handler, like the
        // mute one below, answers no command.
        server.CommandExecuted += (s, e) => e.Session.ReplyToPacket(e.Packet, e.Packet.Body.ToUpperInvariant());
        server.Start();
        return server;
    }

    [Fact]
    public async Task ClientLogsInAndGetsReplies()
    {
        int port = Net.FreePort(), failures = 0;
        using var server = Serve(port);
        server.AuthenticationFailure += (s, e) => failures++;
        using var client = new SourceRconClient { ConnectWaitDelayMs = 0, LoginWaitDelayMs = 0 };
        // a Disconnect before any Connect leaves the client usable
        client.Disconnect();
        await Net.Connect(client, port, "secret");
        Assert.True(client.StartupCheck);
        var reply = await client.SendMessage(new SourceRconPacket("status"));
        // The reply body "STATUS" is the handler's upper-cased echo of "status", and its type is
        // Response_Value.
        Assert.Equal((Response_Value, "STATUS"), (reply.Type, reply.Body));

        using var wrong = new SourceRconClient { ConnectWaitDelayMs = 0, LoginWaitDelayMs = 0 };
        await Net.Connect(wrong, port, "nope");
        Assert.False(wrong.StartupCheck);
        // the server replies before it raises AuthenticationFailure
        await Net.Until(() => failures > 0);
        Assert.True(failures > 0);
    }

    [Fact]
    public async Task ClientStopsWaitingForRepliesThatDoNotCome()
    {
        // a port that takes connections but never answers, and a server that answers no command
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // silent keeps listening, so connections to silentPort are accepted by the OS but never
        // read or answered.
        int silentPort = ((IPEndPoint)silent.LocalEndpoint).Port, mutePort = Net.FreePort();
        using var mute = new SourceRconServer { IPBinding = IPAddress.Loopback, Port = mutePort, Password = "secret" };
        mute.Start();
        using var waiting = new SourceRconClient { ConnectWaitDelayMs = 0, LoginWaitDelayMs = 0 };
        using var stopped = new SourceRconClient { ConnectWaitDelayMs = 0, LoginWaitDelayMs = 0 };
        using var asking = new SourceRconClient { ConnectWaitDelayMs = 0, LoginWaitDelayMs = 0 };
        var timingOut = Net.Connect(waiting, silentPort, "secret");
        var disconnected = Net.Connect(stopped, silentPort, "secret");
        await Net.Connect(asking, mutePort, "secret");
        var unanswered = asking.SendMessage(new SourceRconPacket("status"));
        // Gives the pending connects and the unanswered command time to reach their waits before
        // the Disconnect.
        await Task.Delay(500);
        // a Disconnect ends the wait for the login reply
        stopped.Disconnect();
        await disconnected.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(stopped.StartupCheck);
        // without one, the waits for the login reply and for the command's reply time out
        await timingOut.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.False(waiting.StartupCheck);
        // SendMessage yields null rather than a packet when its wait for a reply ends without one.
        Assert.Null(await unanswered.WaitAsync(TimeSpan.FromSeconds(15)));
        silent.Stop();
    }

    [Fact]
    public async Task Server_RefusesWrongPasswordAndCommandsBeforeLogin()
    {
        int port = Net.FreePort(), executed = 0;
        using var server = Serve(port);
        server.CommandExecuted += (s, e) => executed++;
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var stream = tcp.GetStream();
        // Speaks the protocol by hand: an Auth packet with a wrong password and ID 5.
        await stream.WriteAsync(new SourceRconPacket(Auth, "nope") { ID = 5 }.GetBytes());
        var buffer = new byte[256];
        int read = await stream.ReadAsync(buffer);
        Assert.True(SourceRconPacket.TryParseComplete(buffer[..read], out var refusal));
        Assert.Equal((-1, Response_Value), (refusal.ID, refusal.Type));
        await stream.WriteAsync(new SourceRconPacket("status").GetBytes());
        // After the refused login, the server closes the connection, so this read returns 0 and
        // CommandExecuted never fires.
        Assert.Equal(0, await stream.ReadAsync(buffer));
        Assert.Equal(0, executed);
    }

    [Fact]
    public void PacketEncodesAndParses()
    {
        var bytes = new SourceRconPacket(Auth, "pw") { ID = 7 }.GetBytes();
        // size, ID, type, body, two null bytes; the size leaves itself out
        Assert.Equal(16, bytes.Length);
        Assert.Equal(12, BitConverter.ToInt32(bytes, 0));
        Assert.True(SourceRconPacket.TryParseComplete(bytes, out var packet));
        Assert.Equal((7, Auth, "pw"), (packet.ID, packet.Type, packet.Body));
        Assert.True(SourceRconPacket.TryParse(bytes[4..], out packet));
        Assert.Equal((7, Auth, "pw"), (packet.ID, packet.Type, packet.Body));

        // One byte short of the declared size is rejected and the out packet is null.
        Assert.False(SourceRconPacket.TryParseComplete(bytes[..^1], out packet));
        Assert.Null(packet);
        Assert.False(SourceRconPacket.TryParseComplete(bytes[..9], out _));
        // A size of 9 disagrees with the 12 bytes that follow, so the packet is rejected even
        // though all bytes are present.
        bytes[0] = 9;
        Assert.False(SourceRconPacket.TryParseComplete(bytes, out _));
        Assert.False(SourceRconPacket.TryParse([], out _));
    }
}
