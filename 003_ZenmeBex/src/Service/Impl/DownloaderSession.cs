/*
 * Copies a download stream into a file through one reusable buffer and counts the bytes that reach
 * the file. That count lets an interrupted copy either restart from scratch or resume where it
 * stopped.
 */
using System;
using System.Threading.Tasks;

namespace ZenmeBex.Service.Impl;

public sealed class DownloaderSession
{
    /// <summary>Number of bytes already written to the file.</summary>
    public long BytesWritten { get; private set; }

    private readonly Stream _fileStream;
    private readonly Memory<byte> _buffer;

    public DownloaderSession(Stream fileStream, int bufferSize)
    {
        ArgumentNullException.ThrowIfNull(fileStream);
        ArgumentOutOfRangeException.ThrowIfLessThan(bufferSize, 256);

        _fileStream = fileStream;
        _buffer = new byte[bufferSize];
    }

    public async Task CopyToFileAsync(
        Stream downloadStream,
        bool resetPosition,
        CancellationToken cancellationToken)
    {
        if (resetPosition)
        {
            // Restarting sets both the file position and the counter back to zero, so the next
            // bytes overwrite from the start.
            _fileStream.Position = BytesWritten = 0;
        }
        else
        {
            // Resuming after 1000 written bytes: if the stream has moved, it is sought back to
            // 1000 and the new data continues from there.
            if (_fileStream.Position != BytesWritten)
            {
                _fileStream.Position = BytesWritten;
            }
        }

        while (true)
        {
            var read = await downloadStream.ReadAsync(_buffer, cancellationToken);

            if (read == 0)
                break;

            await _fileStream.WriteAsync(_buffer.Slice(0, read), cancellationToken);
            BytesWritten += read;
        }
    }
}
