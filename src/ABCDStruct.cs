/// <summary>
/// Four 32-bit words of state.
/// </summary>
internal struct ABCDStruct
{
    /// <summary>
    /// The first word.
    /// </summary>
    public uint A;

    /// <summary>
    /// The second word.
    /// </summary>
    public uint B;

    /// <summary>
    /// The third word.
    /// </summary>
    public uint C;

    /// <summary>
    /// The fourth word.
    /// </summary>
    public uint D;
}
