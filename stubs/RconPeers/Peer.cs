// Stand-in for game servers' remote consoles: the base of the peers, listening on 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;

namespace RconPeers;

public abstract class Peer : IDisposable
{
    public string Password { get; }
    public int Port { get; protected set; }
    /// <summary>Raised with each command a logged-in client sends.</summary>
    public event Action<string> Received;
    protected Peer(string password) => Password = password;

    /// <summary>Runs a command: the reply echoes it back.</summary>
    protected string Command(string command)
    {
        Received?.Invoke(command);
        return $"Executed: {command}";
    }

    public abstract void Dispose();
}

/// <summary>A peer that serves each TCP connection on its own task.</summary>
public abstract class TcpPeer : Peer
{
    readonly TcpListener listener;

    protected TcpPeer(int port, string password) : base(password)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Accept();
    }

    async Task Accept()
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                        try { await Serve(client.GetStream()); } catch (Exception) { }
                });
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    protected abstract Task Serve(NetworkStream stream);

    public override void Dispose() => listener.Stop();
}
