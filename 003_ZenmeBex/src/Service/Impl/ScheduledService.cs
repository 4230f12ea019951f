/*
 * Holds the registered scheduled tasks by key and starts, stops and queries them by name. Keys
 * must be unique, because Dictionary.Add throws on a duplicate. Start and StopAsync throw
 * KeyNotFoundException for an unknown name, while IsRunning returns false. Dispose stops every
 * task and blocks on each stop in turn.
 */
using Microsoft.Extensions.Logging;

namespace ZenmeBex.Service.Impl;

public class ScheduledService : IScheduledService, IDisposable
{
	private readonly IDictionary<string, IScheduledTask> _scheduledTasks;
	private readonly ILogger<ScheduledService> _logger;

	public ScheduledService(IEnumerable<IScheduledTask> scheduledTasks,
		ILogger<ScheduledService> logger)
	{
		_scheduledTasks = new Dictionary<string, IScheduledTask>();
		_logger = logger;
		
		foreach (var scheduledTask in scheduledTasks)
		{
			_scheduledTasks.Add(scheduledTask.Key, scheduledTask);
			_logger.LogDebug("Task {TaskName} registered.", scheduledTask.Key);
		}
	}

	public void Dispose()
	{
		foreach (var (_, task) in _scheduledTasks)
		{
			task.StopAsync().Wait();
		}
	}

	public bool IsRunning(string scheduledTaskName)
	{
		return _scheduledTasks.ContainsKey(scheduledTaskName) && _scheduledTasks[scheduledTaskName].IsRunning;
	}

	public void Start(string scheduledTaskName)
	{
		_scheduledTasks[scheduledTaskName].Start();
		_logger.LogDebug("Task {TaskName} started.", scheduledTaskName);
	}

	public async Task StopAsync(string scheduledTaskName)
	{
		await _scheduledTasks[scheduledTaskName].StopAsync();
		_logger.LogDebug("Task {TaskName} stopped.", scheduledTaskName);
	}
}
