/*
 * Scheduled task that raises UpdateEvent(false) on the event bus at start and then every 69
 * minutes.
 */
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;

namespace ZenmeBex.Service.Impl;

public class UpdateTask : ScheduledTask
{
	public const string KEY = "UpdateTask";

	public UpdateTask(IEventBus eventBus) : base(() =>
	{
		eventBus.Event(new UpdateEvent(false));
	}, TimeSpan.FromMinutes(69), nameof(UpdateTask), runImmediately:true)
	{
	}
}
