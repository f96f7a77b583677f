/*
 * Represents one web RCON message as JSON, with Body under the key "Message", encoded as UTF-8.
 */
using System.Text;
using Newtonsoft.Json;

namespace RCONPlugin;
public class WebRconPacket : IRconPacket
{
    public string Name { get; set; } = "WebRcon";
    [JsonProperty( "Message" )]
    public string Body { get; set; }
    public string Type { get; set; }

    /// <summary>
    /// Static counter: the first packet gets 1, the next 2.
    /// </summary>
    public int Identifier { get; set; } = LastIdentifier++;
    private static int LastIdentifier = 1;

    public byte[] GetBytes()
    {
        return Encoding.UTF8.GetBytes( JsonConvert.SerializeObject( this ) );
    }

    public override string ToString()
    {
        return Body;
    }
}
