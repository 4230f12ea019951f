/*
 * Base holder for a JSON string, which GetData parses with Newtonsoft.Json on request.
 */
namespace ZenmeBex.Model.Impl;

using Newtonsoft.Json;

public abstract class DestinationTokenHelper
{
	public string? Data { get; set; }

	public DestinationTokenHelper(string? data)
	{
		Data = data;
	}

	public T GetData<T>()
	{
		// Null or empty Data returns default(T) without parsing.
		return !string.IsNullOrEmpty(Data)
			? JsonConvert.DeserializeObject<T>(Data)!
			: default!;
	}

	public static void ClearData()
	{
	}

	public static void SaveData<T>(T dataObj)
	{
	}
}
