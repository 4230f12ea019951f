/*
 * Declares a contract for objects that carry a readable and writable name.
 */
namespace ZenmeBex.Model;

public interface IForceEvent
{
	string Name { get; set; }
}
