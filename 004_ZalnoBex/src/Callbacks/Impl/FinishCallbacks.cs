using Microsoft.Extensions.Logging;
using ZenmeBex.Event;
using ZenmeBex.Service;
using ZalnoBex.Services;

namespace ZalnoBex.Callbacks.Impl
{
    /// <summary>
    /// Stops every scheduled task and waits for each, so the app ends only after they finished.
    /// </summary>
    public class FinishScheduledServiceCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILogger<FinishScheduledServiceCallback<T>> _logger;
        private readonly IScheduledService _scheduledService;
        private readonly IEnumerable<IScheduledTask> _scheduledTasks;

        public FinishScheduledServiceCallback(ILogger<FinishScheduledServiceCallback<T>> logger, IScheduledService scheduledService, IEnumerable<IScheduledTask> scheduledTasks)
        {
            _logger = logger;
            _scheduledService = scheduledService;
            _scheduledTasks = scheduledTasks;
        }

        public void Callback(T eventObj)
        {
            foreach (var task in _scheduledTasks)
            {
                try
                {
                    // Off the UI thread, whose loop this wait holds, so the stop can complete.
                    Task.Run(() => _scheduledService.StopAsync(task.Key)).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to stop the scheduled task {TaskName}", task.Key);
                }
            }
        }
    }

    /// <summary>
    /// Finishes the document synchronisation and waits for it.
    /// </summary>
    public class FinishSyncManagerCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILifeCycleService _lifeCycleService;

        public FinishSyncManagerCallback(ILifeCycleService lifeCycleService)
        {
            _lifeCycleService = lifeCycleService;
        }

        public void Callback(T eventObj)
        {
            Task.Run(_lifeCycleService.FinishSyncManagerAsync).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Removes the tray icon when the app ends.
    /// </summary>
    public class FinishTrayCallback<T> : ICallback<T> where T : IEvent
    {
        private readonly ILifeCycleService _lifeCycleService;

        public FinishTrayCallback(ILifeCycleService lifeCycleService)
        {
            _lifeCycleService = lifeCycleService;
        }

        public void Callback(T eventObj)
        {
            _lifeCycleService.FinishTray();
        }
    }
}
