/*
 * Email holder with value equality: instances with the same Email, both null included, compare
 * equal and hash alike.
 */
namespace ZenmeBex.Model.Impl;

public class EmailDTO
{
	public string? Email { get; set; }

	public override bool Equals(object? obj)
	{
		return obj is EmailDTO other && Email == other.Email;
	}

	public override int GetHashCode()
	{
		return HashCode.Combine(Email);
	}

	public override string ToString()
	{
		return "EmailDTO{" + "Email=" + Email + '}';
	}
}
