/*
 * Uploads a print job's file to the destination in the session's printer info and, for destination
 * scopes other than Remote and VirtualPrinter, reports the upload to the print spooler service.
 * SendJob creates an upload client, uploads into the printer's directory and then branches on the
 * destination type. SendRemoteJobNotificationAsync builds a PrintResponse from the file info, the
 * upload result's id and path, page-count data from the document analyzer and any IPP attributes,
 * then sends it. Exceptions are not caught here, so upload or notification failures reach the
 * caller.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.FileDelivery;
using ZenmeBex.FileDelivery.Impl;
using ZenmeBex.Helper.Accounting;
using ZenmeBex.JobSync.Core;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Enum;
using ZenmeBex.Sdk.Models;

namespace ZenmeBex.Print;

public class FileDeliveryHandler : IFileDeliveryHandler
{
    private readonly IUploadClientFactory _clientFactory;
    private readonly ILogger<FileDeliveryHandler> _logger;
    private readonly IJobAttributesHelper _jobAttributesHelper;
    private readonly IDocumentAnalyzerFactory _documentAnalyzerFactory;

    public FileDeliveryHandler(IUploadClientFactory clientFactory, ILogger<FileDeliveryHandler> logger,
        IJobAttributesHelper jobAttributesHelper, IDocumentAnalyzerFactory documentAnalyzerFactory)
    {
        _clientFactory = clientFactory;
        _logger = logger;
        _jobAttributesHelper = jobAttributesHelper;
        _documentAnalyzerFactory = documentAnalyzerFactory;
    }

    public async Task SendJob(IPrintSessionInfo sessionInfo)
    {
        var fileInfo = sessionInfo.FileInfo;
        var printerInfo = sessionInfo.PrinterServerInfo;

        _logger.LogInformation("Processing job {JobName}.", fileInfo.DisplayName);


        // The client is disposed when SendJob returns, so it stays open through the notification
        // step as well as the upload.
        using var client = await _clientFactory.CreateClientAsync(printerInfo);

        _logger.LogDebug("Access renewed.");

        var uploadResult = await client.UploadFileAsync(printerInfo.Directory, fileInfo);

        _logger.LogDebug("File sent.");

        // Remote and VirtualPrinter destinations finish once the upload succeeds; every other
        // scope falls to the default branch and gets a spooler notification.
        switch (printerInfo.DestinationType)
        {
            case Scope.Remote:
                break;
            case Scope.VirtualPrinter:
                break;
            default:
                await SendRemoteJobNotificationAsync(fileInfo, uploadResult);
                break;
        }
    }

    private async Task SendRemoteJobNotificationAsync(FileUploadInfo fileInfo, FileUploadResult uploadResult)
    {
        // A new spooler client is built for each notification from the shared base URI and
        // disposed at the end of the method; its authentication provider is attached before any
        // request is made.
        using var spoolerClient = new OptimiCaptureClient(CredentialManager.BaseUri);

        spoolerClient.AuthenticationProvider = new AuthenticationProvider(spoolerClient);


        // PageCountData is awaited while the response is built, so document analysis finishes
        // before anything is sent.
        PrintResponse printResponse = new()
        {
            SpoolerId = fileInfo.PrinterId,
            RemoteId = uploadResult.FileId,
            Path = uploadResult.FilePath,
            DisplayName = fileInfo.DisplayName,
            FileSize = fileInfo.JobFileSize,
            PageCountData = await _documentAnalyzerFactory.GetVirtualSpoolerInfoAsync(fileInfo, _jobAttributesHelper, _logger)
                .ConfigureAwait(false)
        };

        // A null or empty attribute collection leaves IppJobData unset; only a non-empty one is
        // serialized.
        if (fileInfo.IppAttributes is { Count: > 0 } ippAttributes)
        {
            printResponse.IppJobData = await _jobAttributesHelper.SerializeJobAttributesAsync(ippAttributes);
        }

        await spoolerClient.PrintSpooler.SendPrintResponse(printResponse);
    }
}
