/*
 * An event with no data; its type alone carries the meaning.
 */
using ZenmeBex.Event;

namespace ZalnoBex.Event.Impl;

public class TerminateAppEvent : IEvent
{
}
