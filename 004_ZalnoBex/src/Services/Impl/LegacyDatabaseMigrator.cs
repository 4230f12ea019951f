/*
 * Moves printer drivers and printers from a legacy SQLite database file into the current
 * repositories, then deletes that file. ExecuteMigrationAsync first checks which legacy tables
 * exist. It copies drivers, then printers, each through its own bulk session, and removes the file
 * only after both succeed. If the delete fails, an empty ".lock" file is left next to the
 * database. The next run sees it and deletes both files without migrating again. Any failure
 * during migration is logged, and the database stays in place for another attempt.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenmeBex.DataAccess;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model;
using ZenmeBex.Model.LegacyDb;
using ZenmeBex.Model.Persistent;
using ZenmeBex.Print;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Enum;
using ZenmeBex.Service;
using ZalnoBex.Helpers;
using SQLite;
using static System.Environment;
using Path = System.IO.Path;

namespace ZalnoBex.Services.Impl;

// To be compatible with database files created with the legacy codebase.
internal sealed class LegacyDatabaseMigrator(
	ILogger<LegacyDatabaseMigrator> logger,
	IFolderSupplier folderSupplier,
	IPrintDriverRepo driverRepo,
	IPrinterRepo printerRepo) : ILegacyDataMigrator
{
	private readonly ILogger<LegacyDatabaseMigrator> _logger = logger;

	private readonly IFolderSupplier _folderSupplier = folderSupplier;

	private readonly IPrintDriverRepo _driverRepo = driverRepo;

	private readonly IPrinterRepo _printerRepo = printerRepo;

	public async ValueTask ExecuteMigrationAsync()
	{
		string databaseFilePath;
		try
		{
			databaseFilePath = Path.Join(_folderSupplier.PersistencePath, "OptimiCaptureClient.db3");
		}
		catch (UnauthorizedAccessException)
		{
			// A machine-wide folder that the app may not even create holds no legacy database.
			return;
		}

		if (!File.Exists(databaseFilePath))
			return;

		// The flag only exists after a migration finished but its file could not be deleted, so
		// its presence means the data is already copied.
		var flagFilePath = databaseFilePath + ".lock";

		if (File.Exists(flagFilePath))
			try
			{
				// Delete errors are ignored, which leaves whatever remains to be retried on the
				// next run.
				File.Delete(databaseFilePath);
				File.Delete(flagFilePath);
			}
			catch
			{
				// skip..
			}
		else
			try
			{
				_logger.LogInformation(" ----- migrating legacy database -----");

				// The using block closes the read-only connection before CleanupDatabaseFile tries
				// to delete the file.
				using (var connection = new SQLiteConnection(databaseFilePath, SQLiteOpenFlags.ReadOnly, true))
				{
					// Each flag decides whether a table is read, so a database missing any of
					// these tables still migrates what it has.
					var databaseInfo = GetDatabaseInfo(connection);

					if (databaseInfo.DriverTableExists)
					{
						// If MigrateDrivers throws, FinishSessionAsync is not reached and the
						// outer catch logs the error.
						var session = await _driverRepo.BeginBulkOperationAsync();
						MigrateDrivers(connection, session);
						await session.FinishSessionAsync();
					}
					if (databaseInfo.PrinterTableExists)
					{
						var session = await _printerRepo.BeginBulkOperationAsync();
						MigratePrinters(connection, session, databaseInfo.PortTableExists);
						await session.FinishSessionAsync();
					}
				}

				ExecutePlatformSpecificMigration();
				// This is reached only when no step above threw, so a failed migration keeps the
				// database for a retry.
				CleanupDatabaseFile(databaseFilePath, flagFilePath);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to migrate legacy database file");
			}
	}

	private void ExecutePlatformSpecificMigration()
	{
	}

	/// <summary>
	/// Returns one row of three EXISTS results (0 or 1), mapped by column alias onto the boolean
	/// properties of LegacyDatabaseInfo.
	/// </summary>
	private static LegacyDatabaseInfo GetDatabaseInfo(SQLiteConnection connection)
	{
		return connection.FindWithQuery<LegacyDatabaseInfo>(
			"""
			SELECT
				EXISTS (
					SELECT 1 FROM sqlite_master
					WHERE type = 'table' AND name = 'PersistentPrinterDriver'
				) AS DriverTableExists,
				EXISTS (
					SELECT 1 FROM sqlite_master
					WHERE type = 'table' AND name = 'PersistentPrinterPort'
				) AS PortTableExists,
				EXISTS (
					SELECT 1 FROM sqlite_master
					WHERE type = 'table' AND name = 'PersistentPrinter'
				) AS PrinterTableExists
			"""
		);
	}

	private static void MigrateDrivers(SQLiteConnection connection, IDriverInstallSession session)
	{
		foreach (var driver in connection.Table<LegacyPrinterDriver>().Deferred())
		{
			// A malformed id makes Guid.Parse throw, which aborts the whole migration.
			var id = Guid.Parse(driver.Id);
			session.SaveDriver(new InstalledDriver(id, driver.Name, driver.DisplayName, driver.InfFileName));
		}
	}

	private static void MigratePrinters(SQLiteConnection connection, IPrinterInstallSession session, bool portTableExists)
	{
		string cmdText;

		// Without the port table, portName is selected as null so the same aggregate type can be
		// used.
		if (portTableExists)
		{
			// The inner join drops printers whose driver row is missing, while the left join keeps
			// printers that have no port.
			cmdText =
				"""
				select p.id, p.name, p.scope, p.manufacturer, p.address, p.directory, p.setAsDefault,
				    d.Id as driverId, d.name as driverName, port.Name as portName, p.isConfigured
				from PersistentPrinter p
				join PersistentPrinterDriver d on d.[index] = p.DriverId
				left join PersistentPrinterPort port on port.[index] = p.PortId
				""";
		}
		else
		{
			cmdText =
				"""
				select p.id, p.name, p.scope, p.manufacturer, p.address, p.directory, p.setAsDefault,
				    d.Id as driverId, d.name as driverName, null as portName
				from PersistentPrinter p
				join PersistentPrinterDriver d on d.[index] = p.DriverId
				""";
		}
		
		foreach (var aggregate in connection.CreateCommand(cmdText).ExecuteDeferredQuery<LegacyPrinterAggregate>())
		{
			// Rows without a name, driver id or driver name are skipped rather than failing the
			// migration.
			if (aggregate is not { Name: not null, DriverId: not null, DriverName: not null })
				continue;

			var serverInfo = new InstalledPrinterServerInfo
			{
				Id = aggregate.Id,
				SetAsDefault = aggregate.SetAsDefault,
				DestinationType = aggregate.Scope,
				Directory = aggregate.Directory,
				Manufacturer = aggregate.Manufacturer,
				Address = aggregate.Address,
				Name = GetSpoolerName(aggregate.Name)
			};
			// Public scope maps to the legacy follow-me type, now a virtual spooler; every other scope
			// was direct printing, now a network device.
			var printerType = aggregate.Scope == Scope.Public
				? InstalledPrinterType.VirtualSpooler
				: InstalledPrinterType.NetworkDevice;

			var localInfo = new InstalledPrinterLocalInfo(Guid.Parse(aggregate.DriverId), aggregate.DriverName, aggregate.PortName, aggregate.Name, printerType, aggregate.IsConfigured, null);
			// The saved printer is tied to the host part of CredentialManager.BaseUri.
			var installed = new InstalledPrinter(CredentialManager.BaseUri.Host, serverInfo, localInfo);
			session.SavePrinter(installed);
		}
	}

	/// <summary>
	/// Example: "ESMIO-C5503-zenmebex" becomes "ESMIO-C5503"; a name without the suffix is returned
	/// unchanged.
	/// </summary>
	private static string GetSpoolerName(string nameInOs)
	{
		// Check if nameInOs ends with "zenmebex" (case-insensitive) and remove it
		// nameInOs e.g. ESMIO-C5503-zenmebex
		string suffix = "zenmebex";
		// Example: "A--zenmebex" has length 11, giving a cutoff of 3. Both dashes are then
		// stripped, leaving "A". A name that is exactly "zenmebex" becomes an empty string.
		if (!nameInOs.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
			return nameInOs;

		// Find where the suffix starts
		int cutoffIndex = nameInOs.Length - suffix.Length;

		// Remove trailing spaces or dashes if present before "zenmebex"
		while (cutoffIndex > 0 && (nameInOs[cutoffIndex - 1] == '-' || nameInOs[cutoffIndex - 1] == ' '))
			cutoffIndex--;

		// Return the normalized name
		return nameInOs.Substring(0, cutoffIndex);
	}

	/// <summary>
	/// Deletes the migrated database, retrying once after forcing collection, and leaves the flag
	/// file if both attempts fail.
	/// </summary>
	private void CleanupDatabaseFile(string databaseFilePath, string flagFilePath)
	{
		try
		{
			File.Delete(databaseFilePath);
		}
		catch
		{
			// if failed, try forced close and then delete
			try
			{
				// As backup, use GC to collect SQLiteConnection instance of database connection context
				//** Normally SQLiteConnection will be closed when it's garbage collected
				GC.Collect();
				// Runs finalizers of unreferenced connection objects so their file handles are
				// released before the second delete.
				GC.WaitForPendingFinalizers();
				File.Delete(databaseFilePath);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to delete legacy database file; The file will be deleted during the next printer sync");
				// The empty file is only a marker. An exception here propagates to
				// ExecuteMigrationAsync, which logs it.
				File.Create(flagFilePath).Dispose();
			}
		}
	}
}
