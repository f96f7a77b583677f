using System;

namespace MinecraftModule.SleepServer
{
    /// <summary>
    /// One player entry for a status reply, holding an id and name.
    /// </summary>
    [Serializable]
    public class ServerPlayerInfo
    {
        private string id { get; set; }
        private string name { get; set; }
    }
}
