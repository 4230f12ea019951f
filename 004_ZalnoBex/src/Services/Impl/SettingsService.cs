/*
 * Connects the settings page and its view model to the saved sync configuration and to the
 * scheduled tasks "DocumentDownloaderTask" and "UpdateTask". Settings flow from
 * ConfigManager.Config into the view model, and scan workflows are fetched from the server into
 * the view model's list. Saving writes the view model back through SaveConfigInner, with
 * RunOnStart set from whether the downloader is running at that moment. Every save first checks
 * that the chosen folder exists or can be created, and the event bus reports the failure or
 * success.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.JobSync.Core;
using ZenmeBex.JobSync.Core.Helpers;
using ZenmeBex.Sdk;
using ZenmeBex.Sdk.Exc;
using ZenmeBex.Sdk.Models;
using ZalnoBex.Event.Impl;
using ZalnoBex.ViewModels;
using ZalnoBex.Views;
using Environment = System.Environment;

namespace ZalnoBex.Services.Impl;

public class SettingsService : ISettingsService
{
	private readonly SettingsPage _settingsPage;
	private readonly SettingsViewModel _settingsViewModel;
	private readonly ZenmeBex.Event.IEventBus _eventBus;
	private readonly ILogger<SettingsService> _logger;
	private readonly ZenmeBex.Service.IScheduledService _scheduledService;

	public SettingsService(SettingsPage settingsPage, SettingsViewModel settingsViewModel, IEventBus eventBus, ILogger<SettingsService> logger, ZenmeBex.Service.IScheduledService scheduledService)
	{
		_settingsPage = settingsPage;
		_settingsViewModel = settingsViewModel;
		_eventBus = eventBus;
		_logger = logger;
		_scheduledService = scheduledService;
	}

	public void ForceUpdate()
	{
		// Setting the flag first makes Update start "UpdateTask".
		_settingsViewModel.Update = true;
		Update();
	}

	public Task InitSettingsPage()
	{
		// With no saved config only Folder is set, to the user's Documents folder; the other view
		// model fields keep their current values.
		var config = ConfigManager.Config;
		if (config is null)
		{
			_settingsViewModel.Folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			return Task.CompletedTask;
		}

		_settingsViewModel.Folder = config.DirectoryPath;
		_settingsViewModel.WorkflowPassword = config.Password;
		_settingsViewModel.SaveToXML = config.SaveMetadata;
		_settingsViewModel.DeleteAfterDownload = config.DeleteJobs;
		return Task.CompletedTask;
	}

	public async Task RefreshFlows()
	{
		_settingsViewModel.IsRefreshEnabled = false;
		_settingsPage.FocusRefreshButton();

		IList<ScanWorkflow>? result = null;
		try
		{
			using var client = new OptimiCaptureClient(CredentialManager.BaseUri, null);
			client.AuthenticationProvider = new AuthenticationProvider(client);
			result = await client.ScanWorkflows.ListAsync(_settingsViewModel.WorkflowPassword);
		}
		catch (ClientUnauthorizedException)
		{
			// After this, the list is still rebuilt below and holds only the "All" entry.
			_eventBus.Event(new ReloginDialogEvent());
		}
		catch (OAuth2Exception ex)
		{
			_logger.LogError(ex, "Error while getting access token.");
			_eventBus.Event(new ReloginDialogEvent());
			// This path leaves the workflow list and the refresh button state untouched.
			return; // Can't recover in place.
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error while getting flow list.");
		}

		var flows = _settingsViewModel.ScanWorkflows;
		flows.Clear();
		// The "All" entry with Id -1 is always first and stays selected unless a fetched workflow
		// matches the saved WorkflowId.
		var selectedFlow = new ScanWorkflow { Id = -1, Name = "All" };
		flows.Add(selectedFlow);

		if (result is not null)
		{
			// A missing config or WorkflowId becomes 0. For example, a saved id of 7 with fetched
			// ids 3 and 7 selects workflow 7. If several workflows share the id, the last one
			// wins.
			var workflowId = ConfigManager.Config?.WorkflowId ?? 0;
			foreach (var model in result)
			{
				flows.Add(model);
				if (model.Id == workflowId) selectedFlow = model;
			}
		}

		_settingsViewModel.SelectedScanWorkflow = selectedFlow;

		_settingsViewModel.IsRefreshEnabled = true;
		_settingsPage.FocusRefreshButton();
	}

	public void UpdateRunButton()
	{
		_settingsViewModel.StartDownloadingButton =
			_scheduledService.IsRunning("DocumentDownloaderTask")
				? "STOP DOWNLOADING"
				: "START DOWNLOADING";
	}

	public void SaveConfig()
	{
		if (!CreateConfigFolder())
		{
			_eventBus.Event(new SaveConfigFailedEvent());
			return;
		}

		SaveConfigInner(_scheduledService.IsRunning("DocumentDownloaderTask"));
		Update();
		_eventBus.Event(new SaveConfigSuccessEvent());
	}

	private void Update()
	{
		// A true flag starts "UpdateTask" and a false one stops it.
		if (_settingsViewModel.Update)
		{
			_scheduledService.Start("UpdateTask");
		}

		if (!_settingsViewModel.Update)
		{
			_scheduledService.StopAsync("UpdateTask"); // No need to block the caller on shutdown.
		}
	}

	private bool CreateConfigFolder()
	{
		string? configFolderPath = _settingsViewModel.Folder;
		// A null or empty folder counts as success, so the config is saved without creating
		// anything.
		return string.IsNullOrEmpty(configFolderPath) || PathUtils.TryCreateDir(configFolderPath);
	}

	private void SaveConfigInner(bool runOnStart)
	{
		// The "All" entry saves WorkflowId -1, and no selection saves null.
		ConfigManager.SaveConfig(new SyncConfiguration
		{
			DirectoryPath = _settingsViewModel.Folder,
			WorkflowId = _settingsViewModel.SelectedScanWorkflow?.Id,
			Password = _settingsViewModel.WorkflowPassword,
			SaveMetadata = _settingsViewModel.SaveToXML,
			DeleteJobs = _settingsViewModel.DeleteAfterDownload,
			RunOnStart = runOnStart,
		});
	}

	public async Task StartDownloading()
	{
		if (!CreateConfigFolder())
		{
			_eventBus.Event(new SaveConfigFailedEvent());
			return;
		}

		try
		{
			// Each call toggles the downloader: it starts it if stopped and stops it if running.
			if (!_scheduledService.IsRunning("DocumentDownloaderTask"))
			{
				_scheduledService.Start("DocumentDownloaderTask");
			}
			else
			{
				await _scheduledService.StopAsync("DocumentDownloaderTask");
			}
		}
		finally
		{
			// In finally, the config and the button label follow the state after the attempt even
			// if Start or StopAsync throws; the success event below runs only when nothing was
			// thrown.
			SaveConfigInner(_scheduledService.IsRunning("DocumentDownloaderTask"));
			UpdateRunButton();
		}

		_settingsViewModel.ResolveCanStartDownload();
		_eventBus.Event(new SaveConfigSuccessEvent());
	}
}
