/*
 * Extension that asks the elevated operations to prune drivers and turns any failure into logged
 * messages plus an empty list.
 */
using ZenmeBex.DataAccess;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Services.Impl;
using Microsoft.Extensions.Logging;

namespace ZalnoBex.Services.Impl;

internal static class ElevatedPrinterOperationsExtensions
{
    public static async Task<List<string>> PruneMissingDriversAsync(this IElevatedPrinterOperations elevatedOps, 
        ILogger logger, IPrinterSyncProgressHandler progressHandler, CancellationToken cancellationToken)
    {

        try
        {
            var pruneResult = await elevatedOps.PruneDriversAsync(cancellationToken);
            if(pruneResult.Success)
                return pruneResult.PrunedDrivers;
            else
            {
                logger.LogWarning("Failed to prune the installed drivers: {ErrorMessage}", pruneResult.ErrorMessage);
                progressHandler.LogError($"Failed to prune the installed drivers: {pruneResult.ErrorMessage}");    
            }
            
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "Failed to prune the installed drivers");
            progressHandler.LogError($"Failed to prune the installed drivers: {e.Message}");
        }
          

        // Reached only on failure, so callers get an empty list rather than null.
        return [];
    }
}
