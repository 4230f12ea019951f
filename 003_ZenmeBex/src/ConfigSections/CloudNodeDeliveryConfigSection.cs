namespace ZenmeBex.ConfigSections;

/// <summary>
/// The HTTP connection of the uploads to the cloud's node (the "CloudNodeDelivery" HTTP client).
/// A timeout of 0 or less takes the client's default.
/// </summary>
public sealed class CloudNodeDeliveryConfigSection
{
    public int UploadTimeoutInSeconds { get; set; }

    public int ConnectTimeoutInSeconds { get; set; }

    public bool UseProxy { get; set; } = true;

    /// <summary>Accepts any server certificate of the node; for nodes with their own certificate.</summary>
    public bool AllowUntrustedCertificate { get; set; }
}
