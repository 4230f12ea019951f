/*
 * Installs print drivers through a file exchange with a separate service. The Driver is written as
 * "<driver id>.json" into the request folder. The code then waits up to ten minutes for a file of
 * that same name to be renamed into the response folder. The watcher reads that response,
 * completes the task and deletes the file. Timeouts and other errors become failed
 * PrinterDriverUploadResponse values instead of exceptions.
 */
using Microsoft.Extensions.Logging;
using ZenmeBex.Model.Impl;
using ZenmeBex.Service;
using ZalnoBex.Services;

namespace ZenmeBex.Services.Impl;

internal sealed class ServicePrintDriverInstaller(
    ILogger<ServicePrintDriverInstaller> logger, IFileSerializer fileSerializer, IFolderSupplier folderSupplier)
    : IDriverInstaller
{
    /// <summary>
    /// Only a null download URL counts as native. An empty string does not.
    /// </summary>
    public bool IsNative(ZenmeBex.Sdk.Models.Driver driver) => driver.DownloadUrl == null;

    public async Task<PrinterDriverUploadResponse> InstallAsync(ZenmeBex.Sdk.Models.Driver driver)
    {
        FileSystemWatcher? watcher = null;
        try
        {
            logger.LogInformation("Attempting to install driver {DriverName}", driver.Name);

            var taskSource = new TaskCompletionSource<PrinterDriverUploadResponse>();

            var filename = $"{driver.Id}.json";
            watcher = new FileSystemWatcher(folderSupplier.ResponsePath);
            // Only Renamed events are handled, so a response file must reach its final name by a
            // rename. A file written directly under that name is not picked up. The name
            // comparison is exact.
            watcher.Renamed += (_, args) =>
            {
                if (args.Name != filename)
                    return;

                var filePath = args.FullPath;
                var result = DeserializeResponse(filePath);
                // TrySetResult ignores a second rename of the same name after the task has
                // completed, instead of throwing from the watcher thread.
                taskSource.TrySetResult(result);
                File.Delete(filePath);
            };
            // The watcher is enabled before the request is written, so a fast response cannot be
            // missed.
            watcher.EnableRaisingEvents = true;

            var requestFilePath = Path.Join(folderSupplier.RequestPath, filename);
            fileSerializer.SerializeToFile(requestFilePath, driver, ZenmeBex.Model.JsonContext.DriverJsonContext.Default.Driver);

            // WaitAsync throws TimeoutException after ten minutes, which the first catch turns
            // into a failed response.
            var response = await taskSource.Task.WaitAsync(TimeSpan.FromMinutes(10));

            if (response.IsSuccess)
                logger.LogInformation("Successfully installed print driver {DriverName}", driver.Name);
            else
                logger.LogError("Failed to install driver {DriverName}; reason: {ResponseMessage}",
                    driver.Name, response.Message);
            return response;
        }
        catch (TimeoutException e)
        {
            logger.LogError(e, "Service timeout expired");
            return new PrinterDriverUploadResponse(false, "Service timeout expired");
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to install driver {DriverName}", driver.Name);
            return new PrinterDriverUploadResponse(false, "Error encountered during driver installation");
        }
        finally
        {
            watcher?.Dispose();
        }
    }

    /// <summary>
    /// Never throws. A null deserialization becomes "Invalid service response", and an exception
    /// becomes a failure that carries its message.
    /// </summary>
    private PrinterDriverUploadResponse DeserializeResponse(string fullpath)
    {
        try
        {
            return fileSerializer.DeserializeFromFile<PrinterDriverUploadResponse>(fullpath)
                   ?? new PrinterDriverUploadResponse(false, "Invalid service response");
        }
        catch (Exception e)
        {
            logger.LogError(e, "Response deserialization failed");
            return new PrinterDriverUploadResponse(false, "Response deserialization failed: " + e.Message);
        }
    }
}
