/*
 * Fetches the stored personal destination token for one installed printer from the server. It then
 * checks that the token's destination type still matches the type recorded on the local printer
 * record. The client is created per call and disposed when the method returns.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Enum;
using ZenmeBex.Sdk.Models.DestinationTokens;
using ZenmeBex.Service.Exc;

namespace ZenmeBex.Service.Impl;

public class AccessResolver(ILogger<AccessResolver> logger) : IAccessResolver
{
    /// <inheritdoc />
    public async Task<T?> ResolveAccessAsync<T>(InstalledPrinterServerInfo printerInfo) where T : IAccessToken
    {
        var currentScope = printerInfo.DestinationType;
        logger.LogDebug("Resolving access for printer ({PrinterId}) {PrinterName} using scope {ScopeName}.", 
            printerInfo.Id, printerInfo.Name, currentScope.ToMessage());
        using var client = new OptimiCaptureClient(CredentialManager.BaseUri);
        
        client.AuthenticationProvider = new AuthenticationProvider(client);

        var token = await client.PersonalDestToken.GetPersonalDestToken<T>(printerInfo.Id);

        // A missing token is passed back as null. A token whose type differs from the printer's
        // recorded type is rejected, and the caller is told to synchronize printers first.
        if (token != null && token.DestinationType != currentScope)
        {
            throw new ServiceException("The storage type has changed, synchronize the printers and try again.");
        }
        
        return token;
    }

}
