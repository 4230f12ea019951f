/*
 * Sends a print job as raw bytes over TCP port 9100. If the task needs job modification, a changed
 * copy is first written to a temp file, and that copy is sent instead of the original. Each
 * attempt opens a new connection and resends the whole file; the first attempt that writes without
 * an exception ends the loop. The temp copy is deleted afterwards, whether delivery succeeded or
 * not.
 */
using System.IO;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using ZenmeBex.Print.Entities;
using ZenmeBex.Print.Pdl;

namespace ZenmeBex.Print;

internal class JetDirectPrintClient(PrintTask task) : IPrintClient
{
    private const int BufferLength = 1024 * 64;
    private static readonly ILogger<JetDirectPrintClient> _log = LogManager.CreateLogger<JetDirectPrintClient>();

    /// <summary>
    /// Returns true after a complete write on any attempt. It returns false when all maxAttempts
    /// attempts threw, and with maxAttempts of zero or less no attempt is made.
    /// </summary>
    public bool Deliver(int maxAttempts = 3)
    {
        var result = false;
        var data = task.DataFile;
        if (task.RequireJobModification())
        {
            data = task.TempFilename ?? Path.GetTempFileName();
            // `using var` closes the temp file at the end of this block, so it can be reopened for
            // reading below.
            using var s = File.Create(data);
            var modifier = new PjlChanger(s);
            modifier.Process(task);
        }

        try
        {
            // Each attempt sends the whole job again over a new connection.
            for (var attempt = 1; !result && attempt <= maxAttempts; attempt++)
            {
                try
                {
                    var client = new TcpClient(task.PrinterIp, 9100);
                    using var networkStream = client.GetStream();
                    using var fileStream =
                        new BinaryReader(File.Open(data, FileMode.Open));
                    var buffer = new byte[BufferLength];
                    var length = fileStream.Read(buffer, 0, BufferLength);
                    while (length != 0)
                    {
                        networkStream.Write(buffer, 0, length);
                        length = fileStream.Read(buffer, 0, BufferLength);
                    }

                    result = true;
                }
                catch (Exception ex)
                {
                    // The exception is logged and the loop continues, so only the last failure
                    // decides the false result.
                    _log.LogWarning(ex, "Delivery attempt {Attempt} of {MaxAttempts} to {PrinterIp} failed", attempt, maxAttempts, task.PrinterIp);
                }
            }
        }
        finally
        {
            if (data != task.DataFile)
                File.Delete(data);
        }

        return result;
    }
}
