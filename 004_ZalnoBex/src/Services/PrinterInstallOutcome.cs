/*
 * Immutable result of a printer install, either the shared success value or a failure that carries
 * an error message.
 */
namespace ZalnoBex.Services;

internal readonly struct PrinterInstallOutcome
{
	public static PrinterInstallOutcome Success { get; } = new(true, null);

	public static PrinterInstallOutcome Failure(string errorMessage) => new(false, errorMessage);

	public bool IsSuccess { get; }
	public string? ErrorMessage { get; }

	private PrinterInstallOutcome(bool isSuccess, string? errorMessage)
	{
		IsSuccess = isSuccess;
		ErrorMessage = errorMessage;
	}
}
