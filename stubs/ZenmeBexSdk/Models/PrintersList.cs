// Stand-in for the maker's SDK: the cloud's printer list, the printers' IPP data files and the
// workstation that asks for the list.
namespace ZenmeBex.Sdk.Models
{
    /// <summary>The printers the cloud assigns to a workstation, by kind.</summary>
    public class PrintersList
    {
        /// <summary>The list is unchanged since the workstation last got it; nothing to synchronise.</summary>
        public bool ShouldSkipSync { get; set; }

        public List<PrintSpooler> VirtualSpoolers { get; set; } = [];

        public List<PrintSpooler> NetworkDevices { get; set; } = [];
    }

    public partial class PrintSpooler
    {
        /// <summary>Installed on the workstation even when the printer has no address of its own.</summary>
        public bool AddOnWorkstation { get; set; }

        /// <summary>The IPP description of a driverless printer; null when the cloud has none.</summary>
        public IppDataFile? IppDataFile { get; set; }
    }

    /// <summary>A printer's IPP description file, downloaded from <c>/mobile/IppDataFile/{Id}/Download</c>.</summary>
    public class IppDataFile
    {
        public int Id { get; set; }

        public string Name { get; set; } = "";

        /// <summary>SHA-256 of the file's content, in hexadecimal.</summary>
        public string? Checksum { get; set; }
    }

    /// <summary>The workstation that asks the cloud for its printers.</summary>
    public interface IPlatformContext
    {
        string WorkstationName { get; }

        string UserName { get; }
    }

    /// <summary>This computer and the user the app runs for.</summary>
    public class WindowsPlatformContext : IPlatformContext
    {
        public string WorkstationName => Environment.MachineName;

        public string UserName => Environment.UserName;
    }
}
