/*
 * Single Update flag with value equality and hashing on that flag; ToString prints e.g.
 * UpdateStatus{Update=True}.
 */
namespace ZenmeBex.Model.Impl;

public class UpdateStatus
{
	public bool Update { get; set; }

	public override bool Equals(object? obj)
	{
		return obj is UpdateStatus status && Update == status.Update;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(Update);
	}

	public override string ToString()
	{
		return $"UpdateStatus{{Update={Update}}}";
	}
}
