/*
 * Implements both ends of a Source engine query exchange over UDP. SteamQueryClient sends an info
 * request, answers a four-byte challenge if one comes back, and parses the reply with
 * SteamQueryResponse.TryParse. SteamQueryResponse also writes itself out with GetBytes for the
 * answering side. SteamQueryServer binds a port, runs a background receive loop that dispatches on
 * the fifth byte of each datagram, and answers info, ping and player requests while raising
 * events. UdpPacketWaiter binds a port the same way but only reports that a datagram arrived. Both
 * listeners need Init before use and Shutdown or Dispose to stop their loop.
 */
using ModuleShared;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace steamcmdplugin {
	public static class SteamQueryClient {
		public static Task<SteamQueryResponse> GetServerInfo(IPAddress address, int port) => GetServerInfo(address.ToString(), port);

		/// <summary>
		/// Timeouts, receive errors and replies that TryParse rejects all come back as null. Errors
		/// from Connect and the first send happen outside the try and are thrown to the caller.
		/// </summary>
		public static async Task<SteamQueryResponse> GetServerInfo(string address, int port) {
			using var client = new UdpClient { ExclusiveAddressUse = false };

			client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
			client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 5000);

			client.Connect(address, port);

			using var ms = new MemoryStream();
			using var sw = new BinaryWriter(ms, Encoding.UTF8);
			sw.Write(new byte[] { 0xff, 0xff, 0xff, 0xff });
			// BinaryWriter.Write(char) uses the writer's UTF-8 encoding, so 'T' becomes a single
			// byte after the four 0xff bytes.
			sw.Write('T');
			sw.WriteUTF8NT("Source Engine Query");
			sw.Flush();

			await ms.FlushAsync();

			byte[] data = ms.ToArray();
			await client.SendAsync(data, data.Length);

			try {
				using var receiveTimeout = new CancellationTokenSource(5000);
				var result = await client.ReceiveAsync(receiveTimeout.Token);

				//Split challenge was sent back
				if (result.Buffer.Length == 9 && result.Buffer[4] == 0x41) {
					// A challenge reply is exactly 9 bytes: four header bytes, the 0x41 type at
					// index 4, and the challenge at indexes 5 to 8. The challenge is appended
					// unchanged to a copy of the first request.
					using var ms2 = new MemoryStream();
					using var sw2 = new BinaryWriter(ms2, Encoding.UTF8);
					sw2.Write(new byte[] { 0xff, 0xff, 0xff, 0xff });
					sw2.Write('T');
					sw2.WriteUTF8NT("Source Engine Query");
					sw2.Write(result.Buffer, 5, 4);
					sw2.Flush();
					await ms2.FlushAsync();

					byte[] data2 = ms2.ToArray();
					await client.SendAsync(data2, data2.Length);

					// Restarts the 5000 ms window for the second reply, because the first wait may
					// already have used part of it.
					receiveTimeout.CancelAfter(5000);
					result = await client.ReceiveAsync(receiveTimeout.Token);
				}

				// The bool result is ignored. On rejection the out value is null, so the caller
				// gets null, just as after a timeout.
				SteamQueryResponse.TryParse(result.Buffer, out SteamQueryResponse response);
				return response;
			} catch {
				return null;
			}
		}
	}

	public enum SteamServerType {
		Dedicated,
		NonDedicated,
		SteamTV
	}

	[Flags]
	public enum ExtraDataFlags : byte {
		None = 0,
		HasGameID = 0b0000_0001,
		ServerSteamIDAvailable = 0b0001_0000,
		HasTags = 0b0010_0000,
		SourceTV = 0b0100_0000,
		PortNumberAvailable = 0b1000_0000
	}

	public class SteamQueryResponse {
		/// <summary>
		/// These five bytes must open every packet TryParse accepts, and GetBytes always writes
		/// them first.
		/// </summary>
		public static readonly byte[] packetHeader = new byte[] { 0xff, 0xff, 0xff, 0xff, 0x49 };

		public byte ProtocolVersion { get; set; }
		public string ServerName { get; set; }
		public string ServerMap { get; set; }
		public string ServerFolder { get; set; }
		public string GameName { get; set; }
		public UInt16 SteamAppId { get; set; }
		public Byte NumberOfPlayers { get; set; }
		public Byte MaximuimPlayers { get; set; }
		public Byte NumberOfBots { get; set; }
		public SteamServerType ServerType { get; set; }
		public SupportedOS ServerOS { get; set; }
		public bool IsPrivateServer { get; set; }
		public bool IsVACSecured { get; set; }
		public string GameServerVersion { get; set; }

		public ExtraDataFlags ExtraDataFlag { get; set; }

		// If flag 0x80 present
		public short GameServerPortNumber { get; set; }

		public long GameServerSteamID { get; set; }

		public string GameServerTags { get; set; }

		public long GameServerGameID { get; set; }

		/// <summary>
		/// Writes the fields in the same order TryParse reads them. The extra-data byte is always
		/// PortNumberAvailable followed by the port, whatever ExtraDataFlag holds. SteamID, tags
		/// and game ID are never written.
		/// </summary>
		public byte[] GetBytes() {
			using MemoryStream ourOutputStream = new MemoryStream();
			using BinaryWriter ourWriter = new BinaryWriter(ourOutputStream, Encoding.UTF8);

			ourWriter.Write(packetHeader);
			ourWriter.Write(ProtocolVersion);
			ourWriter.WriteUTF8NT(ServerName);
			ourWriter.WriteUTF8NT(ServerMap);
			ourWriter.WriteUTF8NT(ServerFolder);
			ourWriter.WriteUTF8NT(GameName);
			ourWriter.Write(SteamAppId);
			ourWriter.Write(NumberOfPlayers);
			ourWriter.Write(MaximuimPlayers);
			ourWriter.Write(NumberOfBots);
			// Writes the lowercase first character of the enum name, so Dedicated becomes 'd'.
			ourWriter.Write((byte)ServerType.ToString().ToLower()[0]);
			ourWriter.Write((byte)ServerOS.ToString().ToLower()[0]);
			ourWriter.Write(IsPrivateServer);
			ourWriter.Write(IsVACSecured);
			ourWriter.WriteUTF8NT(GameServerVersion);

			ourWriter.Write((byte)ExtraDataFlags.PortNumberAvailable);
			ourWriter.Write(GameServerPortNumber);

			return ourOutputStream.ToArray();
		}

		public SteamQueryResponse() {
		}

		/// <summary>
		/// Fails with a null result if the first five bytes differ from packetHeader, which
		/// includes inputs shorter than five bytes, or if any later read runs past the end. A type
		/// byte of 100, the 'd' that GetBytes writes for Dedicated, gives Dedicated; every other
		/// value, including SteamTV's, gives NonDedicated. Only the port is read from the extra
		/// data, so ExtraDataFlag stays None.
		/// </summary>
		public static bool TryParse(byte[] input, out SteamQueryResponse result) {
			using MemoryStream ourInputStream = new MemoryStream(input);
			using var ourReader = new BinaryReader(ourInputStream, Encoding.UTF8);

			var Inputheader = ourReader.ReadBytes(packetHeader.Length);
			if (!Inputheader.SequenceEqual(packetHeader)) {
				result = null;
				return false;
			}

			try {
				var obj = new SteamQueryResponse() {
					ProtocolVersion = ourReader.ReadByte(),
					ServerName = ourReader.ReadUTF8NT(),
					ServerMap = ourReader.ReadUTF8NT(),
					ServerFolder = ourReader.ReadUTF8NT(),
					GameName = ourReader.ReadUTF8NT(),
					SteamAppId = ourReader.ReadUInt16(),
					NumberOfPlayers = ourReader.ReadByte(),
					MaximuimPlayers = ourReader.ReadByte(),
					NumberOfBots = ourReader.ReadByte(),
					ServerType = ourReader.ReadByte() == 100 ? SteamServerType.Dedicated : SteamServerType.NonDedicated,
					ServerOS = ourReader.ReadByte() == 108 ? SupportedOS.Linux : SupportedOS.Windows,
					IsPrivateServer = ourReader.ReadBoolean(),
					IsVACSecured = ourReader.ReadBoolean(),
					GameServerVersion = ourReader.ReadUTF8NT(),
				};

				var dataflags = (ExtraDataFlags)ourReader.ReadByte();
				if (dataflags.HasFlag(ExtraDataFlags.PortNumberAvailable)) {
					obj.GameServerPortNumber = ourReader.ReadInt16();
				}

				result = obj;
				return true;
			} catch {
				result = null;
				return false;
			}
		}
	}

	/// <summary>
	/// Replies with Responsedata when it is set, or with a built-in placeholder otherwise.
	/// Responsedata is read again for each info request, so a change applies from the next query.
	/// </summary>
	public sealed class SteamQueryServer : IDisposable {
		private UdpClient client;
		private CancellationTokenSource tokensource;
		public SteamQueryResponse Responsedata { get; set; }

		public event EventHandler<EventArgs> ServerQueryReceived;
		public event EventHandler<EventArgs> PacketReceived;

		private readonly IPAddress binding;
		private readonly int port;

		public SteamQueryServer(IPAddress binding, int Port) {
			this.binding = binding;
			port = Port;
		}

		/// <summary>
		/// Returns false if creating or binding the socket fails. On success the receive loop
		/// starts on the thread pool and Init returns without waiting for it.
		/// </summary>
		public bool Init() {
			try {
				client = new UdpClient { ExclusiveAddressUse = false };
				client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
				client.Client.Bind(new IPEndPoint(binding, port));
				tokensource = new CancellationTokenSource();

				Task.Run(() => WaitForPackets(tokensource.Token));

				return true;
			} catch {
				return false;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Shutdown() {
			tokensource?.Cancel();
			client?.Close();
		}

		/// <summary>
		/// Every exception is swallowed and the token checked again, including the cancellation
		/// from Shutdown and errors inside handlers. PacketReceived fires before any validation, so
		/// short or unknown packets still raise it. The four header bytes are skipped without
		/// checking, and the fifth byte picks the handler.
		/// </summary>
		private async Task WaitForPackets(CancellationToken token) {
			while (!token.IsCancellationRequested) {
				try {
					var data = await client.ReceiveAsync(token);
					PacketReceived?.Invoke(this, EventArgs.Empty);

					if (data.Buffer.Length < 5) {
						continue;
					}

					using var ms = new MemoryStream(data.Buffer);

					using var reader = new BinaryReader(ms);

					// Strip -1
					reader.ReadBytes(4);

					switch (reader.ReadByte()) {
						// A2S_INFO
						case 0x54:
							ProcessA2S_INFO(data, reader);
							break;
						case 0x69:
							ProcessA2S_PING(data);
							break;

						// A2S_PLAYER
						case 0x55:
							ProcessA2S_PLAYER(data, reader);
							break;
						default:
							// Unknown packet received
							break;
					}
				} catch {

				}
			}
		}

		/// <summary>
		/// Needs 9 bytes: header, type and a four-byte challenge. A zero challenge gets the 0x41
		/// challenge reply that the client above recognises. Any non-zero value, whether issued or
		/// not, gets the fixed six-byte reply.
		/// </summary>
		private void ProcessA2S_PLAYER(UdpReceiveResult data, BinaryReader reader) {
			if (data.Buffer.Length < 9)
				return;

			byte[] sendData;

			if (reader.ReadInt32() == 0)
				sendData = new byte[] { 0xff, 0xff, 0xff, 0xff, 0x41, 0x01, 0x01, 0x01, 0x01 };
			else
				sendData = new byte[] { 0xff, 0xff, 0xff, 0xff, 0x44, 0x00 };
			client.Send(sendData, sendData.Length, data.RemoteEndPoint);
		}

		private void ProcessA2S_PING(UdpReceiveResult data) {
			client.Send(pingResponse, pingResponse.Length, data.RemoteEndPoint);
		}

		private static readonly byte[] pingResponse = { 0xff, 0xff, 0xff, 0xff, 0x6a, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x00 };

		/// <summary>
		/// Needs 25 bytes: 4 header bytes, 1 type byte, the 19-byte payload and a terminator that
		/// is read but not checked. Any bytes after that, such as a challenge, are ignored, so this
		/// server never asks for a challenge. ServerQueryReceived fires only after a reply has been
		/// sent.
		/// </summary>
		private void ProcessA2S_INFO(UdpReceiveResult data, BinaryReader reader) {
			if (data.Buffer.Length < 25)
				return;

			string payload = Encoding.UTF8.GetString(reader.ReadBytes(19));
			reader.ReadByte();

			if (payload != "Source Engine Query") //Requested protocol wrong
				return;

			// Only fields that GetBytes writes reach the wire, so GameServerGameID,
			// GameServerSteamID and GameServerTags here have no effect.
			var response = Responsedata ?? new SteamQueryResponse() {
				GameName = "CaldaNix AMP Sleep Mode",
				ServerFolder = "cstrike",
				GameServerGameID = 0,
				GameServerPortNumber = 27016,
				GameServerSteamID = 0,
				IsPrivateServer = false,
				IsVACSecured = true,
				SteamAppId = 240,
				GameServerVersion = "1.0.0.22",
				ProtocolVersion = 2,
				ServerOS = SupportedOS.Windows,
				ServerMap = "ZZzzzz",
				ServerName = "AMP Sleep Mode for Source Games",
				NumberOfPlayers = 0,
				MaximuimPlayers = 5,
				NumberOfBots = 0,
				ServerType = SteamServerType.Dedicated,
				ExtraDataFlag = ExtraDataFlags.None,
				GameServerTags = ""
			};

			var buffer = response.GetBytes();
			client.Send(buffer, buffer.Length, data.RemoteEndPoint);

			ServerQueryReceived?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Only valid after Init; a failed Init leaves the token source null. The receive loop is
		/// cancelled first, as Shutdown does, so it ends rather than spinning on the disposed socket.
		/// </summary>
		public void Dispose() {
			if (tokensource?.IsCancellationRequested == false) tokensource.Cancel();
			client.Dispose();
			tokensource?.Dispose();
		}
	}

	/// <summary>
	/// Treats any datagram on the bound port as a signal, ignores its contents, and raises
	/// UDPPacketReceived once per datagram until cancelled.
	/// </summary>
	public sealed class UdpPacketWaiter : IDisposable {
		private UdpClient client;
		private CancellationTokenSource tokensource;

		public event EventHandler<EventArgs> UDPPacketReceived;

		private readonly IPAddress binding;
		private readonly int port;

		public UdpPacketWaiter(IPAddress binding, int Port) {
			this.binding = binding;
			this.port = Port;
		}

		public bool Init() {
			try {
				client = new UdpClient { ExclusiveAddressUse = false };
				client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
				client.Client.Bind(new IPEndPoint(binding, port));

				tokensource = new CancellationTokenSource();

				Task.Run(() => WaitForPackets(tokensource.Token));

				return true;
			} catch {
				return false;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Shutdown() {
			tokensource?.Cancel();
			client?.Close();
		}

		private async Task WaitForPackets(CancellationToken token) {
			while (!token.IsCancellationRequested) {
				try {
					await client.ReceiveAsync(token);
					UDPPacketReceived?.Invoke(this, EventArgs.Empty);
				} catch {

				}
			}
		}

		/// <summary>
		/// Follows the same order as SteamQueryServer.Dispose and likewise expects Init to have
		/// created the client.
		/// </summary>
		public void Dispose() {
			if (tokensource?.IsCancellationRequested == false) tokensource.Cancel();
			client.Dispose();
			tokensource?.Dispose();
		}
	}
}
