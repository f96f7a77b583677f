/*
 * Runs a BattlEyeClient against a local BattlEyePeer and checks the packet encoding. The client
 * test covers a refused login, overlapping connects, a command with its reply, and acknowledgement
 * of the server's message. The packet test builds packets, checks the header, CRC and type bytes,
 * and parses them back, including corrupt and short input.
 */
using System.Collections.Concurrent;
using System.Net;
using ModuleShared;
using RconPeers;
using Xunit;
using static RCONPlugin.BattlEyePacket.PacketType;

namespace RCONPlugin.Tests;

// One class, so no other test moves BattlEyePacket's shared sequence counter during the login test.
public class BattlEyeTests
{
    [Fact]
    public async Task ClientLogsInSendsAndAcknowledges()
    {
        // Port 0 lets the OS choose; Port reports the port actually bound.
        using var peer = new BattlEyePeer(0, "secret");
        var acks = new ConcurrentQueue<byte>();
        // The peer reports the sequence number of each acknowledgement it receives.
        peer.Acknowledged += acks.Enqueue;
        using var client = new BattlEyeClient();
        using var wrong = new BattlEyeClient();
        var packets = new ConcurrentQueue<BattlEyePacket>();
        client.DataReceived += (s, p) => packets.Enqueue(p);
        // a Disconnect before any Connect leaves the client usable
        client.Disconnect();
        // Not awaited, so the Connect calls below run while this one still holds the client.
        var connecting = Net.Connect(client, peer.Port, "secret");
        // while that Connect holds the client, one refused at once and one cancelled while waiting its turn leave it alone
        await client.Connect(IPAddress.Loopback, peer.Port, "", CancellationToken.None);
        using var giveUp = new CancellationTokenSource(300);
        // Waits its turn behind the pending connect and is cancelled after 300 ms.
        await client.Connect(IPAddress.Loopback, peer.Port, "secret", giveUp.Token);
        await Task.WhenAll(connecting, Net.Connect(wrong, peer.Port, "nope"));
        Assert.True(client.StartupCheck);
        Assert.False(wrong.StartupCheck);

        await client.SendMessage("players");
        await Net.Until(() => packets.Any(p => p.Type == CommandSend));
        var reply = packets.Single(p => p.Type == CommandSend);
        Assert.Equal((0, "Executed: players"), (reply.ID, reply.Body));
        Assert.Contains(packets, p => p.Type == LoginSuccess);
        Assert.Contains(packets, p => p.Type == Message && p.ID == 0 && p.Body.Contains("logged in"));
        // The client acknowledged exactly one server message, sequence 0, the "logged in" message.
        Assert.Equal(new byte[] { 0 }, acks.ToArray());
    }

    [Fact]
    public void PacketsCarryTypesAndCrc()
    {
        var command = new BattlEyePacket { Type = CommandSend, Body = "players" };
        var bytes = command.GetBytes();
        // 16 bytes: a 2-byte header, a 4-byte CRC, 0xFF, the type byte, the sequence byte and the
        // 7 bytes of "players".
        Assert.Equal(16, bytes.Length);
        Assert.Equal(new byte[] { 0x42, 0x45 }, bytes[..2]);
        // The CRC covers everything after itself, the 10 bytes from offset 6.
        Assert.Equal(CRC32.Compute(bytes, 6, 10), BitConverter.ToUInt32(bytes, 2));
        Assert.Equal(new byte[] { 0xFF, 0x01, command.ID }, bytes[6..9]);
        Assert.True(BattlEyePacket.TryParse(bytes, out var parsed));
        Assert.Equal((CommandSend, command.ID, "players"), (parsed.Type, parsed.ID, parsed.Body));

        var ack = new BattlEyePacket { Type = MessageAck, ID = 5 }.GetBytes();
        // An acknowledgement has no body, so it ends after the sequence byte.
        Assert.Equal(new byte[] { 0xFF, 0x02, 5 }, ack[6..]);

        // Login replies: 0xFF 0x00 then 0x01 for success, anything else for failure
        Assert.True(BattlEyePacket.TryParse(new BattlEyePacket { Type = Login, Body = "\x01" }.GetBytes(), out parsed));
        Assert.Equal(LoginSuccess, parsed.Type);
        Assert.True(BattlEyePacket.TryParse(new BattlEyePacket { Type = Login, Body = "\x00" }.GetBytes(), out parsed));
        Assert.Equal(LoginFailed, parsed.Type);

        // Flipping one body bit breaks the CRC check.
        bytes[^1] ^= 1;
        Assert.False(BattlEyePacket.TryParse(bytes, out _));
        ack[0] = (byte)'X';
        Assert.False(BattlEyePacket.TryParse(ack, out _));
        // Seven bytes are too short to hold the CRC and the 0xFF marker, so parsing fails.
        Assert.False(BattlEyePacket.TryParse(ack[..7], out _));
    }
}
