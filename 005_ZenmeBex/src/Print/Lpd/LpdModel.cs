using System.Collections.Concurrent;
using System.Threading;
using ZenmeBex.Print.Lpd.Handler;
using ZenmeBex.Print.Pdl;

namespace ZenmeBex.Print.Lpd
{
    /// <summary>Where the LPD server listens and where it writes the received files.</summary>
    public class LpdConfiguration
    {
        public string Ip { get; set; } = "127.0.0.1";

        public int Port { get; set; } = 515;

        public string CacheFolder { get; set; } = System.IO.Path.GetTempPath();

        /// <summary>Code page of the control file's text; 0 means UTF-8.</summary>
        public int Encoding { get; set; }
    }
}

namespace ZenmeBex.Print.Lpd.Common
{
    /// <summary>The commands of an RFC 1179 control file that describe the job.</summary>
    public class ControlFileCommands
    {
        public string? Host { get; set; }

        /// <summary>'P': the user who asked for the job.</summary>
        public string? UserId { get; set; }

        /// <summary>'L': the user name on the banner page.</summary>
        public string? UserName { get; set; }

        /// <summary>'J': the job name.</summary>
        public string? JobName { get; set; }

        /// <summary>'N': the name of the source file.</summary>
        public string? FileName { get; set; }
    }

    public class ControlFile
    {
        public string Filename { get; set; } = string.Empty;

        public ControlFileCommands ControlFileCommands { get; set; } = new();
    }

    public class DataFile
    {
        public string Filename { get; set; } = string.Empty;

        public PageDescriptionLanguage Pdl { get; set; }
    }

    /// <summary>A job received by the LPD server: its queue, control file and data file.</summary>
    public class PrintJob
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>The queue name the client sent the job to.</summary>
        public string Queue { get; set; } = string.Empty;

        public long Size { get; set; }

        public ControlFile ControlFile { get; set; } = new();

        public DataFile DataFile { get; set; } = new();
    }
}

namespace ZenmeBex.Print.Lpd.Handler
{
    /// <summary>Takes the jobs of a print queue.</summary>
    public interface ILpdHandler
    {
        bool Process(Common.PrintJob printJob);
    }
}

namespace ZenmeBex.Print.Lpd.Queue
{
    using ZenmeBex.Print.Lpd.Common;

    /// <summary>Received jobs waiting for their handler.</summary>
    public class PrintQueue(string name, ILpdHandler handler)
    {
        internal BlockingCollection<PrintJob> Jobs { get; } = new();

        public string Name { get; } = name;

        public ILpdHandler Handler { get; } = handler;

        public void Add(PrintJob job) => Jobs.Add(job);
    }

    /// <summary>The process-wide queues: every received job goes to the default one.</summary>
    public class Queues
    {
        private static readonly Queues Instance = new();

        public static Queues getInstance() => Instance;

        public PrintQueue? DefaultQueue { get; set; }
    }

    /// <summary>Hands the jobs of one queue to its handler, one at a time, until stopped.</summary>
    public class QueueMonitor(PrintQueue queue)
    {
        private readonly CancellationTokenSource _cts = new();

        /// <summary>Blocks until <see cref="Stop"/>.</summary>
        public void Run()
        {
            try
            {
                foreach (var job in queue.Jobs.GetConsumingEnumerable(_cts.Token))
                    queue.Handler.Process(job);
            }
            catch (System.OperationCanceledException)
            {
            }
        }

        public void Stop() => _cts.Cancel();
    }
}
