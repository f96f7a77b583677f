// Stand-in for a game server's telnet console: the first line is the login, then one reply line per command.
using System.Net.Sockets;

namespace RconPeers;

public class TelnetPeer : TcpPeer
{
    /// <summary>The login line expected, as the client's LoginFormat builds it from the password.</summary>
    public string LoginFormat { get; set; } = "{0}";

    public TelnetPeer(int port, string password) : base(port, password) { }

    protected override async Task Serve(NetworkStream stream)
    {
        var reader = new StreamReader(stream);
        var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
        if (await reader.ReadLineAsync() != string.Format(LoginFormat, Password))
        {
            await writer.WriteLineAsync("Password incorrect, disconnecting.");
            return;
        }
        await writer.WriteLineAsync("Logon successful.");
        for (string line; (line = await reader.ReadLineAsync()) != null;)
            await writer.WriteLineAsync(Command(line));
    }
}
