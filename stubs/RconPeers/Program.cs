// Stand-in peers' console entry point: <battleye|telnet|web|panel> <port> <password> [user], on 127.0.0.1.
using RconPeers;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: <battleye|telnet|web|panel> <port> <password> [user]");
    return 1;
}
int port = int.Parse(args[1]);
using Peer peer = args[0] switch
{
    "battleye" => new BattlEyePeer(port, args[2]),
    "telnet" => new TelnetPeer(port, args[2]),
    "web" => new WebRconPeer(port, args[2]),
    "panel" => new PanelPeer(port, args[2], args.Length > 3 ? args[3] : "admin"),
    _ => throw new ArgumentException($"unknown peer {args[0]}")
};
peer.Received += command => Console.WriteLine($"received: {command}");
if (peer is BattlEyePeer battlEye) battlEye.Acknowledged += id => Console.WriteLine($"acknowledged message {id}");
Console.WriteLine($"{args[0]} peer listening on 127.0.0.1:{peer.Port}");
await Task.Delay(Timeout.Infinite);
return 0;
