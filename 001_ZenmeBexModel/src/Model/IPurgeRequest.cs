/*
 * Declares a contract for a request with an optional, settable ticket path.
 */
namespace ZenmeBex.Model;

public interface IPurgeRequest
{
	string? PurgeTicketPath { get; set; }
}
