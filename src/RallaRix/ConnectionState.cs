namespace RallaRix
{
    // The connection's states as the main window shows them, in the order of CarAPILib.ConnectionState.
    public enum ConnectionState
    {
        Disconnected,
        Connected,
        Connecting,
        Initializing,
        Identifying,
        Disconnecting,
        Idle
    }
}
