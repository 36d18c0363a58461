namespace APS400.BaseTypes
{
    /// <summary>
    /// The data transfer format (bit size of the user-card-number).
    /// </summary>
    public enum PacketType
    {
        /// <summary>
        /// Numbers start at 0, so a default PacketType is Standard9Bits.
        /// </summary>
        Standard9Bits = 0,
        Standard8Bits = 1,
        Advanced8Bits = 2
    }
}
