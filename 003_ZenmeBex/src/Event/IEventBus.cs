namespace ZenmeBex.Event;

/// <summary>An event that the bus hands to the callbacks registered for its type.</summary>
public interface IEvent
{
}

public interface ICallback<in T> where T : IEvent
{
    void Callback(T eventObj);
}

public interface IEventBus
{
    void Event<T>(T eventObj) where T : IEvent;
}
