using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace RCONPlugin.Tests;

static class Net
{
    // The clients block pool threads (Thread.Sleep, Task.Wait with a 500 ms login timeout): start enough of them at once.
    [ModuleInitializer]
    internal static void MorePoolThreads() => ThreadPool.SetMinThreads(32, 32);

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Collects the body of every packet the client raises.</summary>
    public static ConcurrentQueue<string> Bodies(IRconClient client)
    {
        var bodies = new ConcurrentQueue<string>();
        client.RConDataReceived += (s, p) => bodies.Enqueue(p.Body);
        return bodies;
    }

    public static Task Connect(IRconClient client, int port, string password, string user = "") => client.Connect(IPAddress.Loopback, port, password, CancellationToken.None, user);

    public static async Task Until(Func<bool> done)
    {
        for (int waited = 0; !done() && waited < 5000; waited += 50) await Task.Delay(50);
    }
}
