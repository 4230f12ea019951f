namespace ZenmeBex.Print.Enums;

/// <summary>
/// <para>Print delivery methods</para>
/// </summary>
public enum PrintDeliveryMethod
{
    /// <summary>
    /// <para>Detect where printer supports</para>
    /// </summary>
    Autodetect,

    /// <summary>
    /// <para>IPP with ssl</para>
    /// </summary>
    Ipps,
    /// <summary>
    /// <para>IPP</para>
    /// </summary>
    Ipp,
    /// <summary>
    /// <para>LPR</para>
    /// </summary>
    Lpr,
    /// <summary>
    /// <para>Jetdirect</para>
    /// </summary>
    JetDirect
}
