using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using ModuleShared;

namespace RCONPlugin
{
    // Handling packets according to the BE RCON protocol.
    // Header:
    // | 0 | 1  : Header ('B', 'E')
    // | 2 -5 : CRC32 checksum of the rest of the packet
    // Payload:
    // | 6    : 0xFF
    // | 7    : Packet type
    //    |-> 0x00 : Login
    //    |-> 0x01 : Command
    //    |-> 0x02 : Server Message
    // Body:
    // | 8 -> N : Packet data

    // And for the login response (server->client)
    // | 8    : Response type
    //    |-> 0x01 : Success
    //    |-> anything else : Failed
    public class BattlEyePacket : EventArgs, IRconPacket
    {
        /// Incrementing ID unique to each packet
        private static byte LastPacketID = 0;

        /// The packet ID to associate with this instance
        public byte ID { get; set; }
        /// The type of packet this instance represents
        public PacketType Type { get; set; }
        /// The body of the packet for supported types ( Login and Command )
        public string Body { get; set; }

        public override string ToString()
        {
            return $"{Type} : {(Body != null ? Body : "No Body")}";
        }

        // A list of packet types that this client supports.
        // Note also that not all packets require an ID for beyond it.
        public enum PacketType
        {
            Login = 0,
            LoginSuccess = 1,
            LoginFailed = 2, // Login packets

            CommandSend = 3,
            CommandAck = 4,
            CommandPartial = 5, // Command packets

            Message = 6,
            MessageAck = 7 // Server-side messages
        }

        /// <summary>
        /// Post-increment, so the first packet after ResetID gets ID 0, then 1, and so on.
        /// </summary>
        public BattlEyePacket()
        {
            ID = LastPacketID++;
        }

        public static void ResetID()
        {
            LastPacketID = 0;
        }

        /// <summary>
        /// With HasID false the ID stays 0 unless set and the counter is untouched. With true it
        /// pre-increments, giving 1 right after ResetID.
        /// </summary>
        internal BattlEyePacket(bool HasID = true)
        {
            if (HasID)
                ID = LastPacketID = (byte)(LastPacketID + 1);
        }

        // Convert the RCON packet to a binary format (as per the above protocol)
        public byte[] GetBytes()
        {
            // ASCII encoding turns any non-ASCII character into '?'.
            var data = Body == null ? Array.Empty<byte>() : Encoding.ASCII.GetBytes(Body);
            var ms = new MemoryStream();
            long size;
            byte[] buffer;

            using (var writer = new BinaryWriter(ms))
            {
                // Prefix the packet with 0xFF
                writer.Write((byte)0xFF);

                // Login is 0xFF 0x00 password; command is 0xFF 0x01 id text; both acks are 0xFF
                // 0x02 id. Any other type writes only the 0xFF byte.
                switch (Type)
                {
                    case PacketType.Login:
                        writer.Write((byte)0x00); // Put 0x00 if its a login packet
                        writer.Write(data);
                        break;
                    case PacketType.CommandSend:
                        writer.Write((byte)0x01); // Put 0x01 if its a command packet
                        writer.Write(ID);
                        writer.Write(data);
                        break;
                    case PacketType.CommandAck:
                    case PacketType.MessageAck:
                        // Put 0x02 if its a server message packet
                        // Or if its a message response.
                        writer.Write((byte)0x02);
                        writer.Write(ID);
                        break;
                    case PacketType.LoginSuccess:
                    case PacketType.LoginFailed:
                    default:
                        //Nothing special is needed for these.
                        break;
                }

                writer.Flush();
                size = writer.BaseStream.Position;
                // GetBuffer can return an array longer than what was written, so size bounds every
                // later read of it.
                buffer = ms.GetBuffer();
            }

            // Example: command "players" gives 3 + 7 = 10 body bytes and a 16-byte payload.
            var payload = new byte[size + 6];
            // The checksum covers only the bytes from 0xFF onward, not the 'B','E' header.
            uint checksum = CRC32.Compute(buffer, 0, (int)size);

            // Now write the actual 6 byte BE header, which consists
            // of 2 static 'B', 'E' bytes, the 4 byte CRC32 checksum of the
            // packet.
            using (var writerFinal = new BinaryWriter(new MemoryStream(payload)))
            {
                writerFinal.Write((byte)0x42);
                writerFinal.Write((byte)0x45);
                // BinaryWriter writes the uint little-endian, matching ReadUInt32LittleEndian in
                // TryParse.
                writerFinal.Write(checksum);
                //And then writing the actual packet.
                writerFinal.Write(buffer, 0, (int)size);

                writerFinal.Flush();
            }

            return payload;
        }

        public static bool TryParse(byte[] data, out BattlEyePacket result)
        {
            // A parsed packet never advances the shared ID counter.
            result = new BattlEyePacket(false);
            // The packet needs at least the 6 byte header, the 0xFF prefix and the packet type.
            if (data == null || data.Length < 8)
            {
                return false;
            }
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                // Reads the 6 header bytes plus byte 6, so the next read is the type at index 7.
                var bytes = reader.ReadBytes(7);
                // Make sure the packet starts with the BattlEye header sequence ('B', 'E')
                if (bytes[0] != 0x42 || bytes[1] != 0x45)
                {
                    return false;
                }

                // Verify the CRC32 checksum of the rest of the packet.
                uint checksum = BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(bytes, 2, 4));
                // The checksum runs from index 6 to the end; any mismatch rejects the packet.
                if (checksum != CRC32.Compute(data, 6, data.Length - 6))
                {
                    return false;
                }

                // Grabbing the byte at index 7, the packet type.
                var packettype = reader.ReadByte();

                // Now determine the packet type and handle it appropriately.
                switch (packettype)
                {
                    // A login reply counts only at exactly 9 bytes. Other lengths leave Type at
                    // Login and still return true, as does any unknown type byte.
                    case 0x00: //Login packet (S->C)
                        // Make sure the packet is 9 bytes, the minimal length of a login response packet
                        if (data.Length == 9)
                        {
                            // Receive the response byte
                            var success = reader.ReadByte();
                            // Set the packet type appropriately.
                            result.Type = success == 0x01 ? PacketType.LoginSuccess : PacketType.LoginFailed;
                        }
                        break;
                    // A command response is reported as CommandSend. With exactly 9 bytes its body
                    // is empty.
                    case 0x01: // Command Response packet (S->C)
                        if (data.Length < 9)
                        {
                            return false;
                        }
                        result.Type = PacketType.CommandSend;
                        result.ID = reader.ReadByte();
                        result.Body = Encoding.ASCII.GetString(reader.ReadBytes(data.Length - (int)reader.BaseStream.Position));
                        break;
                    case 0x02: // Server Message (S->C)
                        if (data.Length < 9)
                        {
                            return false;
                        }
                        result.Type = PacketType.Message;
                        result.ID = reader.ReadByte();
                        result.Body = Encoding.ASCII.GetString(reader.ReadBytes(data.Length - (int)reader.BaseStream.Position));
                        break;
                }
            }

            return true;
        }
    }
}
