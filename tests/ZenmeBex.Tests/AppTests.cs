using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ZalnoBex.Event.Impl;
using ZenmeBex.Event;

namespace ZenmeBex.Tests;

public class EventBusTests
{
    private sealed class Throwing : ICallback<EndEvent>
    {
        public void Callback(EndEvent eventObj) => throw new InvalidOperationException("first callback fails");
    }

    private sealed class Recording(List<string> calls) : ICallback<EndEvent>
    {
        public void Callback(EndEvent eventObj) => calls.Add("second");
    }

    [Fact]
    public void ACallbackThatThrowsDoesNotStopTheNext()
    {
        var calls = new List<string>();
        using var services = new ServiceCollection()
            .AddTransient<ICallback<EndEvent>, Throwing>()
            .AddTransient<ICallback<EndEvent>>(_ => new Recording(calls))
            .BuildServiceProvider();

        new EventBus(services, NullLogger<EventBus>.Instance).Event(new EndEvent());

        Assert.Equal(["second"], calls);
    }
}
