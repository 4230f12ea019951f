using System.Diagnostics.CodeAnalysis;

namespace ZenmeBex.PrinterManagement;

/// <summary>
/// Option defaults for an AirPrint device PPD, derived from a printer profile:
/// its finishings-default list and any overrides of PPD option defaults.
/// </summary>
public sealed class PpdDefaults
{
	[SetsRequiredMembers]
	public PpdDefaults(Dictionary<string, string> overrides, IReadOnlyCollection<int> finishings)
	{
		Overrides = overrides;
		Finishings = finishings;
	}

	/// <summary>
	/// A new instance on each read, so callers cannot share or alter a common one.
	/// </summary>
	public static PpdDefaults Empty => new([], []);

	/// <summary>
	/// PPD option defaults keyed by option name, e.g. "StapleLocation" → "Corner".
	/// Applied on top of the finishing defaults.
	/// </summary>
	public required Dictionary<string, string> Overrides { get; init; }

	/// <summary>
	/// The queue's <c>finishings-default</c> IPP enum list.
	/// </summary>
	public required IReadOnlyCollection<int> Finishings { get; init; }
}
