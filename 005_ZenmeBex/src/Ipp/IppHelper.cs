/*
 * Sends IPP requests over HTTP and parses the binary replies. Print builds a Print-Job request,
 * prefixes it to the job file and streams both in one POST. PrinterCapabilities sends
 * Get-Printer-Attributes and wraps the reply in a PrinterCapabilities object. Both run their
 * network work in a BeginGetRequestStream callback and report through delegates. The synchronous
 * overloads block on an AutoResetEvent until a delegate fires or the timeout passes. Parse and
 * ReadValue decode replies through IppReader into IppData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Extensions.Logging;
using ZenmeBex.Print;
using ZenmeBex.Print.Entities;
using ZenmeBex.Print.Enums;
using ZenmeBex.Print.Pdl;

namespace ZenmeBex.Ipp;

internal class IppHelper
{
    private static readonly ILogger<IppHelper> _log = LogManager.CreateLogger<IppHelper>();
    /// <summary>
    /// Size of each read from the job file while streaming it into the request: 65,536 bytes.
    /// </summary>
    private const int BufferLength = 1024 * 64;

    /// <summary>
    /// Returns the partly filled message if the stream ends early, because the EndOfStreamException
    /// is only logged. An unsupported version returns an empty message with OperationId 0.
    /// </summary>
    internal static IppData Parse(Stream stream)
    {
        var response = new IppData();
        try
        {
            var reader = new IppReader(stream);
            var version = reader.ReadInt16();
            if (version != 0x0100 && version != 0x0101 && version != 0x0200)
                return response;
            // In a reply, this field is the status code, yet it is stored in OperationId. The
            // callers therefore test OperationId as the status.
            response.OperationId = reader.ReadInt16();
            response.RequestId = reader.ReadInt32();

            var currentGroup = IppAttributeGroup.Unassigned0;

            byte valueTag;
            var name = string.Empty;
            do
            {
                valueTag = reader.ReadByte();
                // Tag values below AttributeGroupCount are group delimiters; every other value is
                // a value-syntax tag.
                if (valueTag < IppConstants.AttributeGroupCount)
                {
                    currentGroup = (IppAttributeGroup)valueTag;
                    // Inside a do-while, continue jumps to the condition, so an end-of-attributes
                    // tag read here still ends the loop.
                    continue;
                }
                var syntaxId = (IppAttributeSyntax)valueTag;
                var pair = ReadValue(reader, syntaxId);

                // An empty name marks an additional value of the previous attribute. Keeping the
                // last name makes AddAttribute append to that header.
                name = string.IsNullOrEmpty(pair.Key) ? name : pair.Key;

                response.AddAttribute(currentGroup, syntaxId, name, pair.Value);
            } while (valueTag != (byte)IppAttributeGroup.EndOfAttributes);
        }
        catch (EndOfStreamException ex)
        {
            _log.LogError(ex, "Error in stream while receiving data.");
        }

        return response;
    }

    /// <summary>
    /// Reads a 2-byte name length and the ASCII name, then a 2-byte value length. Boolean, Integer,
    /// Enum and RangeOfInteger read their fixed width (1, 4, 4 and 8 bytes) and do not use that
    /// length. For example, a range of 1 and 99 becomes "1-99". Every other syntax reads exactly
    /// len bytes as UTF-8.
    /// </summary>
    private static KeyValuePair<string, string> ReadValue(IppReader reader, IppAttributeSyntax syntax)
    {
        var len = reader.ReadInt16();
        var buf = new byte[len];
        reader.Read(buf, 0, buf.Length);
        var name = System.Text.Encoding.ASCII.GetString(buf);

        len = reader.ReadInt16();

        string data;
        switch (syntax)
        {
            case IppAttributeSyntax.Boolean:
                data = reader.ReadByte().ToString(System.Globalization.CultureInfo.InvariantCulture);
                break;
            case IppAttributeSyntax.Integer:
            case IppAttributeSyntax.Enum:
                data = reader.ReadInt32().ToString(System.Globalization.CultureInfo.InvariantCulture);
                break;
            case IppAttributeSyntax.RangeOfInteger:
                var low = reader.ReadInt32().ToString(System.Globalization.CultureInfo.InvariantCulture);
                var high = reader.ReadInt32().ToString(System.Globalization.CultureInfo.InvariantCulture);
                data = $"{low}-{high}";
                break;
            default:
                buf = new byte[len];
                reader.Read(buf, 0, buf.Length);
                data = System.Text.Encoding.UTF8.GetString(buf);
                break;
        }

        return new KeyValuePair<string, string>(name, data);
    }

    /// <summary>
    /// Every IPP call shares these settings: a POST with content type application/ipp and a 5000 ms
    /// timeout.
    /// </summary>
    public static HttpWebRequest CreateRequest(PrintTask task)
    {
        var request = (HttpWebRequest)WebRequest.Create(task.IppUri());
        request.Method = "POST";
        request.UserAgent = "ZenmeBex IPP";
        request.ContentType = "application/ipp";
        request.Timeout = 5000;

        //in case of secure request
        if (task.UseSecure || task.Vendor == PrinterVendor.Epson)
        {
            request.ServerCertificateValidationCallback = (_, _, _, _) => true;
        }

        return request;
    }

    /// <summary>
    /// onDelivery receives the printer's job-id. onError receives a message and a code: the IPP
    /// status, or 1536 when an exception is caught.
    /// </summary>
    public static void Print(PrintTask task, Action<string> onDelivery, Action<string, int> onError = null)
    {
        var request = CreateRequest(task);

        // Operation 0x02 is IPP Print-Job.
        var ipp = new IppData { OperationId = 0x02, RequestId = 0x02 };
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Charset, "attributes-charset",
            "utf-8");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.NaturalLanguage,
            "attributes-natural-language", "en-us");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Uri, "printer-uri", task.IppUri());
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.NameWithoutLanguage, "job-name",
            task.JobTitle);
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.NameWithoutLanguage,
            "requesting-user-name", task.UserName);

        //task info
        if (task.Sides != SidesOption.NotSelected && task.Vendor != PrinterVendor.Kyocera)
            ipp.AddAttribute(IppAttributeGroup.Job, IppAttributeSyntax.Keyword, "sides", task.Sides.ToIpp());
        // A copies value of zero or less omits the attribute, which leaves the copy count to the
        // printer.
        if (task.Copies > 0)
            ipp.AddAttribute(IppAttributeGroup.Job, IppAttributeSyntax.Integer, @"copies",
                $@"{task.Copies}");
        if (task.Color != ColorOption.NotSelected)
            ipp.AddAttribute(IppAttributeGroup.Job, IppAttributeSyntax.Keyword, @"print-color-mode",
                task.Color.ToIpp());

        var data = task.DataFile;
        // The changed job is written to a temp file. `using var` closes that file at the end of
        // this block, before the callback reopens it to send.
        if (task.RequireJobModification())
        {
            data = task.TempFilename ?? Path.GetTempFileName();
            using var s = File.Create(data);
            var modifier = new PjlChanger(s);
            modifier.Process(task);
        }

        //I suppose the ppl following the pjl can actually has the size greater than 10MB. But I just don't bother to process that data to find out
        //so if the input data file has the size greater than 10MB, I will stream the data chunk by chunk
        if (new FileInfo(data).Length > 10000000L)
        {
            // Above 10,000,000 bytes, buffering is turned off and chunked transfer is used. The
            // body is then not held in memory to compute a Content-Length.
            request.AllowWriteStreamBuffering = false;
            request.SendChunked = true;
        }

        request.BeginGetRequestStream(result =>
        {
            try
            {
                using var requestStream = request.EndGetRequestStream(result);

                // The IPP header must be written before the document bytes. The printer reads the
                // attributes up to the end-of-attributes tag and treats the rest of the body as
                // the document.
                var bytes = ipp.Request();
                requestStream.Write(bytes, 0, bytes.Length);

                using (var fileStream =
                       new BinaryReader(System.IO.File.Open(data, FileMode.Open)))
                {
                    var buffer = new byte[BufferLength];
                    var length = fileStream.Read(buffer, 0, BufferLength);
                    while (length != 0)
                    {
                        requestStream.Write(buffer, 0, length);
                        length = fileStream.Read(buffer, 0, BufferLength);
                    }
                }

                requestStream.Close();

                request.Timeout = 1000000000;

                var response = (HttpWebResponse)request.GetResponse();

                var ippResponse = Parse(response.GetResponseStream());

                _log.LogTrace("HTTP request completed, status {0} with length {1}",
                    response.StatusDescription, response.ContentLength);
                _log.LogTrace("IPP response: status {0}", ippResponse.OperationId);

                response.Close();

                // Status codes 0 to 3 count as success. For example, a status of 0 delivers the
                // first value of the job-id attribute. If that attribute is absent, First throws
                // and the catch reports code 1536.
                if (ippResponse.OperationId < 4)
                {
                    onDelivery?.Invoke(ippResponse.Headers.First(e => e.Name == "job-id").Values[0]);
                }
                else
                {
                    _log.LogWarning("IPP response error: {0}", ippResponse);
                    onError?.Invoke($"IPP status: {ippResponse.OperationId}", ippResponse.OperationId);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error during printing.");
                onError?.Invoke(ex.Message, 1536);
            }
            finally
            {
                // The file is deleted only when a temp file replaced the original job file.
                if (!data.EndsWith(task.DataFile))
                    File.Delete(data);
            }
        }, null);
    }

    /// <summary>
    /// Asynchronous core of the capability query. onFinish receives the parsed capabilities, or the
    /// Error or Empty instance on failure.
    /// </summary>
    private static void PrinterCapabilities(PrintTask task,
        Func<PrinterCapabilities, bool> onFinish)
    {
        var timer = new System.Diagnostics.Stopwatch();
        timer.Start();

        var request = CreateRequest(task);

        // Operation 0x0b is IPP Get-Printer-Attributes.
        var ipp = new IppData { OperationId = 0x0b, RequestId = 0x0b };
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Charset, @"attributes-charset",
            "utf-8");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.NaturalLanguage,
            @"attributes-natural-language", "en-us");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Uri, @"printer-uri", task.IppUri());

        //requested-attributes
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"ipp-versions-supported");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"printer-uri-supported");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"uri-authentication-supported");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"printer-make-and-model");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"printer-location");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"pdl-override-supported");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"color-supported");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"job-creation-attributes-supported");
        //printer features
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"print-color-mode-supported");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"finishings-supported");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"sides-supported");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"printer-state");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"printer-state-message");
        ipp.AddAttribute(IppAttributeGroup.Operation, IppAttributeSyntax.Keyword, @"requested-attributes",
            @"printer-state-reasons");
        request.BeginGetRequestStream(result =>
        {
            try
            {
                using var requestStream = request.EndGetRequestStream(result);

                var bytes = ipp.Request();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();

                var response = (HttpWebResponse)request.GetResponse();

                var ippResponse = Parse(response.GetResponseStream());

                _log.LogTrace("HTTP request completed, status {0} with length {1}",
                    response.StatusDescription, response.ContentLength);
                _log.LogTrace("IPP response: status {0}", ippResponse.OperationId);

                response.Close();

                onFinish?.Invoke(new PrinterCapabilities(ippResponse));
            }
            catch (WebException wex) when (wex.Response != null && wex.Response is HttpWebResponse)
            {
                //it worth to check the SSL status now
                if (((HttpWebResponse)wex.Response).StatusCode == HttpStatusCode.UpgradeRequired && !task.UseSecure)
                {
                    _log.LogDebug("Unsecure connection is not allowed.. Upgrade to secure required");
                    // Retries once over a secure connection. After this UseSecure is true, so a
                    // second 426 takes the else branches instead of recursing again.
                    task.UseSecure = true;
                    PrinterCapabilities(task, onFinish);
                }
                else if (onFinish != null)
                {
                    // 404, 405 and 403 produce the Error instance; any other HTTP error produces
                    // Empty.
                    if (IsError((HttpWebResponse)wex.Response))
                    {
                        onFinish(ZenmeBex.Print.Entities.PrinterCapabilities.Error);
                    }
                    else
                    {
                        onFinish(ZenmeBex.Print.Entities.PrinterCapabilities.Empty);
                    }
                }
            }
            catch (WebException wex)
            {
                _log.LogError("Cannot get IPP info for device {0} ({1}). WebException: {2}", task.Vendor,
                    task.PrinterIp, wex.Message);
                if (onFinish != null)
                    onFinish(ZenmeBex.Print.Entities.PrinterCapabilities.Empty);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Cannot get IPP info for device {0} ({1}).", task.Vendor, task.PrinterIp);
                if (onFinish != null)
                    onFinish(ZenmeBex.Print.Entities.PrinterCapabilities.Empty);
            }

            timer.Stop();
            _log.LogTrace("Get printer capabilites on device {0} takes {1:00}.{2:000}s", task.PrinterIp,
                timer.Elapsed.Seconds, timer.Elapsed.Milliseconds);
        }, null);
    }

    /// <summary>
    /// Return true if response is error (nor authorized to that ipp uri)
    /// </summary>
    private static bool IsError(HttpWebResponse response)
    {
        return response.StatusCode == HttpStatusCode.NotFound
               || response.StatusCode == HttpStatusCode.MethodNotAllowed
               || response.StatusCode == HttpStatusCode.Forbidden;
    }

    /// <summary>
    /// Waits up to timeout seconds. If the callback has not run by then, Empty is returned, and a
    /// callback that fires later only updates a local that is no longer read.
    /// </summary>
    public static PrinterCapabilities PrinterCapabilities(PrintTask printer, int timeout = 5)
    {
        var endWaitHandle = new AutoResetEvent(false);
        var result = ZenmeBex.Print.Entities.PrinterCapabilities.Empty;
        PrinterCapabilities(printer, capabilities =>
        {
            result = capabilities;
            endWaitHandle.Set();
            return true;
        });

        endWaitHandle.WaitOne(TimeSpan.FromSeconds(timeout));

        return result;
    }

    /// <summary>
    /// Waits up to timeout minutes, not seconds. Returns the job-id, or null when an error is
    /// reported or the wait times out.
    /// </summary>
    public static string Print(PrintTask task, int timeout = 5)
    {
        string result = null;
        var endWaitHandle = new AutoResetEvent(false);

        Print(task, id =>
        {
            result = id;
            endWaitHandle.Set();
        }, (msg, error) =>
        {
            endWaitHandle.Set();
        });

        endWaitHandle.WaitOne(TimeSpan.FromMinutes(timeout));

        return result;
    }
}
