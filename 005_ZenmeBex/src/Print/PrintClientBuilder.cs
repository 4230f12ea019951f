/*
 * Collects a PrintTask through chained setters, then Build picks a transport and returns the
 * matching IPrintClient, which receives that task object. In Autodetect mode, Build first probes
 * IPP through DetectIppConfiguration, which may set ForceUri and switch the method to Ipp or Ipps.
 * It then falls back to LPR on port 515 and JetDirect on port 9100, and throws when none answers.
 * Setters and LoadTask belong before Build, since the client gets the task as it stands at that
 * point; LoadTask replaces the whole task and drops earlier setter values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

using ZenmeBex.Ipp;
using ZenmeBex.Print.Entities;
using ZenmeBex.Print.Enums;
using ZenmeBex.Print.Ipp;
using ZenmeBex.Print.Lpd;
using ZenmeBex.Print.Utils;

using Microsoft.Extensions.Logging;

namespace ZenmeBex.Print
{
    public class PrintClientBuilder
    {
        /// <summary>
        /// Starts as the constructor argument and is overwritten by autodetection, so a second
        /// Build call reuses the method detected the first time.
        /// </summary>
        private PrintDeliveryMethod _method = PrintDeliveryMethod.Autodetect;
        private PrintTask _task;
        private ILogger<PrintClientBuilder> _log;


        public PrintClientBuilder(PrintDeliveryMethod method = PrintDeliveryMethod.Autodetect)
        {
            _method = method;
            _task = new PrintTask();
            _log = LogManager.CreateLogger<PrintClientBuilder>();
        }

        public PrintClientBuilder Printer(PrinterVendor vendor, string ip)
        {
            _task.Vendor = vendor;
            _task.PrinterIp = ip;

            return this;
        }

        public PrintClientBuilder Title(string title)
        {
            _task.JobTitle = title;

            return this;
        }

        public PrintClientBuilder Datafile(string path)
        {
            _task.DataFile = path;

            return this;
        }

        public PrintClientBuilder User(string username)
        {
            _task.UserName = username;

            return this;
        }

        public PrintClientBuilder ForceCopies(int copies)
        {
            _task.Copies = copies;
            return this;
        }

        public PrintClientBuilder ForceColor(ColorOption color)
        {
            _task.Color = color;
            return this;
        }

        public PrintClientBuilder ForceSides(SidesOption sides)
        {
            _task.Sides = sides;
            return this;
        }

        public PrintClientBuilder Finishing(int copies, ColorOption color, SidesOption sides)
        {
            return ForceCopies(copies).ForceColor(color).ForceSides(sides);
        }

        #region special

        public PrintClientBuilder TempFilename(string filename)
        {
            _task.TempFilename = filename;

            return this;
        }

        /// <summary>
        /// Replaces the factory in LogManager and recreates _log from it, so later log calls from
        /// this builder go through the new factory.
        /// </summary>
        public PrintClientBuilder AddLoggerFactory(ILoggerFactory factory)
        {
            LogManager.SetLoggerFactory(factory);
            _log = LogManager.CreateLogger<PrintClientBuilder>();

            return this;
        }

        #endregion

        public IPrintClient Build()
        {

            // Detection order is IPP first, then LPR, then JetDirect, and the first that answers
            // wins. A device offering several services is therefore driven over IPP whenever it
            // exposes an unauthenticated endpoint.
            if (_method == PrintDeliveryMethod.Autodetect)
            {
                if (!DetectIppConfiguration())
                {
                    if (NetworkUtils.HasPortEnabled(_task.PrinterIp, 515))
                    {
                        _method = PrintDeliveryMethod.Lpr;
                    }
                    else if (NetworkUtils.HasPortEnabled(_task.PrinterIp, 9100))
                    {
                        _method = PrintDeliveryMethod.JetDirect;
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unable to print on device {_task.Vendor} {_task.PrinterIp} due to unavailability of print services.");
                    }
                }

                _log.LogDebug("Autodetected {0} for {1}", _method, _task.PrinterIp);
            }

            // Ipps needs UseSecure so that IppUri switches to https when no ForceUri is set. For
            // autodetected Ipps, ForceUri already holds the endpoint address.
            if (_method == PrintDeliveryMethod.Ipps)
            {
                _task.UseSecure = true;
            }

            IPrintClient result;

            switch (_method)
            {
                case PrintDeliveryMethod.Ipps:
                    result = new IppPrintClient(_task);
                    break;
                case PrintDeliveryMethod.Ipp:
                    result = new IppPrintClient(_task);
                    break;
                case PrintDeliveryMethod.JetDirect:
                    result = new JetDirectPrintClient(_task);
                    break;
                // Lpr and any other unmatched value fall through to the LPR client.
                default:
                    result = new LprPrintClient(_task);
                    break;
            }

            return result;
        }

        #region private methods

        /// <summary>
        /// Returns true only when port 631 answers, the capability query returns data, and at least
        /// one endpoint needs no authentication. A secure unauthenticated endpoint is preferred;
        /// otherwise the first unauthenticated one is used. Its address goes into ForceUri, so
        /// IppUri returns it unchanged.
        /// </summary>
        private bool DetectIppConfiguration()
        {
            if (NetworkUtils.HasPortEnabled(_task.PrinterIp, 631))
            {

                PrinterCapabilities capabilities = IppHelper.PrinterCapabilities(_task, 5);

                if (capabilities != null)
                {
                    _log.LogDebug(IppDebugInfo(capabilities));

                    var nonAuthEndpoints = capabilities.Endpoints.Where(e => !e.RequiresAuthentication);

                    if (nonAuthEndpoints.Any())
                    {
                        var sslEndpoint = nonAuthEndpoints.FirstOrDefault(e => e.IsSecure);

                        if (sslEndpoint is not null)
                        {
                            _task.ForceUri = sslEndpoint.ToWebUri();
                            _method = PrintDeliveryMethod.Ipps;
                        }
                        else
                        {
                            _task.ForceUri = nonAuthEndpoints.First().ToWebUri();
                            _method = PrintDeliveryMethod.Ipp;
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Builds multi-line text for debug logging: the address and printer name, then the status
        /// when it is above zero, followed by its message or, if that is empty, the comma-joined
        /// reasons. Last comes one line per endpoint with its URL, port, secure flag and
        /// authentication flag.
        /// </summary>
        private string IppDebugInfo(PrinterCapabilities capabilities)
        {

            var sb = new StringBuilder();

            sb.AppendLine(_task.PrinterIp);

            if (capabilities != null)
            {
                sb.AppendLine(capabilities.Name);

                if (capabilities.Status > 0)
                {
                    var reason = string.IsNullOrEmpty(capabilities.StatusMessage) ? string.Join(",", capabilities.StatusReasons) : capabilities.StatusMessage;
                    sb.Append(capabilities.Status).Append(": ").AppendLine(reason);
                }

                foreach (var endpoint in capabilities.Endpoints)
                {
                    sb.Append(endpoint.Url).Append(": ").Append(endpoint.Port).Append(", ").Append(endpoint.IsSecure).Append(", ").Append(endpoint.RequiresAuthentication).AppendLine();
                }
            }

            return sb.ToString();
        }

        #endregion


        /// <summary>
        /// Replaces the current task with one deserialized from the JSON file, discarding any
        /// values set earlier by the chained setters.
        /// </summary>
        [RequiresUnreferencedCode("necessary unreference code")]
        public PrintClientBuilder LoadTask(string jsonFile)
        {
            var json = File.ReadAllText(jsonFile);
            _task = JsonSerializer.Deserialize<PrintTask>(json);

            return this;
        }
    }
}
