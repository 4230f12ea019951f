using Microsoft.Extensions.Logging;
using ZenmeBex.DataAccess;
using ZenmeBex.Ipc.Models;
using ZenmeBex.Ipp;
using ZenmeBex.Model.Impl;
using ZenmeBex.Model.Persistent;
using ZenmeBex.PrinterManagement;
using ZenmeBex.Sdk.Models;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ZalnoBex.Services.Impl;

/// <summary>
/// Printer install scope that installs and commits printers through the
/// <see cref="IElevatedPrinterOperations"/> port.
/// </summary>
internal sealed class ServicePrinterInstallScope : IPrinterInstallScope, IAsyncDisposable
{
	/// <summary>
	/// Printers in this set are the ones the commit keeps; any other printer may come back in the
	/// commit's removed list.
	/// </summary>
	private readonly IElevatedPrinterOperations _elevatedOps;
	private readonly ISystemPrinterManager _systemPrinterManager;
	private readonly IIppPrinterCache _ippPrinterCache;
	private readonly IPrinterInstallSession _printerSession;
	private readonly ServiceConfig _serviceConfig;
	private readonly IPrinterSyncProgressHandler _progressHandler;
	private readonly Uri _baseUri;
	private readonly ILogger _logger;
	/// <summary>
	/// Driver id to installed state: null means not yet checked, true or false is the cached system
	/// answer. Ids that are absent are treated as not installed and never queried.
	/// </summary>
	private readonly Dictionary<Guid, bool?> _installedDriversDict;
	private readonly HashSet<int> _kept = new HashSet<int>();

	public ServicePrinterInstallScope(
		IElevatedPrinterOperations elevatedOps,
		ISystemPrinterManager systemPrinterManager,
		IIppPrinterCache ippPrinterCache,
		IPrinterInstallSession printerSession,
		ServiceConfig serviceConfig,
		IPrinterSyncProgressHandler progressHandler,
		List<Guid> installedDriverIds,
		Uri baseUri,
		ILogger logger)
	{
		_elevatedOps = elevatedOps;
		_systemPrinterManager = systemPrinterManager;
		_ippPrinterCache = ippPrinterCache;
		_printerSession = printerSession;
		_serviceConfig = serviceConfig;
		_progressHandler = progressHandler;
		_baseUri = baseUri;
		_logger = logger;
		_installedDriversDict = MapDriverIds(installedDriverIds);
	}

	/// <summary>
	/// A duplicate id collapses into a single entry that starts as unknown.
	/// </summary>
	private static Dictionary<Guid, bool?> MapDriverIds(List<Guid> installedDriverIds)
	{
		var map = new Dictionary<Guid, bool?>();
		foreach (var driverId in CollectionsMarshal.AsSpan(installedDriverIds)) map[driverId] = null;
		return map;
	}

	public void Retain(int printerId)
	{
		_kept.Add(printerId);
	}

	/// <summary>
	/// The printer joins the kept set before any driver or install step, so a failed install still
	/// keeps it on commit.
	/// </summary>
	public async Task<PrinterInstallOutcome> InstallAsync(
		PrintSpooler printer, InstalledPrinterType type, CancellationToken cancellationToken)
	{
		// The printer is kept as soon as it is sent to the elevated side.
		_kept.Add(printer.Id);

		// Driverless printers skip the driver step altogether.
		if (!printer.IsDriverless)
		{
			var driverError = await InstallDriverAsync(printer, cancellationToken);
			if (driverError != null) return PrinterInstallOutcome.Failure(driverError);
		}

		// The app's print server serves the printer under its provisional OS name before the worker
		// installs it (a driverless queue is set up from its IPP description); terminal servers
		// never touch the IPP cache.
		var server = new InstalledPrinterServerInfo(printer);
		if (!_serviceConfig.IsTerminalServer) _ippPrinterCache.AddTemporaryPrinter(_baseUri.Host, printer.Name + " - ZenmeBex", server);

		var request = new PrintInstallRequest
		{
			CloudHostname = _baseUri.Host,
			PrinterType = type,
			Spooler = printer,
		};
		var installResponse = await _elevatedOps.InstallPrinterAsync(request, cancellationToken);
		if (installResponse.HasErrorMessage(out var printerErrorMessage))
		{
			_logger.LogError("Failed to update printer {PrinterName} - {ErrorMessage}", printer.Name, printerErrorMessage);
			return PrinterInstallOutcome.Failure(printerErrorMessage ?? "Unknown error");
		}

		// An error-free response that still carries no printer info counts as a failure.
		if (!installResponse.IsSuccess(out var info)) return PrinterInstallOutcome.Failure("Invalid response");

		// Setting the default uses the name the OS gave the printer, which can differ from the
		// cloud name.
		if (printer.SetAsDefault) await _systemPrinterManager.SetAsDefaultPrinterAsync(info.NameInOs);

		if (!_serviceConfig.IsTerminalServer) _ippPrinterCache.AddPrinter(_baseUri.Host, info.NameInOs, server);
		_printerSession.SavePrinter(new InstalledPrinter(_baseUri.Host, server, info));
		return PrinterInstallOutcome.Success;
	}

