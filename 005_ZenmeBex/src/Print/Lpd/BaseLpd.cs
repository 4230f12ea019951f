using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenmeBex.Print.Lpd.Common;
using ZenmeBex.Print.Lpd.Queue;

namespace ZenmeBex.Print.Lpd;

/// <summary>
/// An LPD server (RFC 1179) that receives print jobs, writes their control and data files under
/// the cache folder and puts each job into the queue it was sent to.
/// </summary>
public class BaseLpd
{
    private const byte Ack = 0;
    private const byte Nack = 1;

    private readonly LpdConfiguration _configuration;
    private readonly ILogger<BaseLpd> _log = LogManager.CreateLogger<BaseLpd>();
    private readonly Encoding _encoding;
    private TcpListener? _listener;

    public BaseLpd(LpdConfiguration configuration)
    {
        _configuration = configuration;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _encoding = configuration.Encoding == 0 ? Encoding.UTF8 : Encoding.GetEncoding(configuration.Encoding);
    }

    /// <summary>Starts listening; the connections are served in the background until <see cref="Stop"/>.</summary>
    public void Run()
    {
        Directory.CreateDirectory(_configuration.CacheFolder);
        var listener = new TcpListener(IPAddress.Parse(_configuration.Ip), _configuration.Port);
        listener.Start();
        _listener = listener;
        _log.LogInformation("LPD server listening on {Ip}:{Port}", _configuration.Ip, _configuration.Port);
        _ = Task.Run(() => AcceptLoopAsync(listener));
    }

    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var command = await ReadLineAsync(stream).ConfigureAwait(false);
            if (command is not { Length: > 0 } || command[0] != 0x02)
            {
                // Only "receive a printer job" is served; queue state and removal get no answer.
                return;
            }

            var queue = _encoding.GetString(command, 1, command.Length - 1).Trim();
            await stream.WriteAsync(new[] { Ack }).ConfigureAwait(false);
            await ReceiveJobAsync(stream, queue).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to receive an LPD job");
        }
    }

    private async Task ReceiveJobAsync(NetworkStream stream, string queueName)
    {
        var jobId = Guid.NewGuid().ToString("N");
        var job = new PrintJob { Queue = queueName };
        var dataFiles = new List<string>();

        while (await ReadLineAsync(stream).ConfigureAwait(false) is { Length: > 0 } subcommand)
        {
            if (subcommand[0] == 0x01)
            {
                // Abort job: drop what was received so far.
                await stream.WriteAsync(new[] { Ack }).ConfigureAwait(false);
                dataFiles.ForEach(File.Delete);
                return;
            }

            var operands = _encoding.GetString(subcommand, 1, subcommand.Length - 1).Split(' ', 2);
            if ((subcommand[0] != 0x02 && subcommand[0] != 0x03) || !long.TryParse(operands[0], out var count))
            {
                await stream.WriteAsync(new[] { Nack }).ConfigureAwait(false);
                return;
            }

            await stream.WriteAsync(new[] { Ack }).ConfigureAwait(false);
            var path = Path.Join(_configuration.CacheFolder,
                subcommand[0] == 0x02 ? $"lpd-{jobId}.control" : $"lpd-{jobId}-{dataFiles.Count}");
            await using (var file = File.Create(path))
            {
                await CopyAsync(stream, file, count).ConfigureAwait(false);
            }

            await stream.WriteAsync(new[] { Ack }).ConfigureAwait(false);
            if (subcommand[0] == 0x02)
            {
                job.ControlFile = new ControlFile
                {
                    Filename = path,
                    ControlFileCommands = ParseControlFile(await File.ReadAllTextAsync(path, _encoding).ConfigureAwait(false)),
                };
                // The job keeps the parsed commands; the file is no longer needed.
                File.Delete(path);
            }
            else
            {
                dataFiles.Add(path);
            }
        }

        if (dataFiles.Count == 0)
        {
            _log.LogWarning("LPD job for queue {Queue} has no data file", queueName);
            return;
        }

        var dataFile = dataFiles[0];
        job.DataFile = new DataFile { Filename = dataFile, Pdl = PdlHelper.Detect(dataFile) };
        job.Size = new FileInfo(dataFile).Length;
        job.Name = job.ControlFile.ControlFileCommands.JobName ?? Path.GetFileName(dataFile);

        var queue = Queues.getInstance().DefaultQueue;
        if (queue is null)
        {
            _log.LogWarning("No print queue takes jobs for {Queue}", queueName);
            return;
        }

        _log.LogDebug("LPD job {JobName} received for queue {Queue}", job.Name, queueName);
        queue.Add(job);
    }

    private static ControlFileCommands ParseControlFile(string text)
    {
        var commands = new ControlFileCommands();
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var value = line.Length > 1 ? line[1..].TrimEnd('\r') : string.Empty;
            switch (line[0])
            {
                case 'H': commands.Host = value; break;
                case 'P': commands.UserId = value; break;
                case 'L': commands.UserName = value; break;
                case 'J': commands.JobName = value; break;
                case 'N': commands.FileName = value; break;
            }
        }

        return commands;
    }

    /// <summary>Copies a file of <paramref name="count"/> bytes and its closing zero byte; a count
    /// of 0 means the file lasts until the client closes the connection.</summary>
    private static async Task CopyAsync(Stream input, Stream output, long count)
    {
        var buffer = new byte[81920];
        if (count == 0)
        {
            await input.CopyToAsync(output).ConfigureAwait(false);
            return;
        }

        var left = count + 1;
        while (left > 0)
        {
            var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left))).ConfigureAwait(false);
            if (read == 0)
                throw new EndOfStreamException("LPD client closed the connection inside a file");
            await output.WriteAsync(buffer.AsMemory(0, (int)Math.Min(read, left - 1))).ConfigureAwait(false);
            left -= read;
        }
    }

    private static async Task<byte[]?> ReadLineAsync(Stream stream)
    {
        var line = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one).ConfigureAwait(false) == 0)
                return line.Count > 0 ? line.ToArray() : null;
            if (one[0] == (byte)'\n')
                return line.ToArray();
            line.Add(one[0]);
        }
    }
}
