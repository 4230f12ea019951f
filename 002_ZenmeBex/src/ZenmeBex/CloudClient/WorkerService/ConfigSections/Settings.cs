namespace ZenmeBex.CloudClient.WorkerService.ConfigSections;

/// <summary>The "General" section: what this worker is for.</summary>
public sealed class GeneralSettingsSection
{
    /// <summary>Runs the print server and hands each job to its owner's app.</summary>
    public bool IsTerminalServer { get; set; }

    /// <summary>Keeps the printers it installs for several users and removes those nobody keeps.</summary>
    public bool ManagePrinters { get; set; }
}

/// <summary>The "AppDebug" section.</summary>
public sealed class AppDebugSettings
{
    public bool KeepTemporaryDriverFiles { get; set; }
}
