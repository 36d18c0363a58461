namespace APS400.BaseTypes
{
    /// <summary>
    /// Handles messages received from a client.
    /// </summary>
    public delegate void ClientCommandEvent(object sender, byte[] command);
}
