/*
 * Builds server clients over a shared HTTP client factory. It makes either a plain client for any
 * given address, or one bound to the stored base address with an authentication provider attached.
 */
using System;
using System.Security.Authentication;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Exc;
using ZenmeBex.Sdk.Models.DestinationTokens;

namespace ZenmeBex.Service.Impl;

public sealed class CloudClientFactory(System.Net.Http.IHttpClientFactory clientFactory) 
    : ICloudClientFactory
{
    public OptimiCaptureClient CreateClient(Uri serverUri) 
    {
        return new OptimiCaptureClient(new OptimiCaptureService(clientFactory, serverUri));
    }

    public OptimiCaptureClient CreateAuthenticatedClient()
    {
        // Fails before building anything when no token is stored. Callers therefore never receive
        // an authenticated client without credentials.
        if (CredentialManager.Token == null) 
        {
            throw new ClientUnauthorizedException();
        }

        var client = new OptimiCaptureClient(
            new OptimiCaptureService(clientFactory, CredentialManager.BaseUri)
        );
        client.AuthenticationProvider = new AuthenticationProvider(client);

        return client;
    }
}
