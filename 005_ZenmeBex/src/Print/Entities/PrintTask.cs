/*
 * Holds the settings for one print job (target device, data file, job attributes and transport
 * options) and derives from them the IPP address and whether the job or user attributes need
 * changing.
 */
using ZenmeBex.Ipp;
using ZenmeBex.Print.Enums;

namespace ZenmeBex.Print.Entities
{
    class PrintTask
    {
        public PrinterVendor Vendor { get; set; } = PrinterVendor.NetworkDevice;
        public string PrinterIp { get; set; }

        public string DataFile { get; set; }

        public string JobTitle { get; set; }

        public string UserName { get; set; }

        public SidesOption Sides { get; set; }

        public ColorOption Color { get; set; }

        public int Copies { get; set; }

        #region ipps

        public bool UseSecure { get; set; }

        public string ForceUri { get; set; }
        #endregion

        #region jetdirect & lpr

        public string TempFilename { get; set; }

        #endregion

        #region ipp methods

        internal string IppUri()
        {
            if (string.IsNullOrEmpty(ForceUri))
            {
                var securePort = PrinterVendorHelper.UseHttpsPortForIpps(Vendor) ? 443: 631;
                var httpProtocol = UseSecure ? "s" : string.Empty;
                var port = UseSecure ? securePort : 631;

                return $"http{httpProtocol}://{PrinterIp}:{port}/ipp/print";
            }
            else
            {
                return ForceUri;
            }
        }

        /// <summary>
        /// True when any finishing value was set (Copies above zero, or Sides or Color not
        /// NotSelected), or when the vendor needs user modification.
        /// </summary>
        internal bool RequireJobModification()
        {
            return Copies > 0 || Sides != SidesOption.NotSelected || Color != ColorOption.NotSelected || RequireUserModification();
        }

        internal bool RequireUserModification()
        {
            return Vendor == PrinterVendor.Epson || Vendor == PrinterVendor.Sharp || Vendor == PrinterVendor.Ricoh;
        }


        #endregion

    }
}
