using ModuleShared;

namespace RCONPlugin
{
    /// <summary>
    /// Basic data type for RCON packets.
    /// </summary>
    public class AMPRconPacket : IRconPacket
    {
        /// <summary>
        /// Body of the RCON packet
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Serializing is not supported for this packet type
        /// </summary>
        /// <returns>an array of bytes</returns>
        public byte[] GetBytes()
        {
            // This packet only carries received console text and is never sent, so serializing it
            // is refused.
            throw new System.NotSupportedException();
        }
    }
}
