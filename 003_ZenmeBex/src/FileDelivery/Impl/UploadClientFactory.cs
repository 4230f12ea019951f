using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Sdk.Exc;
using ZenmeBex.Sdk.Models;
using ZenmeBex.Service;

namespace ZenmeBex.FileDelivery.Impl;

/// <summary>
/// Picks the upload client for a printer's destination: a printer for which the cloud hands out a
/// personal destination token delivers to that drive through Microsoft Graph; the cloud has none
/// for a printer whose jobs go to the cloud's node.
/// </summary>
public sealed class UploadClientFactory : IUploadClientFactory {
    private readonly ILoggerFactory _loggerFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAccessResolver _accessResolver;

    public UploadClientFactory(ILoggerFactory loggerFactory, IHttpClientFactory httpClientFactory, IAccessResolver accessResolver) {
        _loggerFactory = loggerFactory;
        _httpClientFactory = httpClientFactory;
        _accessResolver = accessResolver;
    }

    /// <summary>
    /// Asks the cloud for the destination on every call, so each job gets a fresh token.
    /// </summary>
    public async Task<IUploadClient> CreateClientAsync(InstalledPrinterServerInfo printerInfo) {
        var token = await _accessResolver.ResolveAccessAsync<PersonalDestToken>(printerInfo).ConfigureAwait(false);
        if (token is not null) {
            return new SitedOneDriveUploadClient(_loggerFactory, _httpClientFactory, token);
        }

        var userToken = CredentialManager.Token ?? throw new ClientUnauthorizedException();
        return new CloudNodeUploadClient(_loggerFactory.CreateLogger<CloudNodeUploadClient>(),
            _httpClientFactory.CreateClient(CloudNodeUploadClient.HttpClientName), CredentialManager.BaseUri, userToken.AccessToken);
    }
}
