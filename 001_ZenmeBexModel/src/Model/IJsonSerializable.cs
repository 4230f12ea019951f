namespace ZenmeBex.Model;

using System.Text.Json.Serialization.Metadata;

/// <summary>
/// A type that carries its own source-generated JSON metadata.
/// </summary>
public interface IJsonSerializable<T> where T : IJsonSerializable<T>
{
	static abstract JsonTypeInfo<T> TypeInfo { get; }
}
