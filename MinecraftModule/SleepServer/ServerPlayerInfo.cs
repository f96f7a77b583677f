/*
 * Serializable record pairing a player id with a name, both unchecked strings.
 */
using System;

namespace MinecraftModule.SleepServer
{
    [Serializable]
    public class ServerPlayerInfo
    {
        public string id { get; set; }
        public string name { get; set; }
    }
}
