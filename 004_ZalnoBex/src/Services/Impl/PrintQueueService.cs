/*
 * Keeps at most one print queue window open through a static field and lock shared by all
 * instances. ShowPrintQueue brings an existing window to front or creates one, HidePrintQueue
 * closes it, and the Destroying handler clears the field when the window closes by other means.
 */
using ZenmeBex.Print;
using ZalnoBex.ViewModels;
using ZalnoBex.Views;

namespace ZalnoBex.Services.Impl;

internal sealed class PrintQueueService : IPrintQueueService
{
	private static Window? _window;
	private static readonly object _lockObj = new();

	private readonly IPrintQueueManager _printQueueManager;

	public PrintQueueService(IPrintQueueManager printQueueManager)
	{
		_printQueueManager = printQueueManager;
	}

	public void ShowPrintQueue()
	{
		lock (_lockObj)
		{
			if (_window != null)
			{
				Helpers.Platforms.ToFront(_window);
				return;
			}
			var window = App.CreateSecondaryWindow(new PrintQueuePage(new PrintQueueViewModel(_printQueueManager)));
			window.Destroying += OnWindowDestroying;
			_window = window;
			Application.Current!.OpenWindow(window);
		}
	}

	public void HidePrintQueue()
	{
		lock (_lockObj)
		{
			if (_window == null)
				return;
			Application.Current!.CloseWindow(_window);
			_window = null;
		}
	}

	private static void OnWindowDestroying(object? sender, EventArgs _)
	{
		lock (_lockObj)
		{
			// The sender check stops a late event from an earlier window from clearing a newer
			// one.
			if (sender == _window)
			{
				_window = null;
			}
		}
	}
}
