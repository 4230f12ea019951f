using ZenmeBex.Print.Lpd;

namespace ZenmeBex.Service;

/// <summary>The LPD server of the local print server.</summary>
public interface ILpdService
{
	void Start();

	void Stop();
}

/// <summary>The IPP server of the local print server, for the driverless printers.</summary>
public interface IIppService
{
	void Start();

	void Stop();
}

public interface ILpdConfigurationSupplier
{
	LpdConfiguration GetLpdConfiguration();
}
