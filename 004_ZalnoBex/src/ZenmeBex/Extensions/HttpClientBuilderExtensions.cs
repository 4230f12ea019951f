using Microsoft.Extensions.DependencyInjection;
using Polly;

namespace ZenmeBex.Extensions;

public static class HttpClientBuilderExtensions
{
    /// <summary>
    /// Retries a request that failed with a network error, a 5xx or a 408 three times, waiting
    /// 2, 4 and 8 seconds.
    /// </summary>
    public static IHttpClientBuilder AddExponentialBackoffHttpErrorPolicy(this IHttpClientBuilder builder)
        => builder.AddTransientHttpErrorPolicy(policy =>
            policy.WaitAndRetryAsync(3, retry => TimeSpan.FromSeconds(Math.Pow(2, retry))));
}
