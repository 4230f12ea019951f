/*
 * Supplies the app's folder paths: cache under the per-user local AppData, data and settings under
 * the roaming AppData, a fixed ProgramData path for IPP data files, and a Resources folder beside
 * the executable. The base paths are built on first use and cached in static fields that all
 * instances share.
 */
using System;
using System.IO;
using ZenmeBex.Service;

namespace ZalnoBex.Services.Supplier;

internal sealed class AppFolderSupplier : IAppFolderSupplier
{
	private static readonly string _resourcePath = Path.Join(AppContext.BaseDirectory, "Resources");

	private static string? _cacheDirectoryPath;
	private static string? _dataDirectoryPath;
	private static string? _settingsDirectoryPath;
	/// <summary>
	/// Each of these reads calls Ensure again, so a folder deleted while the app runs is created
	/// again on the next access.
	/// </summary>
	public string LpdPath => Ensure(Path.Join(GetCacheDirectory(), "lpd-jobs"));
	public string IppJobsPath => Ensure(Path.Join(GetCacheDirectory(), "ipp-jobs"));
	public string IppDataFilesPath => Ensure(Path.Join("C:/ProgramData/ZenmeBex/ZalnoBex/persistence", "ipp-data-files"));
	public string StashPath => Ensure(Path.Join(GetCacheDirectory(), "stash-v2"));
	public string DirectPrintCachePath => Ensure(Path.Join(GetCacheDirectory(), "print-cache"));
	public string ClientLogsPath => Ensure(Path.Join(GetCacheDirectory(), "MetroLogs"));
	public string DataDirectory => Ensure(GetDataDirectory());
	public string CacheDirectory => Ensure(GetCacheDirectory());
	/// <summary>
	/// Unlike the others, the settings and resource paths are returned without being created.
	/// </summary>
	public string SettingsDirectory => GetSettingsDirectory();
	public string ResourcePath => _resourcePath;

	private static string Ensure(string folder)
	{
		// This does nothing if the folder exists, and it also creates any missing parent folders.
		Directory.CreateDirectory(folder);
		return folder;
	}

	private static string GetCacheDirectory()
	{
		// Built on the first call and reused after that, so a change to the environment later on
		// does not move the folder.
		_cacheDirectoryPath ??=
			Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenmeBex\\A0A39C0F-52D0-4016-ABF1-655562ECA60F\\Cache");
		return _cacheDirectoryPath;
	}

	private static string GetDataDirectory()
	{
		_dataDirectoryPath ??=
			Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenmeBex\\A0A39C0F-52D0-4016-ABF1-655562ECA60F\\Data");
		return _dataDirectoryPath;
	}

	private static string GetSettingsDirectory()
	{
		_settingsDirectoryPath ??=
			Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenmeBex\\A0A39C0F-52D0-4016-ABF1-655562ECA60F\\Settings");
		return _settingsDirectoryPath;
	}
}
