namespace ZenmeBex.PrintServer;

/// <summary>The local print server that the installed printers point at.</summary>
public interface IPrintServer
{
	void StartListening();

	void StopListening();
}
