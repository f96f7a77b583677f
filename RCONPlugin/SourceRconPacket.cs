/*
 * Builds and reads Source-style RCON packets: a 4-byte size prefix, then ID, type, an ASCII body
 * and null terminators. GetBytes produces the whole frame including its prefix. TryParse reads a
 * frame whose prefix has already been removed, and TryParseComplete checks and strips the prefix
 * before calling TryParse. Packet IDs come from one counter shared by all instances.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace RCONPlugin
{
    public class SourceRconPacket:EventArgs, IRconPacket
    {
        /// <summary>
        /// Counts the 4-byte ID and type fields plus two terminator bytes. Size adds the body's
        /// character count to this, so the body "status" gives 6 + 10 = 16.
        /// </summary>
        const int BasePacketSize = 10;
        /// <summary>
        /// When false, GetBytes skips the second terminator write, but the last array byte is
        /// already zero, so the frame length stays Size + 4.
        /// </summary>
        public static bool RequiresExtraNullByte = true;
        /// <summary>
        /// Every constructor takes the next number from this counter. That includes constructions
        /// whose object initializer later overwrites ID.
        /// </summary>
        static int LastPacketID = 1;

        public SourceRconPacket()
        {
            // An object initializer that sets ID runs after this line and replaces the counter
            // value.
            ID = LastPacketID++;
        }

        public SourceRconPacket(PacketType packetType, string body)
        {
            ID = LastPacketID++;
            Type = packetType;
            Body=body;
        }
        public SourceRconPacket(string body) {
            ID = LastPacketID++;
            Type= PacketType.ExecCommandOrAuthResponse;
            Body= body;
        }

        /// <summary>
        /// Values 1000 and 1001 are used by SourceRconServer to switch a connection to TLS.
        /// </summary>
        public enum PacketType
        {
            Response_Value = 0,
            ExecCommandOrAuthResponse = 2,
            Auth = 3,
            //RCONS Packets
            Upgrade_Connection = 1000,
            Upgrade_Accepted=1001
        }
        public int ID { get; set; }
        public PacketType Type { get; set; }
        public string Body { get; set; }
        public int Size
        {
            get
            {
                if (!String.IsNullOrEmpty(Body))
                    return Body.Length + BasePacketSize;
                return BasePacketSize;
            }
        }

        public byte[] GetBytes() {
            // The four extra bytes hold the size prefix, which Size does not count. For the body
            // "status" the array is 4 + 4 + 4 + 6 + 1 + 1 = 20 bytes.
            byte[] inArr = new byte[Size + 4];
            using (BinaryWriter writer = new BinaryWriter(new MemoryStream(inArr))) {
                writer.Write(Size);
                writer.Write(ID);
                writer.Write((int)Type);
                // A null body is replaced on the object itself, so Body reads as empty afterwards.
                if (Body == null)
                    Body = "";
                // Encoding.ASCII writes one byte per character and replaces non-ASCII characters
                // with '?', which keeps the byte count equal to the Body.Length that Size relies
                // on.
                byte[] bytes = Encoding.ASCII.GetBytes(Body);
                writer.Write(bytes);
                writer.Write((byte)0);
                if (RequiresExtraNullByte)
                    writer.Write((byte)0);
                writer.Flush();
            }
            return inArr;
        }

        /// <summary>
        /// Expects data without the size prefix: ID, type, body, then two trailing bytes. After the
        /// 8 header bytes it reads data.Length - 9 bytes, which leaves the last byte unread, and it
        /// drops one more byte when decoding. For 12 bytes holding ID, type, "ab", 0, 0 it reads
        /// "ab", 0 and returns "ab". Input under 10 bytes makes a read or the decode throw, and the
        /// catch turns that into false.
        /// </summary>
        public static bool TryParse(byte[] data, out SourceRconPacket packet) {
            int size = data.Length;
            if (size == 0) {
                packet = null;
                return false;
            }
            try {
                using (MemoryStream  stream = new MemoryStream(data))
                {
                    using (BinaryReader reader = new BinaryReader(stream)) {
                        int id = reader.ReadInt32();
                        PacketType type = (PacketType)reader.ReadInt32();
                        byte[] bytes = reader.ReadBytes(size - 9);
                        string body = Encoding.ASCII.GetString(bytes, 0, bytes.Length - 1);
                        packet = new SourceRconPacket() {
                            ID = id,
                            Type = type,
                            Body = body
                        };
                        return true;
                    }
                }
            }
            catch {
                packet = null;
                return false;
            }
        }

        /// <summary>
        /// Expects data that starts with the 4-byte size prefix. It rejects input shorter than 10
        /// bytes, a declared size below 10, or fewer bytes than size + 4. Otherwise it hands
        /// everything after the prefix to TryParse.
        /// </summary>
        public static bool TryParseComplete(byte[] data, out SourceRconPacket packet) {
            packet = null;
            if (data.Length < BasePacketSize) {
                return false;
            }
            int PacketSize = BitConverter.ToInt32(data, 0);
            if (PacketSize < BasePacketSize) {
                return false;
            }
            if (data.Length < PacketSize + 4) {
                return false;
            }
            return TryParse(data.Skip(4).ToArray(), out packet);
        }
        public override string ToString() {
            return Body;
        }
    }
}
