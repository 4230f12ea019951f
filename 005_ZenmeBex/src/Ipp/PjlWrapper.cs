/*
 * Wraps a BasePdlStream so that everything written through it is framed as a PJL job. The
 * constructor immediately writes an optional prefix and the PJL header with the language line.
 * Later writes pass straight through, and Dispose adds the end-of-job footer. ProcessPdl is
 * switched off while the wrapper writes its own framing and back on for the caller's data. The
 * wrapper owns the inner stream and disposes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenmeBex.Print.Pdl;
using ZenmeBex.Print.Pdl.PdlStream;

namespace ZenmeBex.Ipp;

internal class PjlWrapper : Stream, IDisposable
{
    private readonly BasePdlStream _stream;
    private readonly IList<PjlHeader> _headers;

    /// <summary>
    /// When true, Dispose skips the footer but still disposes the inner stream.
    /// </summary>
    public bool DisableFooter { get; set; }

    public override bool CanRead => _stream.CanRead;
    public override bool CanSeek => _stream.CanSeek;
    public override bool CanWrite => _stream.CanWrite;

    public override long Length => _stream.Length;

    public override long Position
    {
        get => _stream.Position;
        set => _stream.Position = value;
    }

    /// <summary>
    /// Default Ctror
    /// </summary>
    /// <param name="stream">the output stream</param>
    /// <param name="prefix">Optional binary data prefix</param>
    public PjlWrapper(BasePdlStream stream, byte[] prefix, string language, IList<PjlHeader> headers)
    {
        _stream = stream;
        _headers = headers;

        Write(prefix);
        WritePjlHeader(language);
    }

    /// <summary>
    /// Default Ctror
    /// </summary>
    /// <param name="stream">the output stream</param>
    /// <param name="prefix">Optional binary data prefix</param>
    public PjlWrapper(BasePdlStream stream, byte[] prefix, string language)
    {
        _stream = stream;
        Write(prefix);
        WritePjlHeader(language);
    }

    /// <summary>
    /// Runs for a using statement or a call on a PjlWrapper-typed reference, because the class
    /// re-implements IDisposable. Close reaches only the base Dispose(bool), which writes no
    /// footer.
    /// </summary>
    public void Dispose()
    {
        if (!DisableFooter)
            WritePjlFooter();
        _stream.Dispose();
    }

    #region Write Members

    public override void Write(byte[] data, int offset, int count)
    {
        _stream.Write(data, offset, count);
    }

    /// <summary>
    /// Null is ignored, which lets callers pass no prefix.
    /// </summary>
    private void Write(byte[] data)
    {
        if (data == null)
            return;
        _stream.Write(data, 0, data.Length);
    }

    private void WritePjlHeader(string language)
    {
        _stream.ProcessPdl = false;
        Write(PjlConstants.PjlHeader);
        // The default job line is written only when no supplied header is of type Job, so a
        // caller's own job header replaces it.
        if (_headers == null || _headers.All(e => e.Type != PjlType.Job))
        {
            Write(PjlConstants.PjlSpace);
            Write(PjlConstants.Job);
            Write(PjlConstants.EndOfLine);
        }

        if (_headers != null)
        {
            foreach (var header in _headers)
            {
                Write(System.Text.Encoding.ASCII.GetBytes(header.ToString()));
            }
        }

        Write(PjlConstants.PjlSpace);
        Write(PjlConstants.EnterLanguageEqual);
        Write(System.Text.Encoding.ASCII.GetBytes(language));
        Write(PjlConstants.EndOfLine);
        _stream.ProcessPdl = true;
    }

    private void WritePjlFooter()
    {
        _stream.ProcessPdl = false;
        Write(PjlConstants.PjlHeader);
        Write(PjlConstants.PjlSpace);
        Write(PjlConstants.EndOfJob);
        Write(PjlConstants.EndOfLine);
        // The footer ends with a second PjlHeader and leaves ProcessPdl off, since only disposal
        // follows.
        Write(PjlConstants.PjlHeader);
    }
    #endregion

    #region  IStream Members

    public override void Flush()
    {
        _stream.Flush();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        return _stream.Seek(offset, origin);
    }

    public override void SetLength(long value)
    {
        _stream.SetLength(value);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        return _stream.Read(buffer, offset, count);
    }

    #endregion
}
