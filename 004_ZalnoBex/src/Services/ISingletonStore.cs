/*
 * Stores a single value of T, read synchronously and handed in asynchronously.
 */
namespace ZalnoBex.Services;

public interface ISingletonStore<T>
{
    T Get();
    Task Accept(T t);
}
