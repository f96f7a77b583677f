/*
 * Checks the Steam query UDP listeners over loopback. SteamQueryServer must answer info, ping and
 * player requests, both through SteamQueryClient and through raw datagrams built by Ask, and must
 * raise its query and packet events for each request. Both it and UdpPacketWaiter are started with
 * Init, and after disposal ErrorsAfterDispose must see no ObjectDisposedException from their
 * receive loops.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ModuleShared;
using steamcmdplugin;
using Xunit;

public class SteamQueryTests
{
	static int FreePort()
	{
		// Binding to port 0 lets the OS choose a free UDP port, which is released when probe is
		// disposed on return.
		using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
		return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
	}

	static async Task<byte[]> Ask(int port, params byte[] body)
	{
		using var client = new UdpClient();
		client.Connect(IPAddress.Loopback, port);
		// Every raw request gets four 0xff header bytes before its body.
		var data = new byte[] { 0xff, 0xff, 0xff, 0xff }.Concat(body).ToArray();
		await client.SendAsync(data, data.Length);
		// The five-second timeout fails the test instead of hanging when no reply comes.
		return (await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;
	}

	// Disposes without Shutdown, then counts the errors a receive loop still running on the disposed socket raises.
	static async Task<int> ErrorsAfterDispose(IDisposable listener)
	{
		listener.Dispose();
		await Task.Delay(100);
		int errors = 0;
		// FirstChanceException sees exceptions even when the receive loop catches them, so a loop
		// that keeps failing on the disposed socket is counted.
		EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> count = (_, e) => { if (e.Exception is ObjectDisposedException { ObjectName: "System.Net.Sockets.UdpClient" }) Interlocked.Increment(ref errors); };
		AppDomain.CurrentDomain.FirstChanceException += count;
		await Task.Delay(200);
		AppDomain.CurrentDomain.FirstChanceException -= count;
		return errors;
	}

	[Fact]
	public async Task ClientAndServerAnswerInfoPingAndPlayerQueries()
	{
		int port = FreePort();
		using var server = new SteamQueryServer(IPAddress.Loopback, port);
		int queries = 0, packets = 0;
		server.ServerQueryReceived += (_, _) => Interlocked.Increment(ref queries);
		server.PacketReceived += (_, _) => Interlocked.Increment(ref packets);
		Assert.True(server.Init());

		// Before Responsedata is set, the server answers with a default whose SteamAppId is 240.
		Assert.Equal(240, (await SteamQueryClient.GetServerInfo(IPAddress.Loopback, port)).SteamAppId);
		server.Responsedata = new SteamQueryResponse { ServerName = "Test", ServerMap = "de_dust", ServerFolder = "csgo", GameName = "CS", SteamAppId = 730, NumberOfPlayers = 3, MaximuimPlayers = 10, ServerOS = SupportedOS.Linux, IsVACSecured = true, GameServerVersion = "1.2", GameServerPortNumber = 27015 };
		var info = await SteamQueryClient.GetServerInfo("127.0.0.1", port);
		Assert.Equal(("Test", "de_dust", "csgo", "CS", 730, 3, 10), (info.ServerName, info.ServerMap, info.ServerFolder, info.GameName, (int)info.SteamAppId, (int)info.NumberOfPlayers, (int)info.MaximuimPlayers));
		Assert.Equal((SteamServerType.Dedicated, SupportedOS.Linux, true, "1.2", (short)27015), (info.ServerType, info.ServerOS, info.IsVACSecured, info.GameServerVersion, info.GameServerPortNumber));

		// An info request carrying a challenge is answered the same way.
		var query = new byte[] { 0x54 }.Concat(Encoding.UTF8.GetBytes("Source Engine Query\0")).Concat(new byte[] { 1, 2, 3, 4 }).ToArray();
		Assert.True(SteamQueryResponse.TryParse(await Ask(port, query), out var withChallenge));
		Assert.Equal("Test", withChallenge.ServerName);

		// A request 0x69 is answered with 0x6a at offset 4, right after the header.
		Assert.Equal(0x6a, (await Ask(port, 0x69))[4]);
		// A 0x55 request with four zero bytes gets reply 0x41 with 1,1,1,1; echoing those bytes,
		// or sending four 0xff bytes, yields 0x44 followed by a single 0.
		var challenge = await Ask(port, 0x55, 0, 0, 0, 0);
		Assert.Equal(new byte[] { 0xff, 0xff, 0xff, 0xff, 0x41, 1, 1, 1, 1 }, challenge);
		Assert.Equal(new byte[] { 0xff, 0xff, 0xff, 0xff, 0x44, 0 }, await Ask(port, new byte[] { 0x55 }.Concat(challenge[5..]).ToArray()));
		Assert.Equal(new byte[] { 0xff, 0xff, 0xff, 0xff, 0x44, 0 }, await Ask(port, 0x55, 0xff, 0xff, 0xff, 0xff));
		// Three info requests raise ServerQueryReceived; with the ping and three player requests
		// they make seven packets.
		Assert.Equal(3, queries);
		Assert.Equal(7, packets);
		Assert.Equal(0, await ErrorsAfterDispose(server));
	}

	[Fact]
	public async Task PacketWaiterRaisesEventForAnyPacket()
	{
		int port = FreePort();
		using var waiter = new UdpPacketWaiter(IPAddress.Loopback, port);
		var received = new TaskCompletionSource();
		waiter.UDPPacketReceived += (_, _) => received.TrySetResult();
		Assert.True(waiter.Init());
		using var client = new UdpClient();
		await client.SendAsync(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, port));
		await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
		Assert.Equal(0, await ErrorsAfterDispose(waiter));
	}
}
