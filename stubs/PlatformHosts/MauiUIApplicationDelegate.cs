// Stand-in for Microsoft.Maui.MauiUIApplicationDelegate (iOS / Mac Catalyst): when launched it builds the app
// through CreateMauiApp, becomes the platform application and hands over to the host, which creates the
// Application and its first window.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using PlatformHosts;

namespace Microsoft.Maui;

public abstract class MauiUIApplicationDelegate : IPlatformApplication
{
    private IServiceProvider? _services;
    private IApplication? _application;

    public IServiceProvider Services => _services ?? throw new InvalidOperationException("The app has not been launched yet.");

    public IApplication Application => _application ?? throw new InvalidOperationException("The app has not been launched yet.");

    protected abstract MauiApp CreateMauiApp();

    internal void FinishedLaunching(MainLoop loop, string[] args)
    {
        _services = CreateMauiApp().Services;
        IPlatformApplication.Current = this;
        _application = _services.GetRequiredService<IApplication>();
        new HostApplication(loop, _services).Launch(_application, args);
    }
}
