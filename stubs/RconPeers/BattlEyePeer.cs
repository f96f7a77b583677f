// Stand-in for a game server's BattlEye RCON (UDP): login, command replies with the command's sequence byte, one server message to acknowledge.
using System.Net;
using System.Net.Sockets;
using System.Text;
using ModuleShared;

namespace RconPeers;

public class BattlEyePeer : Peer
{
    readonly UdpClient udp;
    readonly HashSet<IPEndPoint> loggedIn = new();
    byte nextMessage;

    /// <summary>Raised with the sequence byte of each server message the client acknowledges.</summary>
    public event Action<byte> Acknowledged;

    public BattlEyePeer(int port, string password) : base(password)
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        _ = Listen();
    }

    async Task Listen()
    {
        try
        {
            while (true)
            {
                var received = await udp.ReceiveAsync();
                var data = received.Buffer;
                var from = received.RemoteEndPoint;
                // 'B' 'E', CRC32 of the rest, 0xFF, type: anything else is dropped.
                if (data.Length < 8 || data[0] != 'B' || data[1] != 'E' || data[6] != 0xFF || BitConverter.ToUInt32(data, 2) != CRC32.Compute(data, 6, data.Length - 6))
                    continue;
                var body = data.Length > 8 ? Encoding.ASCII.GetString(data, 8, data.Length - 8) : "";
                if (data[7] == 0x00)
                {
                    bool ok = body == Password;
                    await Send(from, 0x00, (byte)(ok ? 1 : 0));
                    if (!ok) continue;
                    // In this stub a login lasts until the peer is disposed, while a BattlEye
                    // server drops a client that stays silent too long.
                    loggedIn.Add(from);
                    // This is the only server message sent, and it is never resent, while a
                    // BattlEye server resends a message that is not acknowledged.
                    await Send(from, [0x02, nextMessage++, .. Encoding.ASCII.GetBytes($"RCon admin #{loggedIn.Count} ({from}) logged in")]);
                }
                else if (data[7] == 0x01 && data.Length > 8 && loggedIn.Contains(from))
                    await Send(from, [0x01, data[8], .. Encoding.ASCII.GetBytes(Command(body[1..]))]);
                else if (data[7] == 0x02 && data.Length > 8)
                    Acknowledged?.Invoke(data[8]);
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    Task Send(IPEndPoint to, params byte[] payload)
    {
        byte[] rest = [0xFF, .. payload];
        byte[] packet = [(byte)'B', (byte)'E', .. BitConverter.GetBytes(CRC32.Compute(rest, 0, rest.Length)), .. rest];
        return udp.SendAsync(packet, packet.Length, to);
    }

    public override void Dispose() => udp.Dispose();
}
