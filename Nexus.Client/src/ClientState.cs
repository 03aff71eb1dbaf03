namespace Nexus.Client
{
    /// <summary>
    /// The states of ClientLogic's conversation with the server.
    /// </summary>
    public enum ClientState
    {
        INIT,
        INSTALL,
        UPDATE,
        SYNC,
        DONE
    }
}
