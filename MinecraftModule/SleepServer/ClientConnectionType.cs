namespace MinecraftModule.SleepServer
{
    /// enum <c>ClientConnectionType</c> Kind of connection a client made to the sleep Server
    public enum ClientConnectionType
    {
        Ping,
        LegacyPing,
        Handshake
    }
}
