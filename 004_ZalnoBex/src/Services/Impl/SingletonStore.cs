using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using ZenmeBex.Model.Impl;

namespace ZalnoBex.Services.Impl;

/// <inheritdoc />
public class SingletonStore<T> : ISingletonStore<T> where T : new()
{
    /// <summary>
    /// A single preference slot per T, keyed by the full type name; the key function ignores its
    /// argument.
    /// </summary>
    private readonly IPreferences _preferences;
    private readonly Func<T, string> _keyFunction;
    private readonly T _defaultT;
    private T? _current;

    public SingletonStore(IPreferences preferences)
    {
        _preferences = preferences;
        _keyFunction = _ => typeof(T).FullName!;
        _defaultT = new T();
    }

    /// <inheritdoc />
    public Task Accept(T? t)
    {
        // Null is ignored, and an object equal to the cached one is not written again. With
        // reference equality, a changed copy from Get() always counts as different.
        if (t is not null && !t.Equals(_current))
        {
            var s = JsonSerializer.Serialize(t);
            _preferences.Set(_keyFunction.Invoke(t), s);
            _current = t;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public T Get()
    {
        // A cached value is returned as a JSON round-trip copy, so callers cannot change the
        // cache.
        if (_current is not null)
        {
            // return a new instance to prevent outside changes
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(_current))!;
        }

        // The first read fills the cache from the preferences (a new T when the value is empty or
        // missing) and also returns a copy.
        var json = _preferences.Get(_keyFunction(_defaultT), string.Empty);

        _current = string.IsNullOrEmpty(json)
            ? new T()
            : JsonSerializer.Deserialize<T>(json)!;

        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(_current))!;
    }
}

/// <summary>
/// Contains extensions for <see cref="ISingletonStore{T}" />.
/// </summary>
public static class SingletonStoreExtensions
{
    /// <summary>
    /// Updates the persisted email address from the provided store.
    /// </summary>
    /// <param name="store">The <see cref="ISingletonStore{T}" /> representing the email address store.</param>
    /// <param name="email">The new email address.</param>
    /// <returns>An awaitable <see cref="Task" />.</returns>
    public static Task UpdateAsync(this ISingletonStore<EmailDTO> store,
        string email)
    {
        // Get() returns a copy, so the change only takes effect through Accept.
        var emailDto = store.Get();
        emailDto.Email = email;
        return store.Accept(emailDto);
    }
}
