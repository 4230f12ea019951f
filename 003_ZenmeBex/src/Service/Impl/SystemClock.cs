/*
 * Implements IClock by reading the system clock, in local time and UTC, as DateTime and
 * DateTimeOffset.
 */
namespace ZenmeBex.Service.Impl;

public sealed class SystemClock : IClock
{
	public DateTime Now => DateTime.Now;
	public DateTime NowUtc => DateTime.UtcNow;
	public DateTimeOffset OffsetNow => DateTimeOffset.Now;
	public DateTimeOffset OffsetNowUtc => DateTimeOffset.UtcNow;
}
