using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZenmeBex.Event;

namespace ZalnoBex.Event.Impl;

/// <summary>
/// Hands each event to the callbacks registered for its type, in registration order. A callback
/// that throws is logged and does not stop the next one.
/// </summary>
public class EventBus : IEventBus
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<EventBus> _logger;

    public EventBus(IServiceProvider serviceProvider, ILogger<EventBus> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public void Event<T>(T eventObj) where T : IEvent
    {
        _logger.LogDebug("Event {Event}", typeof(T).Name);
        foreach (var callback in _serviceProvider.GetServices<ICallback<T>>())
        {
            try
            {
                callback.Callback(eventObj);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Callback {Callback} failed for {Event}", callback.GetType().Name, typeof(T).Name);
            }
        }
    }
}
