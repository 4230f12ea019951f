/*
 * Runs the platform tray and bring-to-front actions on the main thread, calling them directly when
 * already there and otherwise marshalling them with MainThread.InvokeOnMainThreadAsync.
 */
using Microsoft.Maui.ApplicationModel;
using ZalnoBex.Helpers;
using System.Threading.Tasks;

#pragma warning disable CA1822 // Mark members as static
namespace ZalnoBex.Services.Impl;

public sealed class WindowService : IWindowService
{
	public Task ToTrayAsync()
	{
		if (MainThread.IsMainThread)
		{
			return Platforms.ToTrayAsync();
		}

		return MainThread.InvokeOnMainThreadAsync(Platforms.ToTrayAsync);
	}

	public Task ToFrontAsync()
	{
		if (MainThread.IsMainThread)
		{
			Platforms.ToFront();
			return Task.CompletedTask;
		}

		return MainThread.InvokeOnMainThreadAsync(Platforms.ToFront);
	}
}
