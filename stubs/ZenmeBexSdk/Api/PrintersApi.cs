// Stand-in for the maker's SDK: the cloud's printer list for the asking workstation.
namespace ZenmeBex.Sdk
{
    using ZenmeBex.Sdk.Api;

    public partial class OptimiCaptureClient
    {
        private PrintersApi? _printers;

        public PrintersApi Printers => _printers ??= new PrintersApi(Service);
    }
}

namespace ZenmeBex.Sdk.Api
{
    using ZenmeBex.Sdk.Models;

    public class PrintersApi(OptimiCaptureService service)
    {
        /// <summary>
        /// The printers the cloud assigns to this workstation and its user. With
        /// <paramref name="checkScheduledFlag"/> the cloud answers <see cref="PrintersList.ShouldSkipSync"/>
        /// when the list has not changed since it last gave it to this workstation.
        /// </summary>
        public async Task<PrintersList> PrintersList(IPlatformContext platformContext, bool checkScheduledFlag,
            CancellationToken cancellationToken = default)
        {
            var route = $"api/printers?workstation={Uri.EscapeDataString(platformContext.WorkstationName)}"
                        + $"&user={Uri.EscapeDataString(platformContext.UserName)}&checkScheduled={checkScheduledFlag}";
            return await service.GetAsync<PrintersList>(route, cancellationToken).ConfigureAwait(false)
                   ?? throw new InvalidOperationException("The cloud sent no printer list");
        }
    }
}
