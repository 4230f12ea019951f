/*
 * Runs an action on a PeriodicTimer, optionally once before the first tick. Start begins the loop
 * with a new token source, and StopAsync cancels it so a later Start can begin again on the same
 * timer.
 */
namespace ZenmeBex.Service.Impl;

public class ScheduledTask : IScheduledTask
{
	private Task? _task;
	private Thread? _thread;
	private readonly Action _action;
	private readonly PeriodicTimer _timer;
	private readonly bool _runImmediately;
	private CancellationTokenSource? _cts;

	public bool IsRunning => _task != null;
	public string Key { get; }

	public ScheduledTask(Action action, TimeSpan period, string key, bool runImmediately = false)
	{
		_action = action;
		Key = key;
		_timer = new PeriodicTimer(period);
		_runImmediately = runImmediately;
	}

	public void Start()
	{
		// A second Start while a loop exists does nothing.
		if (_task != null) return;
		_cts = new CancellationTokenSource();
		_task = DoWorkAsync(_cts.Token);
	}

	private async Task DoWorkAsync(CancellationToken cancellationToken)
	{
		try
		{
			if (_runImmediately) _action();

			// Cancelling makes this wait throw OperationCanceledException, which is caught so the
			// loop ends quietly.
			while (await _timer.WaitForNextTickAsync(cancellationToken))
			{
				_thread = Thread.CurrentThread;
				_action();
			}
		}
		catch (OperationCanceledException)
		{
		}
	}

	public async Task StopAsync()
	{
		if (_task == null) return;
		// Only signals cancellation and does not wait for the loop to finish.
		_cts!.Cancel();
		_task = null;
		_cts.Dispose();
	}
}
