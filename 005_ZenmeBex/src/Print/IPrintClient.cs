namespace ZenmeBex.Print;

/// <summary>
/// <para>Represents a print client that sends print jobs to printers.</para>
/// </summary>
public interface IPrintClient
{
    /// <summary>
    /// <para>Attempts to deliver the print job to the printer.</para>
    /// </summary>
    /// <param name="maxAttempts">
    /// <para>Sets the maximum delivery attempts.</para>
    /// </param>
    bool Deliver(int maxAttempts = 3);
}
