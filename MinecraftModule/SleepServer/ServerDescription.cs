/*
 * Serializable holder for one description text string, null until set.
 */
using System;

namespace MinecraftModule.SleepServer
{
    [Serializable]
    public class ServerDescription
    {
        public string text { get; set; }
    }
}
