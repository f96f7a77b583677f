/*
 * Serializable maximum and online player counts, never checked against each other.
 */
using System;

namespace MinecraftModule.SleepServer
{
    [Serializable]
    public class ServerPlayers
    {
        public int max { get; set; }
        public int online { get; set; }
    }
}