	/// <summary>
	/// Commits the kept printers on the elevated side and reports each printer
	/// that was removed.
	/// </summary>
	public async Task CommitAsync(CancellationToken cancellationToken)
	{
		// The commit sends every retained and attempted printer id. On failure nothing is reported
		// as removed.
		PrinterSyncAck ack = await _elevatedOps.CommitSyncAsync(_kept, cancellationToken);
		if (!ack.Success)
		{
			_logger.LogError("Printer sync commit failed: {ErrorMessage}", ack.ErrorMessage);
			return;
		}

		foreach (var removed in ack.RemovedPrinters)
		{
			_progressHandler.LogSuccess("Printer: " + removed + " was removed.");
		}

		// The app forgets the printers it no longer keeps, as the worker does.
		foreach (var printerId in _printerSession.GetInstalledPrinterIds())
		{
			if (!_kept.Contains(printerId) && _printerSession.GetInstalledPrinter(printerId) is { } printer)
			{
				_printerSession.DeletePrinter(printer);
			}
		}
	}

	/// <summary>Saves the app's record of its printers, whether or not CommitAsync ran.</summary>
	public ValueTask DisposeAsync() => new(_printerSession.FinishSessionAsync());

	/// <summary>
	/// Installs the given printer's driver. Native drivers are resolved by the
	/// elevated side itself, so nothing is installed for them. Returns the failure message,
	/// or null when the driver is installed or needs no install.
	/// </summary>
#pragma warning disable CA1062
	private async ValueTask<string?> InstallDriverAsync(PrintSpooler printer, CancellationToken cancellationToken)
	{
		var driver = printer.Driver;
		if (driver == null)
		{
			_logger.LogInformation("{PrinterName} - no driver selected", printer.Name);
			return "No driver selected";
		}

		if (_elevatedOps.IsNative(driver))
		{
			_logger.LogInformation("{DriverName} - NATIVE driver", driver.Name);
			return null;
		}

		if (IsDriverInstalled(driver))
		{
			_logger.LogInformation("{DriverName} - driver already installed", driver.Name);
			return null;
		}

		_progressHandler.LogProgress("PrinterDriver: installing driver " + driver.Name);
		var driverResponse = await _elevatedOps.InstallDriverAsync(driver, cancellationToken);
		if (driverResponse.HasErrorMessage(out var driverErrorMessage))
		{
			return "Printer driver " + driver.Name + " was not installed: " + driverErrorMessage;
		}

		_progressHandler.LogSuccess("PrinterDriver: " + driver.Name + " was installed.");
		// Later printers that share this driver find it cached as installed and skip the install.
		_installedDriversDict[driver.Id] = true;
		return null;
	}

	private bool IsDriverInstalled(Driver driver)
	{
		// A ref into the dictionary lets the lazy lookup write its result back without a second
		// hash lookup.
		ref var installed = ref CollectionsMarshal.GetValueRefOrNullRef(_installedDriversDict, driver.Id);
		if (Unsafe.IsNullRef(ref installed)) return false;

		if (installed != null) return installed.GetValueOrDefault();

		// The system is queried at most once per listed driver; the answer is cached, including
		// false.
		var result = _systemPrinterManager.IsDriverInstalled(driver);
		installed = result;
		return result;
	}
#pragma warning restore CA1062
}
