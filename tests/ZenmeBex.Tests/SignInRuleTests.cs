/*
 * Checks the app's sign-in rules against a local HTTPS server, SignInCloud, that plays two data
 * centres on one port and tells them apart by the Host header. SignInRuleTests builds the app's
 * sign-in services in a ServiceCollection. SignInUser, SignInRouter and SignInDevice take the
 * place of dialogs, navigation and the device id, and SignInEventRecorder collects every published
 * event into one SignInEvents list. Each test queues the codes the user will type and starts a
 * sign-in. It then compares the server's request log, the popups and alerts, the recorded events
 * and the credentials saved by CredentialManager. The fixture is shared by the class, so each
 * test's constructor clears its request log.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using CommunityToolkit.Maui.Views;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using ZalnoBex.Callbacks.Impl;
using ZalnoBex.Event.Impl;
using ZalnoBex.Helpers;
using ZalnoBex.Helpers.Impl;
using ZalnoBex.Services;
using ZalnoBex.Services.Impl;
using ZalnoBex.ViewModels;
using ZenmeBex.ConfigSections;
using ZenmeBex.Event;
using ZenmeBex.Event.Impl;
using ZenmeBex.JobSync.Core;
using ZenmeBex.Model.Impl;
using ZenmeBex.Sdk.Models;

namespace ZenmeBex.Tests;

/// <summary>
/// A cloud of two data centres, <see cref="First"/> and <see cref="Second"/> (one HTTPS port; the setup's
/// certificate names both hosts), that answers the sign-in routes as the cloud stand-in does: anna is known
/// at both, ben only at the second; the code is <see cref="Code"/>; the printer list answers 401.
/// </summary>
public sealed class SignInCloud : IAsyncLifetime
{
    /// <summary>
    /// The only code the token route accepts for email_code grants; email-auth also reports its
    /// length.
    /// </summary>
    public const string Code = "246810";
    /// <summary>
    /// Maps each email to the data centres that know it, 0 for First and 1 for Second; any other
    /// email is unknown everywhere.
    /// </summary>
    private static readonly Dictionary<string, int[]> Users = new() { ["anna@zenmebex.test"] = [0, 1], ["ben@zenmebex.test"] = [1] };
    private WebApplication? _app;

    public int Port { get; private set; }
    /// <summary>
    /// Both names reach the same Kestrel listener; only the Host header differs, and Knows relies
    /// on that.
    /// </summary>
    public string First => $"localhost:{Port}";
    public string Second => $"127.0.0.1:{Port}";

    /// <summary>"host route user" of each request, in order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    private bool Knows(HttpRequest request, string user)
        => Users.TryGetValue(user, out var at) && at.Any(i => request.Host.Value == (i == 0 ? First : Second));

    public async Task InitializeAsync()
    {
        // Loaded once and reused for every port tried.
        var certificate = X509Certificate2.CreateFromPemFile("/var/lib/zenmebex/cloud-stand-in/cert.pem", "/var/lib/zenmebex/cloud-stand-in/key.pem");
        // Tries ports from 5700 upward until Kestrel starts; a bind failure surfaces as an
        // IOException, and once Port reaches 5799 the filter no longer catches it, so the
        // exception ends the loop.
        for (Port = 5700; ; Port++)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(Port, l => l.UseHttps(certificate)));
            _app = builder.Build();
            // Logs the request, then answers only whether the user exists at this host, the code
            // length and an auth id.
            _app.MapPost("/api/oauth2/email-auth", (HttpRequest request, EmailAuthRequest body) =>
            {
                Requests.Enqueue($"{request.Host} email-auth {body.Email}");
                return Results.Json(new { userExists = Knows(request, body.Email), length = Code.Length, authId = "a" });
            });
            _app.MapPost("/oauth2/token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                // External grants name the user in the token field, other grants in email, so both
                // are logged and checked alike.
                var user = form["grant_type"] == "external" ? form["token"].ToString() : form["email"].ToString();
                Requests.Enqueue($"{request.Host} token {user}");
                // An unknown user is refused with user_unknown and status 400 before any code is
                // checked.
                if (!Knows(request, user))
                    return Results.Json(new { error = "user_unknown", error_description = $"{user} is not known here" }, statusCode: 400);
                // Only email_code grants check the code, so an external grant by a known user
                // always gets a token.
                if (form["grant_type"] == "email_code" && form["code"] != Code)
                    return Results.Json(new { error = "invalid_code", error_description = "The code is not the one sent" }, statusCode: 400);
                // The access token is "token-" followed by the user, which the tests compare
                // against.
                return Results.Json(new { access_token = "token-" + user, token_type = "Bearer", expires_in = 3600 });
            });
            // Every printer-list request is logged and refused with 401.
            _app.MapGet("/api/printers", (HttpRequest request) =>
            {
                Requests.Enqueue($"{request.Host} printers");
                return Results.StatusCode(401);
            });
            try
            {
                await _app.StartAsync();
                // Success leaves _app as the running server for DisposeAsync.
                return;
            }
            catch (IOException) when (Port < 5799)
            {
                // The failed app is disposed before the next port gets a fresh builder.
                await _app.DisposeAsync();
            }
        }
    }

    public async Task DisposeAsync()
    {
        // _app stays null if InitializeAsync never built an app.
        if (_app is not null)
            await _app.DisposeAsync();
    }
}

/// <summary>The user at the code popup: types the next code of <see cref="Codes"/> and submits it, or cancels (null).</summary>
internal sealed class SignInUser : IDialogService
{
    /// <summary>
    /// A window with an inert handler gives popups a page to open on without a real screen.
    /// </summary>
    private readonly Window _window = new(new ContentPage()) { Handler = new SignInWindowHandler() };

    public Queue<string?> Codes { get; } = new();
    public int Popups { get; private set; }
    public List<string> Alerts { get; } = [];

    /// <summary>
    /// Opens the popup, then answers it at once through its CodeViewModel before returning the
    /// popup's task. Each call consumes one queued entry, and Dequeue throws if too few were
    /// queued.
    /// </summary>
    public Task<object> ShowPopupAsync(Popup popup, CancellationToken cancellationToken = default)
    {
        Popups++;
        var shown = _window.Page!.ShowPopupAsync(popup, cancellationToken);
        // The popup's BindingContext must be a CodeViewModel, or the cast throws.
        var codeViewModel = (CodeViewModel)popup.BindingContext;
        // A queued string is typed and submitted; a queued null cancels the popup.
        if (Codes.Dequeue() is { } code)
        {
            codeViewModel.Code = code;
            codeViewModel.SubmitCommand.Execute(null);
        }
        else
        {
            codeViewModel.CancelCommand.Execute(null);
        }

        return shown!;
    }

    public Task ShowAlertAsync(string title, string message, string buttonText)
    {
        Alerts.Add(message);
        // A sign-in that keeps alerting is stopped here rather than left to loop.
        return Alerts.Count > 3 ? throw new InvalidOperationException("Alerts: " + string.Join(" | ", Alerts)) : Task.CompletedTask;
    }
}

/// <summary>A window with nothing on screen, where popups open and close.</summary>
internal sealed class SignInWindowHandler : IElementHandler
{
    /// <summary>
    /// There is no platform view; the handler keeps what MAUI assigns to it, and every other call
    /// does nothing.
    /// </summary>
    public object? PlatformView => null;
    public IElement? VirtualView { get; private set; }
    public IMauiContext? MauiContext { get; private set; }
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) { }
    public void DisconnectHandler() { }
}

/// <summary>Every thread's dispatcher runs the work at once.</summary>
internal sealed class SignInDispatcher : IDispatcherProvider, IDispatcher
{
    /// <summary>
    /// Every thread gets this same instance; delayed dispatch and timers throw, so any path that
    /// needs them fails the test.
    /// </summary>
    public IDispatcher GetForCurrentThread() => this;
    public bool IsDispatchRequired => false;
    public bool Dispatch(Action action) { action(); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) => throw new NotSupportedException();
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
}

/// <summary>
/// Registered as a singleton, so one list per service provider holds every recorded event.
/// </summary>
internal sealed class SignInEvents : List<IEvent>;

/// <summary>
/// Registered for the open generic ICallback&lt;&gt;, so it can be resolved for any event type; it
/// locks on the shared list before adding.
/// </summary>
internal sealed class SignInEventRecorder<T>(SignInEvents events) : ICallback<T> where T : IEvent
{
    public void Callback(T t)
    {
        lock (events) events.Add(t);
    }
}

/// <summary>
/// Records plain route strings; the typed routing overloads throw, so a test that reaches them
/// fails.
/// </summary>
internal sealed class SignInRouter : IRouterService
{
    public List<string> Routes { get; } = [];
    public Task Route(string routeUrl) { Routes.Add(routeUrl); return Task.CompletedTask; }
    public Task Route<T>() where T : ContentPage => throw new NotSupportedException();
    public Task Route<T>(IDictionary<string, object> parameters) where T : ContentPage => throw new NotSupportedException();
    public Task ChangeLocation<T>() where T : ContentPage => throw new NotSupportedException();
    public Task ChangeLocation<T>(IDictionary<string, object> parameters) where T : ContentPage => throw new NotSupportedException();
}

/// <summary>
/// One instance serves as the logger for every category, so Count totals errors from all of them.
/// </summary>
internal sealed class SignInErrorCount : ILoggerProvider, ILogger
{
    public int Count { get; private set; }
    public ILogger CreateLogger(string categoryName) => this;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // Only Error and Critical entries are counted.
        if (logLevel >= LogLevel.Error)
            Count++;
    }
    public void Dispose() { }
}

internal sealed class SignInDevice : IDeviceIdentityProvider
{
    public string GetDeviceIdentifier() => "sign-in-test-device";
}

public sealed class SignInRuleTests : IClassFixture<SignInCloud>, IDisposable
{
    private readonly SignInCloud _cloud;
    private readonly TestFolders _folders = new();
    private readonly SignInUser _user = new();
    private readonly SignInRouter _router = new();
    private readonly Microsoft.Extensions.DependencyInjection.ServiceProvider _services;

    /// <summary>
    /// xUnit builds a new instance per test, so folders, user, router and services are fresh each
    /// time while the cloud is shared.
    /// </summary>
    public SignInRuleTests(SignInCloud cloud)
    {
        _cloud = cloud;
        _cloud.Requests.Clear();
        // CredentialManager is static and is pointed at this test's data directory before any
        // service touches credentials.
        CredentialManager.Init(_folders.DataDirectory);
        // The sign-in's classes as MauiProgram registers them; the user, the device and the router are fakes.
        _services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IPreferences, CustomPreferences>()
            .AddSingleton<ZenmeBex.Service.IAppFolderSupplier>(_folders)
            .AddSingleton<ISingletonStore<EmailDTO>, SingletonStore<EmailDTO>>()
            .AddTransient<IEventBus, EventBus>()
            .AddSingleton<CodeViewModel>()
            .AddTransient<ICodeService, CodeService>()
            .AddSingleton<ILoginService, ServerDetectionLoginService>()
            .AddTransient<IExternalAuthDiscoveryClient, ExternalAuthDiscoveryClient>()
            .AddTransient<ICallback<SubmitCodeEvent>, SubmitCodeEventCallback<SubmitCodeEvent>>()
            .AddTransient<ICallback<CancelCodeEvent>, CancelCodeViewCallback<CancelCodeEvent>>()
            .AddTransient<ICallback<ReloginDialogEvent>, RouteCallback<ReloginDialogEvent>>()
            .AddSingleton<IDialogService>(_user)
            .AddSingleton<IRouterService>(_router)
            .AddSingleton<IDeviceIdentityProvider, SignInDevice>()
            .AddSingleton<SignInEvents>()
            .AddTransient(typeof(ICallback<>), typeof(SignInEventRecorder<>))
            .BuildServiceProvider();
        // The code popup is made on a thread with a dispatcher and takes its styles from the app's resources, as in the app.
        if (Dispatcher.GetForCurrentThread() is null)
            DispatcherProvider.SetCurrent(new SignInDispatcher());
        // Application.Current is process-wide and set only once, so later tests reuse the App
        // built with the first test's event bus.
        Application.Current ??= new ZalnoBex.App(_services.GetRequiredService<IEventBus>());
    }

    /// <summary>
    /// Disposing the provider also disposes the singletons it created.
    /// </summary>
    public void Dispose() => _services.Dispose();

    /// <summary>
    /// The first data centre is always listed before the second.
    /// </summary>
    private List<ServerLocation> DataCentres => [ServerLocation.CreateCustom(_cloud.First), ServerLocation.CreateCustom(_cloud.Second)];
    /// <summary>
    /// A singleton of this test's provider, so it holds every event recorded during the test.
    /// </summary>
    private SignInEvents Events => _services.GetRequiredService<SignInEvents>();
    private ILoginService Login => _services.GetRequiredService<ILoginService>();

    [Fact]
    public async Task WrongCodeIsAnsweredAndTheCodeIsAskedForAgain()
    {
        // The first code is wrong, so the user must be asked a second time.
        _user.Codes.Enqueue("000000");
        _user.Codes.Enqueue(SignInCloud.Code);

        await Login.Login("anna@zenmebex.test", DataCentres);

        // One invalid-code alert and two popups show that a wrong code does not end the sign-in.
        Assert.Equal([OAuthUtils.InvalidCodeMessage], _user.Alerts);
        Assert.Equal(2, _user.Popups);
        Assert.Single(Events.OfType<LoginSuccessEvent>());
        Assert.Equal("token-anna@zenmebex.test", CredentialManager.Token?.AccessToken);
    }

    [Theory]
    [InlineData("ben@zenmebex.test", true)] // unknown at the first data centre: the second one signs him in
    [InlineData("carl@zenmebex.test", false)] // unknown everywhere: told so, never asked for a code
    public async Task UnknownUserIsTriedAtTheNextDataCentreAndAnsweredWhenNoneKnowsThem(string email, bool knownAtSecond)
    {
        // One code is queued; for carl it stays unused because no popup should open.
        _user.Codes.Enqueue(SignInCloud.Code);

        await Login.Login(email, DataCentres);

        // Both data centres receive email-auth in order, even for ben, whom only the second knows.
        Assert.Equal([$"{_cloud.First} email-auth {email}", $"{_cloud.Second} email-auth {email}"],
            _cloud.Requests.Where(r => r.Contains("email-auth")));
        Assert.Equal(knownAtSecond ? 1 : 0, _user.Popups);
        Assert.Equal(knownAtSecond, Events.OfType<LoginSuccessEvent>().Any());
        Assert.Equal(knownAtSecond ? [] : ["Login failed - user not recognized"], Events.OfType<MessageEvent>().Select(m => m.Message));
        // The saved base URI is the data centre that knew the user.
        if (knownAtSecond)
            Assert.Equal(_cloud.Second, CredentialManager.BaseUri.Authority);
    }

    [Fact]
    public async Task CancelledCodeEndsTheSignInWithoutMessageOrOtherDataCentre()
    {
        // null makes SignInUser cancel the popup.
        _user.Codes.Enqueue(null);

        await Login.Login("anna@zenmebex.test", DataCentres);

        // Only the first email-auth was sent: no token request and no try at the second data
        // centre.
        Assert.Equal([$"{_cloud.First} email-auth anna@zenmebex.test"], _cloud.Requests);
        Assert.Empty(Events.Where(e => e is LoginSuccessEvent or MessageEvent));
        Assert.Empty(_user.Alerts);
        Assert.Null(CredentialManager.Token);
    }

    [Theory]
    [InlineData("ben@zenmebex.test", null)]
    [InlineData("carl@zenmebex.test", "Login failed for user carl@zenmebex.test")]
    public async Task ProviderUserUnknownAtADataCentreIsTriedAtTheNextAndAnsweredWhenNoneKnowsThem(string email, string? failure)
    {
        // Signs in through a provider, passing the email again as the value the cloud reads as the
        // user, so only token requests are expected.
        var client = _services.GetRequiredService<IExternalAuthDiscoveryClient>();

        var result = await client.SignInExternalAsync(DataCentres, email, "microsoft", email);

        Assert.Equal(failure, result.Message);
        Assert.Equal(failure is null, result.IsSuccess);
        Assert.Equal([$"{_cloud.First} token {email}", $"{_cloud.Second} token {email}"], _cloud.Requests);
        // On success the email is stored; on failure the store's email stays null.
        Assert.Equal(failure is null ? email : null, _services.GetRequiredService<ISingletonStore<EmailDTO>>().Get().Email);
    }

    [Fact]
    public async Task FirstEmailAfterAStartIsRememberedAcrossARestart()
    {
        // Two stores over separate CustomPreferences on the same folders, so the second sees only
        // what the first persisted.
        var store = new SingletonStore<EmailDTO>(new CustomPreferences(_folders));
        var email = store.Get();
        email.Email = "anna@zenmebex.test";
        await store.Accept(email);

        var restarted = new SingletonStore<EmailDTO>(new CustomPreferences(_folders));
        Assert.Equal("anna@zenmebex.test", restarted.Get().Email);
    }

    [Fact]
    public async Task ReloginSignsTheStoredUserInAgainAtTheirDataCentre()
    {
        // The saved credentials name the second data centre with a token that never expires, and
        // the stored email is ben's.
        CredentialManager.SaveCredentials(new Uri($"https://{_cloud.Second}/"), new OAuth2Token { AccessToken = "revoked", ExpiresAt = DateTimeOffset.MaxValue }, "device");
        await _services.GetRequiredService<ISingletonStore<EmailDTO>>().UpdateAsync("ben@zenmebex.test");
        _user.Codes.Enqueue(SignInCloud.Code);

        await Login.Relogin();

        // Relogin asks only the stored data centre, sending email-auth and then token.
        Assert.Equal([$"{_cloud.Second} email-auth ben@zenmebex.test", $"{_cloud.Second} token ben@zenmebex.test"], _cloud.Requests);
        Assert.Single(Events.OfType<LoginSuccessEvent>());
        Assert.Equal("token-ben@zenmebex.test", CredentialManager.Token?.AccessToken);
    }

    [Fact]
    public async Task SystemAccountSignInStartsAFreshAttemptAfterAFinishedOne()
    {
        // Here WindowsIdentity.GetCurrent() throws: each attempt fails at once and logs one error.
        var errors = new SignInErrorCount();
        using var loggers = LoggerFactory.Create(b => b.AddProvider(errors));
        var service = new SystemAccountAuthService(loggers, null!, null!, null!);

        var first = await service.ExecuteAuthAsync(false, null);
        var second = await service.ExecuteAuthAsync(false, null);

        Assert.True(first.IsError && second.IsError);
        // Two errors show that the second call ran an attempt of its own rather than returning the
        // first one's result.
        Assert.Equal(2, errors.Count);
    }
}
