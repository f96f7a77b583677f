/*
 * Serializable version record pairing a name string with an integer protocol number.
 */
using System;

namespace MinecraftModule.SleepServer
{
    [Serializable]
    public class ServerVersion
    {
        public string name { get; set; }
        public int protocol { get; set; }
    }
}
