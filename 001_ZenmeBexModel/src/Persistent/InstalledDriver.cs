/*
 * Driver record with a Guid Id, two names and an optional INF file name. The parameterless
 * constructor needs an initializer that sets Id, Name and DisplayName. The other two constructors
 * fill these fields directly, one from separate values and one by copying an SDK Driver.
 */
namespace ZenmeBex.Model.Persistent;

using System.Diagnostics.CodeAnalysis;
using ZenmeBex.Sdk.Models;

public sealed class InstalledDriver
{
	public required Guid Id { get; set; }
	public required string Name { get; set; }
	public required string DisplayName { get; set; }
	public string? InfFileName { get; set; }

	public InstalledDriver()
	{
	}

	[SetsRequiredMembers]
	public InstalledDriver(Guid id, string name, string displayName, string? infFileName)
	{
		Id = id;
		Name = name;
		DisplayName = displayName;
		InfFileName = infFileName;
	}

	[SetsRequiredMembers]
	public InstalledDriver(Driver driver)
	{
		Id = driver.Id;
		Name = driver.Name;
		DisplayName = driver.DisplayName;
		InfFileName = driver.InfFileName;
	}
}
