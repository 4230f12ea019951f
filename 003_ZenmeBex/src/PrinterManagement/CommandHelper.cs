using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ZenmeBex.PrinterManagement;

/// <summary>
/// Thrown when an external command exits unsuccessfully. The message carries
/// the command's standard error.
/// </summary>
public sealed class CommandExecutionException : Exception
{
	public CommandExecutionException(string message) : base(message)
	{
	}
}

/// <summary>
/// Wraps the macOS lpadmin and ipp2ppd tools.
/// </summary>
[SupportedOSPlatform("MacOS")]
public static class CommandHelper
{
	public const string LPAdminPath = "/usr/sbin/lpadmin";

	public const string IppDriverName = "everywhere";

	public const string Ipp2PpdPath = "/System/Library/Printers/Libraries/ipp2ppd";

	public const string AirPrintPpdTemplatePath =
		"/System/Library/Frameworks/ApplicationServices.framework/Versions/A/" +
		"Frameworks/PrintCore.framework/Versions/A/Resources/AirPrint.ppd";

	/// <summary>
	/// Runs a command without a shell.
	/// Fails if the process does not return zero.
	/// </summary>
	public static async Task ExecuteCommandCheckedAsync(string fileName,
		CancellationToken cancellationToken,
		params IEnumerable<string> arguments)
	{
		using var process = new System.Diagnostics.Process();
		// Arguments go through the argument list without a shell, so spaces and quotes in names
		// reach the tool unchanged.
		process.StartInfo = new System.Diagnostics.ProcessStartInfo(fileName, arguments)
		{
			WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
			CreateNoWindow = true,
			RedirectStandardOutput = false,
			RedirectStandardError = true,
			UseShellExecute = false,
		};

		if (!process.Start())
			throw new CommandExecutionException("Failed to start process");

		// Read stderr while waiting so a verbose failing command cannot fill
		// the pipe buffer and stall both us and the child.
		var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
		// On cancellation the child is killed and OperationCanceledException propagates; no exit
		// code is checked.
		await WaitForExitOrKillAsync(process, cancellationToken).ConfigureAwait(false);

		var error = await errorTask.ConfigureAwait(false);
		if (process.ExitCode == 0)
			return;

		// A failure message is stderr trimmed, or the exit code when stderr is empty.
		throw new CommandExecutionException(
			!string.IsNullOrEmpty(error) ? error.Trim() : $"The command exited with code {process.ExitCode}");
	}

	/// <summary>
	/// Waits for exit. If cancelled, kills the whole process tree and rethrows the cancellation.
	/// </summary>
	internal static async Task WaitForExitOrKillAsync(System.Diagnostics.Process process,
		CancellationToken cancellationToken)
	{
		try
		{
			await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			try
			{
				// Errors while killing are ignored, since the process may exit between the check
				// and the kill.
				if (!process.HasExited)
					process.Kill(entireProcessTree: true);
			}
			catch
			{
			}

			throw;
		}
	}

	/// <summary>
	/// Variant that returns the exit code instead of checking it.
	/// </summary>
	public static async Task<int> ExecuteCommandAsync(string fileName,
		CancellationToken cancellationToken,
		params string[] arguments)
	{
		// Output is not redirected, so the child shares this process's console streams.
		using var process = new System.Diagnostics.Process
		{
			StartInfo = new System.Diagnostics.ProcessStartInfo(fileName, arguments)
			{
				WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
				CreateNoWindow = true,
				RedirectStandardOutput = false,
				RedirectStandardError = false,
				UseShellExecute = false,
			}
		};
		if (!process.Start())
		{
			// Start failure here throws ServiceException, not CommandExecutionException.
			throw new Service.Exc.ServiceException("Failed to start process");
		}

		await WaitForExitOrKillAsync(process, cancellationToken);
		return process.ExitCode;
	}

	/// <summary>
	/// None of these lpadmin wrappers can be cancelled.
	/// </summary>
	public static Task ExecuteInstallLpdPrinterCommandAsync(string printerUri,
		string printerName, string displayName, string driverPath)
	{
		return ExecuteCommandCheckedAsync(LPAdminPath, default,
		[
			"-p", printerName,          // printer name
			"-D", displayName,          // display name
			"-E",                       // enable and accept jobs
			"-v", printerUri,           // printer URI
			"-P", driverPath,           // ppd path
			"-o", "printer-is-shared=false"
		]);
	}

	public static Task ExecuteInstallIppPrinterCommandAsync(string printerUri,
		string printerName, string displayName, string? ppdPath = null)
	{
		// Prefer a device PPD. The IPP driver (-m everywhere) is only a fallback.
		string driverOption = ppdPath != null ? "-P" : "-m";
		string driverValue = ppdPath ?? IppDriverName;
		return ExecuteCommandCheckedAsync(LPAdminPath, default,
		[
			"-p", printerName,          // printer name
			"-D", displayName,          // display name
			"-E",                       // enable and accept jobs
			"-v", printerUri,           // printer URI
			driverOption, driverValue,  // ppd path, or IPP driver
			"-o", "printer-is-shared=false"
		]);
	}

	/// <summary>
	/// Makes the printer the system default.
	/// </summary>
	public static Task ExecuteDefaultPrinterCommandAsync(string printerName)
	{
		return ExecuteCommandCheckedAsync(LPAdminPath, default,
			["-d", printerName]);
	}

	/// <summary>
	/// Removes the printer.
	/// </summary>
	public static Task ExecuteDeletePrinterCommandAsync(string printerName)
	{
		return ExecuteCommandCheckedAsync(LPAdminPath, default,
			["-x", printerName]);
	}

	/// <summary>
	/// Generates a PPD for the printer at <paramref name="printerUri" /> with
	/// option defaults from a printer profile.
	/// </summary>
	public static async Task<string> GenerateAirPrintPpdAsync(string printerUri,
		PpdDefaults defaults,
		CancellationToken cancellationToken = default)
	{
		// AirPrint's own template keeps every other option at the generator's
		// value.
		using var process = new System.Diagnostics.Process();
		process.StartInfo = new System.Diagnostics.ProcessStartInfo(Ipp2PpdPath,
			[printerUri, AirPrintPpdTemplatePath])
		{
			WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
		};
		if (!process.Start())
			throw new CommandExecutionException("Failed to start ipp2ppd");

		// Drain both pipes concurrently while waiting for exit.
		var ppdTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
		var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
		await WaitForExitOrKillAsync(process, cancellationToken).ConfigureAwait(false);

		var ppd = await ppdTask.ConfigureAwait(false);
		var error = await errorTask.ConfigureAwait(false);
		// A zero exit code is not enough; output must also begin with the PPD header, otherwise it
		// is rejected as a failure.
		if (process.ExitCode != 0 ||
			!ppd.StartsWith("*PPD-Adobe:", StringComparison.Ordinal))
		{
			throw new CommandExecutionException(
				!string.IsNullOrEmpty(error) ? error.Trim() :
				$"ipp2ppd exited with code {process.ExitCode}");
		}

		ppd = AirPrintPpd.ApplyDefaults(ppd, defaults);

		// A unique temp file, not a fixed one.
		var ppdPath = Path.Join(Path.GetTempPath(),
			$"{Guid.NewGuid():N}.ppd");
		// The caller owns the returned file and must delete it. On a write failure it is removed
		// here before rethrowing.
		try
		{
			await File.WriteAllTextAsync(ppdPath, ppd, cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			try
			{
				File.Delete(ppdPath);
			}
			catch
			{
			}

			throw;
		}

		return ppdPath;
	}
}
