/*
 * Resolves services from the running application's container for code that cannot use constructor
 * injection. Current is read on each call. GetService returns null when the type is not
 * registered, and GetServices yields every registration for that type.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace ZalnoBex.Services;

/// <summary>
/// Helper class to provide Microsoft.Extensions.DependencyInjection.IServiceProvider service to the viewmodels.
/// https://stackoverflow.com/questions/76421479/net-maui-dependency-injection-property-injection-not-working-outside-viewmodel
/// </summary>
public static class ServiceProvider
{
	public static IServiceProvider Current => MauiWinUIApplication.Current.Services;

	public static TService? GetService<TService>() => Current.GetService<TService>();

	public static IEnumerable<TService> GetServices<TService>() => Current.GetServices<TService>();
}
