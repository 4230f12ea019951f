/*
 * Wraps a print task's data file in a PJL job: a header built from the task's title, user name,
 * copies, sides and colour, then the file's bytes unchanged, then an end-of-job command between
 * two universal exit sequences. Process writes all of it to the stream given to the constructor
 * and flushes it, but never disposes that stream.
 */
using System.IO;
using System.Text;
using ZenmeBex.Print.Entities;
using ZenmeBex.Print.Enums;

namespace ZenmeBex.Print.Pdl;

/// <summary>
/// Writes a print task's data file wrapped in a PJL job whose header sets the task's copies,
/// duplex and colour, and the job's user name.
/// </summary>
internal class PjlChanger
{
    private const string Uel = "\u001b%-12345X";
    private readonly Stream _output;

    public PjlChanger(Stream output)
    {
        _output = output;
    }

    public void Process(PrintTask task)
    {
        var header = new StringBuilder(Uel).Append("@PJL\r\n");
        header.Append("@PJL JOB NAME=\"").Append(task.JobTitle).Append("\"\r\n");
        if (task.RequireUserModification() && !string.IsNullOrEmpty(task.UserName))
            header.Append("@PJL SET USERNAME=\"").Append(task.UserName).Append("\"\r\n");
        // Zero or negative copies add no COPIES line.
        if (task.Copies > 0)
            header.Append("@PJL SET COPIES=").Append(task.Copies).Append("\r\n");
        if (task.Sides != SidesOption.NotSelected)
        {
            // Any Sides value other than OneSided turns duplex on; BINDING is LONGEDGE only for
            // TwoSidedLongEdge and SHORTEDGE for any other two-sided value.
            header.Append("@PJL SET DUPLEX=").Append(task.Sides == SidesOption.OneSided ? "OFF" : "ON").Append("\r\n");
            if (task.Sides != SidesOption.OneSided)
                header.Append("@PJL SET BINDING=").Append(task.Sides == SidesOption.TwoSidedLongEdge ? "LONGEDGE" : "SHORTEDGE").Append("\r\n");
        }
        if (task.Color != ColorOption.NotSelected)
            header.Append("@PJL SET RENDERMODE=").Append(task.Color == ColorOption.Color ? "COLOR" : "GRAYSCALE").Append("\r\n");

        Write(header.ToString());
        using (var data = File.OpenRead(task.DataFile))
        {
            data.CopyTo(_output);
        }
        Write(Uel + "@PJL EOJ\r\n" + Uel);
        _output.Flush();
    }

    private void Write(string text)
    {
        // ASCII encoding replaces any non-ASCII character of the title or user name with '?'.
        var bytes = Encoding.ASCII.GetBytes(text);
        _output.Write(bytes, 0, bytes.Length);
    }
}
