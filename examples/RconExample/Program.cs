// The RCON library's example: a client that sends each stdin line as a command, the Source server, or the UDP log listener.
using System.Net;
using RCONPlugin;

// The first argument picks the mode; with no arguments it is null and the usage text is printed.
switch (args.FirstOrDefault())
{
    // With the wrong argument count, the guard fails and the usage text is printed instead.
    case "serve" when args.Length == 3:
        // Bound to loopback, so only clients on this machine can connect.
        using (var server = new SourceRconServer { IPBinding = IPAddress.Loopback, Port = int.Parse(args[1]), Password = args[2] })
        {
            server.CommandExecuted += (s, e) =>
            {
                Console.WriteLine($"received: {e.Packet.Body}");
                e.Session.ReplyToPacket(e.Packet, $"Executed: {e.Packet.Body}");
            };
            server.Start();
            Console.WriteLine($"Source RCON server listening on 127.0.0.1:{server.Port}");
            // Waits forever, so the server runs until the process is ended.
            await Task.Delay(Timeout.Infinite);
        }
        return 0;
    case "log":
        using (var logger = new UDPlogger())
        {
            logger.MessageReceived += (s, line) => Console.WriteLine(line);
            logger.Listen();
            Console.WriteLine($"UDP logger listening on {logger.ListeningIP}:{logger.ListeningPort}");
            await Task.Delay(Timeout.Infinite);
        }
        return 0;
    // The guard covers every name in the pattern, so each client mode needs a host, port and
    // password, with an optional user as the fifth argument.
    case "source" or "battleye" or "telnet" or "web" or "panel" when args.Length >= 4:
        // Only "panel" reaches the last arm, which uses AMPRconClient.
        IRconClient client = args[0] switch
        {
            "source" => new SourceRconClient { ConnectWaitDelayMs = 0, LoginWaitDelayMs = 0 },
            "battleye" => new BattlEyeClient(),
            "telnet" => new TelnetClient(),
            "web" => new WebRconClient(),
            _ => new AMPRconClient { SecureMode = false }
        };
        using (client)
        {
            client.RConDataReceived += (s, packet) =>
            {
                if (!string.IsNullOrEmpty(packet.Body)) Console.WriteLine(packet.Body);
            };
            // The user is passed as "" when not given.
            await client.Connect(IPAddress.Parse(args[1]), int.Parse(args[2]), args[3], CancellationToken.None, args.ElementAtOrDefault(4) ?? "");
            if (!client.StartupCheck || !client.Connected)
            {
                Console.Error.WriteLine("not connected or not logged in");
                return 1;
            }
            // Sends each line until standard input ends.
            for (string line; (line = Console.ReadLine()) != null;)
                await client.SendMessage(line);
            // Replies arrive on the clients' own readers: give them time before disconnecting.
            await Task.Delay(2000);
        }
        return 0;
    default:
        Console.Error.WriteLine("usage: <source|battleye|telnet|web|panel> <host> <port> <password> [user] | serve <port> <password> | log");
        return 1;
}
