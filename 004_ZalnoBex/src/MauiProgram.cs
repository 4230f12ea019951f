/*
 * Builds the MAUI application: it registers the toolkit, the app type, the fonts and the Windows
 * lifecycle hooks, reads up to three optional JSON settings files, sets up logging and then fills
 * the dependency container. The container wiring is split into helper methods for SDK, IPC,
 * accounting, print server, external auth and option sections, followed by the event-to-callback
 * map, the pages and view models, and the storage services. Several event types have more than one
 * ICallback registration, so resolving IEnumerable<ICallback<T>> yields all of them in
 * registration order. Configuration must exist before logging and the option bindings use it, and
 * global exception logging is attached only after the container is built.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.UI.Xaml;
using Microsoft.Windows.ApplicationModel.Resources;
using ZalnoBex.Callbacks.Impl;
using ZalnoBex.Event;
using ZalnoBex.Event.Impl;
using ZenmeBex.DataAccess;
using ZenmeBex.DataAccess.Impl;
using ZalnoBex.Helpers;
using ZalnoBex.Helpers.Impl;
using ZenmeBex.Event;
using ZenmeBex.Extensions;
using ZenmeBex.FileDelivery;
using ZenmeBex.FileDelivery.Impl;
using ZenmeBex.Helper.Accounting;
using ZalnoBex.Ipc;
using ZenmeBex.Ipc.Client;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.ResponseHandling;
using ZenmeBex.Model;
using ZenmeBex.Model.Impl;
using ZenmeBex.PrinterManagement;
using ZalnoBex.Services;
using ZalnoBex.Services.Impl;
using ZalnoBex.Services.Supplier;
using ZalnoBex.ViewModels;
using ZalnoBex.Views;
using ZalnoBex.Views.Popups;
using ZenmeBex.Logging;
using ZenmeBex.Print;
using ZenmeBex.Print.Lpd.Handler;
using ZenmeBex.PrintServer;
using ZenmeBex.Ipp;
using ZenmeBex.ConfigSections;
using ZenmeBex.Service;
using ZenmeBex.Service.Impl;
using ZenmeBex.Service.Supplier;
using ZenmeBex.Services;
using ZenmeBex.Sdk.Models;
using ZalnoBex.WinUI;
using PInvoke;
using ISettingsService = ZalnoBex.Services.ISettingsService;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.UI.Xaml.Input;
using CommunityToolkit.Maui.Core;
using LogoutPage = ZalnoBex.Views.LogoutPage;
using LoginPage = ZalnoBex.Views.LoginPage;
using ZenmeBex.Services.Impl;


namespace ZalnoBex;

/// <summary>
/// Static entry point that MAUI calls to obtain the configured MauiApp; all working members are
/// static.
/// </summary>
public class MauiProgram {
    private static bool _firstOnActivated = true;

    /// <summary>
    /// Private constructor, so the class is never instantiated and is used only through its static
    /// members.
    /// </summary>
    private MauiProgram() {
    }
    
    /// <summary>
    /// Order matters here: the configuration is built before logging and before the helper methods
    /// that bind option sections. For a single-service resolve the last registration of an
    /// interface wins, so adding a second registration for an interface already listed changes
    /// which implementation callers get.
    /// </summary>
    public static MauiApp CreateMauiApp() {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiCommunityToolkit()
            .UseMauiApp<App>()
            .ConfigureFonts(fonts => {
                // The second argument is the alias by which XAML styles and controls refer to the
                // font file.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            })
        .ConfigureLifecycleEvents(events => {
            events.AddWindows(windows => {
                windows.OnActivated((window, args) => {
                });
                windows.OnLaunched((window, args) => {
                    _firstOnActivated = false;                    
                });
                windows.OnWindowCreated(window => {
                });
            });
        });

        // AppFolderSupplier wird schon vor der Dependinjection gebraucht:
        var appFolderSupplier = new AppFolderSupplier();

        // Later files override keys from earlier ones, so appsettings-company.json beats
        // appsettings-app.json, which beats appsettings.json. Because every file is optional, a
        // missing file raises no error and adds no keys.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings-app.json", optional: true)
            .AddJsonFile("appsettings-company.json", optional: true)
            .Build();
        // Merging into builder.Configuration lets ConfigureSettings bind its sections against the
        // host configuration and still see the keys from the three JSON files.
        builder.Configuration.AddConfiguration(configuration);

        // Takes the log folder from the same AppFolderSupplier instance that is later registered
        // for IAppFolderSupplier and IDataFolderProvider, so logging and the rest of the app use
        // one folder object.
        builder.Logging.ConfigureLogging(
                configuration,
                appFolderSupplier.ClientLogsPath,
                "Client log");


        IServiceCollection services = builder.Services;
        // Registers IHttpClientFactory itself; the next line adds a typed client so IDownloader
        // resolves to DownloaderWithRetry with a factory-managed HttpClient and the backoff policy
        // attached to that client only.
        services.AddHttpClient();
        services.AddHttpClient<IDownloader, DownloaderWithRetry>().AddExponentialBackoffHttpErrorPolicy();
        ConfigureCloudNodeHttpClient(services);

        // Transient, so every resolve creates a new EventBus; no instance state is shared between
        // two consumers of the bus.
        services.AddTransient<ZenmeBex.Event.IEventBus, ZalnoBex.Event.Impl.EventBus>();
        // Wrapped in a factory so the container hands out the toolkit's existing
        // FolderPicker.Default instead of constructing a new picker.
        services.AddTransient<IFolderPicker>(sp => FolderPicker.Default);
        services.AddTransient<IDialogService, DialogService>();
        services.AddTransient<IClock, SystemClock>();

        services.AddSingleton<ITrayService, TrayService>();
        services.AddTransient<IOpenWebPageService, WindowsOpenWebPageService>();
        services.AddTransient<ITerminateAppService, WindowsTerminateAppService>();
        services.AddTransient<IUpdateService, WindowsUpdateService>();
        // Resolves the ITrayService singleton and casts it, so IMessageService and ITrayService
        // are the same TrayService object. If ITrayService were mapped to another type, this cast
        // would throw InvalidCastException when IMessageService is resolved.
        services.AddSingleton<IMessageService>(sp => (TrayService)sp.GetRequiredService<ITrayService>());

        ConfigureSdk(services);
        ConfigureIpc(services);
        ConfigureAccounting(services);
        // Gets the locally built configuration, while ConfigureSettings gets
        // builder.Configuration; after the merge above both contain the same JSON keys.
        ConfigurePrintServer(services, configuration);
        ConfigureExternalAuth(services);
        ConfigureSettings(services, builder.Configuration);
        
        services.AddTransient<IAccessResolver, AccessResolver>();
        services.AddTransient<ICodeService, CodeService>();
        services.AddTransient<IDownloadDocumentsService,DownloadDocumentsService>();

        services.AddSingleton<IPrinterSynchronizationLock, PrintersSynchronizationLock>();
        services.AddTransient<IUploadClientFactory, UploadClientFactory>();
        services.AddTransient<IInfoService, InfoService>();
        services.AddTransient<ILifeCycleService, LifeCycleService>();

        // One instance each for the app's lifetime, shared by every consumer that resolves these
        // auth, login and logout interfaces.
        services.AddSingleton<ISystemAccountAuthService, SystemAccountAuthService>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<ILoginService, ServerDetectionLoginService>();
        services.AddSingleton<ILogoutService, LogoutService>();

        services.AddTransient<IPrinterSyncManager, PrinterSyncManager>();
        services.AddTransient<IPrinterInstallerFactory, PrinterInstallerFactory>();
        // The retry store and scheduler are singletons, so retry data recorded by one caller stays
        // visible to the scheduler for the app's lifetime, whereas PrinterSyncManager above is
        // created anew on each resolve.
        services.AddSingleton<IPrinterSyncRetryStore, PrinterSyncRetryStore>();
        services.AddSingleton<IPrinterSyncRetryScheduler, PrinterSyncRetryScheduler>();
        services.AddTransient<ILegacyDataMigrator, LegacyDatabaseMigrator>();

        // other
        services.AddSingleton<IRouterService, RouterService>();
        services.AddTransient<IWindowService, WindowService>();
        services.AddTransient<ISettingsService, SettingsService>();

        // scheduled tasks
        services.AddSingleton<IScheduledService, ScheduledService>();
        services.AddSingleton<IPrinterSyncProgressHandler, PrinterSyncProgressHandler>();
        // IScheduledTask is registered twice: resolving IEnumerable<IScheduledTask> returns
        // DocumentDownloaderTask then UpdateTask, while a single GetService<IScheduledTask>
        // returns only UpdateTask.
        services.AddSingleton<IScheduledTask, DocumentDownloaderTask>();
        services.AddSingleton<IScheduledTask, UpdateTask>();

        services.AddTransient<IPrintQueueService, PrintQueueService>();

        // handler for events
        services.AddTransient<ICallback<PrintQueueEvent>, ShowPrintQueueCallback>();
        services.AddTransient<ICallback<SignOutEvent>, HidePrintQueueCallback>();

        // Resolving the StartEvent callbacks as a sequence yields five entries, from
        // SetupConfigManagerCallback first to InitializeServiceConnectionCallback last.
        services.AddTransient<ICallback<StartEvent>, SetupConfigManagerCallback<StartEvent>>();
        services.AddTransient<ICallback<StartEvent>, SetupCredentialManagerCallback<StartEvent>>();
        services.AddTransient<ICallback<StartEvent>, SetupSyncHelperCallback<StartEvent>>();
        services.AddTransient<ICallback<StartEvent>, SetupTrayCallback<StartEvent>>();
        services.AddTransient<ICallback<StartEvent>, InitializeServiceConnectionCallback>();

        services.AddTransient<ICallback<AfterStartEvent>, ResolveLoginCallback<AfterStartEvent>>();
        services.AddTransient<ICallback<AfterStartEvent>, LogInfoCallback<AfterStartEvent>>();

        services.AddTransient<ICallback<CancelSettingsEvent>, ToTrayCallback<CancelSettingsEvent>>();
        services.AddTransient<ICallback<CancelCodeEvent>, CancelCodeViewCallback<CancelCodeEvent>>();

        services.AddTransient<ICallback<CloseLogoutPageEvent>, ToTrayCallback<CloseLogoutPageEvent>>();
        services.AddTransient<ICallback<ZenmeBex.Event.Impl.DownloadDocumentsEvent>, DownloadDocumentsCallback<ZenmeBex.Event.Impl.DownloadDocumentsEvent>>();




        services.AddTransient<ICallback<ZenmeBex.Event.Impl.ForceUnavailableEvent>, ForceUnavailableCallback>();

        // A LoginSuccessEvent resolves to four callbacks: starting the print server, switching the
        // menu to the authorized state, requesting a sync and requesting an update, in that order.
        services.AddTransient<ICallback<LoginSuccessEvent>, StartPrintServerCallback>();
        services.AddTransient<ICallback<LoginSuccessEvent>, SetMenuAuthorizedCallback<LoginSuccessEvent>>();
        services.AddTransient<ICallback<LoginSuccessEvent>, RequestSyncCallback<LoginSuccessEvent>>();
        services.AddTransient<ICallback<LoginSuccessEvent>, RequestUpdateCallback<LoginSuccessEvent>>();
        services.AddTransient<ICallback<ClosePrintQueuePageEvent>, ToTrayCallback<ClosePrintQueuePageEvent>>();
        services.AddTransient<ICallback<ZenmeBex.Event.Impl.MessageEvent>, MessageCallback<ZenmeBex.Event.Impl.MessageEvent>>();
        services.AddTransient<ICallback<ReloginEvent>, ReloginCallback<ReloginEvent>>();
        services.AddTransient<ICallback<ReloginDialogEvent>, RouteCallback<ReloginDialogEvent>>();
        // SynchronizePrintersEvent gets a RouteCallback before the sync callback, while
        // SynchronizePrintersSilentlyEvent further down registers only the sync callback and
        // therefore no route step.
        services.AddTransient<ICallback<SynchronizePrintersEvent>, RouteCallback<SynchronizePrintersEvent>>();
        services.AddTransient<ICallback<SynchronizePrintersEvent>, SynchronizePrintersCallback<SynchronizePrintersEvent>>();
        services.AddTransient<ICallback<ResetPrintersEvent>, RouteCallback<ResetPrintersEvent>>();
        services.AddTransient<ICallback<ResetPrintersEvent>, ResetPrintersCallback>();
        services.AddTransient<ICallback<ZenmeBex.Event.Impl.SynchronizePrintersSilentlyEvent>, SynchronizePrintersCallback<ZenmeBex.Event.Impl.SynchronizePrintersSilentlyEvent>>();
        services.AddTransient<ICallback<Event.Impl.OpenOptimiCapturePortalEvent>, OpenOptimiCapturePortalCallback<Event.Impl.OpenOptimiCapturePortalEvent>>();
        // EndEvent, SignOutEvent and TerminateAppEvent share the stop-print-server,
        // finish-scheduled-service and finish-sync-manager callbacks. SignOutEvent also logs the
        // user out and resets the menu, and TerminateAppEvent adds TerminateAppCallback after the
        // other three.
        services.AddTransient<ICallback<EndEvent>, StopPrintServerCallback<EndEvent>>();
        services.AddTransient<ICallback<EndEvent>, FinishScheduledServiceCallback<EndEvent>>();
        services.AddTransient<ICallback<EndEvent>, FinishSyncManagerCallback<EndEvent>>();
        services.AddTransient<ICallback<EndEvent>, FinishTrayCallback<EndEvent>>();
        services.AddTransient<ICallback<RefreshScanWorkflowsEvent>, RefreshScanWorkflowsCallback<RefreshScanWorkflowsEvent>>();
        services.AddTransient<ICallback<RouteEvent>, RouteCallback<RouteEvent>>();
        services.AddTransient<ICallback<SaveConfigFailedEvent>, MessageCallback<SaveConfigFailedEvent>>();
        services.AddTransient<ICallback<SaveConfigSuccessEvent>, MessageCallback<SaveConfigSuccessEvent>>();
        services.AddTransient<ICallback<SaveSettingsEvent>, SaveConfigCallback<SaveSettingsEvent>>();
        services.AddTransient<ICallback<SettingsEvent>, RouteSettingsPageCallback<SettingsEvent>>();
        services.AddTransient<ICallback<SignOutEvent>, StopPrintServerCallback<SignOutEvent>>();
        services.AddTransient<ICallback<SignOutEvent>, LogoutUserCallback<SignOutEvent>>();
        services.AddTransient<ICallback<SignOutEvent>, FinishScheduledServiceCallback<SignOutEvent>>();
        services.AddTransient<ICallback<SignOutEvent>, FinishSyncManagerCallback<SignOutEvent>>();
        services.AddTransient<ICallback<SignOutEvent>, SetMenuPreAuthCallback<SignOutEvent>>();
        services.AddTransient<ICallback<ZenmeBex.Event.Impl.SignOutRequestEvent>, RouteCallback<ZenmeBex.Event.Impl.SignOutRequestEvent>>();
        services.AddTransient<ICallback<ZenmeBex.Event.Impl.SignOutRequestEvent>, SignOutRequestCallback>();
        services.AddTransient<ICallback<StartDownloadingEvent>, StartDownloadingCallback<StartDownloadingEvent>>();
        services.AddTransient<ICallback<SubmitCodeEvent>, SubmitCodeEventCallback<SubmitCodeEvent>>();
        services.AddTransient<ICallback<ToTrayEvent>, ToTrayCallback<ToTrayEvent>>();
        services.AddTransient<ICallback<TrayOnLoginEvent>, TrayOnLoginCallback<TrayOnLoginEvent>>();
        services.AddTransient<ICallback<Event.Impl.TerminateAppEvent>, StopPrintServerCallback<Event.Impl.TerminateAppEvent>>();
        services.AddTransient<ICallback<Event.Impl.TerminateAppEvent>, FinishScheduledServiceCallback<Event.Impl.TerminateAppEvent>>();
        services.AddTransient<ICallback<Event.Impl.TerminateAppEvent>, FinishSyncManagerCallback<Event.Impl.TerminateAppEvent>>();
        services.AddTransient<ICallback<Event.Impl.TerminateAppEvent>, TerminateAppCallback<Event.Impl.TerminateAppEvent>>();
        services.AddTransient<ICallback<ZenmeBex.Event.Impl.UpdateEvent>, UpdateCallback>();

        // Singleton pages and view models keep their state across navigations for the app's
        // lifetime; the transient ones (LogoutFailed, SystemAccountAuth) are created fresh on
        // every resolve.
        services.AddSingleton<LoginPage>();
        services.AddSingleton<LogoutPage>();
        services.AddTransient<LogoutFailedPage>();
        services.AddSingleton<ReloginPage>();
        services.AddTransient<SystemAccountAuthPage>();
        services.AddSingleton<SettingsPage>();
        services.AddSingleton<SynchronizationPage>();
        services.AddSingleton<UnavailablePage>();
        services.AddSingleton<CodeViewModel>();
        services.AddSingleton<LoginViewModel>();
        services.AddSingleton<LogoutViewModel>();
        services.AddTransient<LogoutFailedViewModel>();
        services.AddSingleton<ReloginViewModel>();
        services.AddTransient<SystemAccountAuthViewModel>();
        // Registers the popup view together with its view model, both transient, so every time the
        // popup opens it is a new view and view model pair.
        services.AddTransientPopup<ServerLocationView, ServerLocationViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<SynchronizationViewModel>();
        services.AddSingleton<UnavailableViewModel>();

        services.AddTransient<IPreAuthTrayMenuSupplier, PreAuthTrayMenuSupplier>();
        services.AddTransient<IAuthorizedTrayMenuSupplier, AuthorizedTrayMenuSupplier>();

        // The same pre-built instance serves both folder interfaces, and it is also the instance
        // whose log path was passed to logging above.
        services.AddSingleton<IAppFolderSupplier>(appFolderSupplier);
        services.AddSingleton<IDataFolderProvider>(appFolderSupplier);
        services.AddTransient<IFolderSupplier, BaseFolderSupplier>();

        services.AddSingleton<IPreferences, CustomPreferences>();

        services.AddTransient<IPlatformContext, WindowsPlatformContext>();
        services.AddTransient<ISystemPrinterManager, SystemPrinterManager>();
        services.AddTransient<IFailedAccessRepo, JsonFailedAccessRepo>();
        services.AddTransient<IPrintDriverRepo, JsonPrintDriverRepo>();
        services.AddTransient<IPrinterRepo, JsonPrinterRepo>();
        // SingletonStore is registered once per type argument, so the EmailDTO store and the
        // UpdateStatus store are two separate objects.
        services.AddSingleton<ISingletonStore<EmailDTO>, SingletonStore<EmailDTO>>();
        services.AddSingleton<ISingletonStore<UpdateStatus>, SingletonStore<UpdateStatus>>();
        services.AddTransient<IFailedAccessInfoDAO, FailedAccessInfoDAO>();
        services.AddTransient<IPrinterIppDataFileRepo, PrinterIppDataFileRepo>();
        services.AddTransient<IServerLocationsSupplier, ServerLocationsSupplier>();
        services.AddTransient<IAppContextSupplier, AppContextSupplier>();
        services.AddTransientPopup<AuthProgressPopup, AuthProgressViewModel>();
        services.AddTransientPopup<LoginActivityIndicatorPopup, LoginActivityIndicatorViewModel>();

        // After Build the service collection is read-only; every registration has to come before
        // this line.
        var app = builder.Build();

        // Hooked on the built provider because the logging setup needs resolvable services, which
        // exist only after Build.
        app.Services.RegisterGlobalExceptionLogging<MauiProgram>();

        return app;
    }


    private static void ConfigureAccounting(IServiceCollection services)
    {
        // Document analysis, accounting and job attribute helpers are all transient and are
        // created anew per resolve.
        services.AddTransient<IDocumentAnalyzerFactory, ServiceDocumentAnalyzerFactory>();
        services.AddTransient<IAccountingHelper, CloudServerAccountingHelper>();
        services.AddTransient<IJobAttributesHelper, JobAttributesHelper>();
    }

    private static void ConfigurePrintServer(IServiceCollection services, IConfiguration configuration)
    {
        // Binds PrintServerOptions to the "PrintServer" section, so consumers read those values
        // through the options interfaces.
        services.Configure<PrintServerOptions>(configuration.GetSection("PrintServer"));
        services.AddTransient<PpdDefaultsProvider>();
        // The queue manager, the LPD service and the composite server are singletons, so one queue
        // and one set of listeners exist per app, while handlers and notifiers are transient.
        services.AddSingleton<IPrintQueueManager, PrintQueueManager>();
        services.AddTransient<IFileDeliveryHandler, FileDeliveryHandler>();
        services.AddTransient<IPrintJobNotifier, PrintJobNotifier>();
        services.AddTransient<ILpdHandler, LpdHandler>();
        services.AddSingleton<ILpdService, LpdService>();
        services.ConfigureIppServer();
        services.AddSingleton<IPrintServer, CompositePrintServer>();
    }

    private static void ConfigureExternalAuth(IServiceCollection services)
    {
        // IExternalAuthProvider is registered four times with mixed lifetimes; resolving
        // IEnumerable<IExternalAuthProvider> returns GoogleAuthProvider,
        // WindowsMicrosoftAuthProvider, ZenmeBexAuthProvider and SamlAuthProvider in that order.
        services.AddTransient<IDeviceIdentityProvider, DeviceIdentityProvider>();
        services.AddScoped<IFirstPartyAuthHelper, FirstPartyAuthHelper>();
        services.AddScoped<IExternalAuthDiscoveryClient, ExternalAuthDiscoveryClient>();
        services.AddScoped<IExternalAuthProvider, GoogleAuthProvider>();
        // Registered as the existing WindowsWebAuthenticator.Instance, so the container never
        // constructs or disposes a different authenticator.
        services.AddSingleton<ICustomWebAuthenticator>(WindowsWebAuthenticator.Instance);
        services.AddTransient<IExternalAuthProvider, WindowsMicrosoftAuthProvider>();       
        services.AddScoped<IExternalAuthProvider, ZenmeBexAuthProvider>();
        services.AddScoped<IExternalAuthProvider, SamlAuthProvider>();
    }

    private static void ConfigureCloudNodeHttpClient(IServiceCollection services)
    {
        // Named client "CloudNodeDelivery": both callbacks read the options when the factory
        // creates a client or a primary handler, so later changes to the section apply only to
        // clients and handlers created afterwards.
        services.AddHttpClient("CloudNodeDelivery")
            .ConfigureHttpClient((serviceProvider, client) => {
                var options = GetCloudNodeDeliveryConfiguration(serviceProvider);
                // Example: UploadTimeoutInSeconds of 0 gives a 600 second timeout, while 120 gives
                // 120 seconds.
                client.Timeout = ToTimeSpan(options.UploadTimeoutInSeconds, 600);
            })
            .ConfigurePrimaryHttpMessageHandler(serviceProvider => {
                var options = GetCloudNodeDeliveryConfiguration(serviceProvider);
                // The proxy flag comes straight from the options, and the connect timeout falls
                // back to 10 seconds when ConnectTimeoutInSeconds is zero or negative.
                var handler = new SocketsHttpHandler {
                    UseProxy = options.UseProxy,
                    ConnectTimeout = ToTimeSpan(options.ConnectTimeoutInSeconds, 10)
                };

                if(!options.AllowUntrustedCertificate) {
                    return handler;
                }

                serviceProvider.GetRequiredService<ILogger<CloudNodeUploadClient>>()
                    .LogWarning("Server certificate validation is disabled for OCN delivery.");
                handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;

                return handler;
            });
    }

    private static void ConfigureSettings(IServiceCollection services, ConfigurationManager configuration)
    {
        // Binds each typed section against the host configuration, which includes the merged JSON
        // files. CloudNodeDeliveryConfigSection is what GetCloudNodeDeliveryConfiguration reads.
        services.Configure<AuthenticationConfigSection>(configuration.GetSection("Authentication"));
        services.Configure<NotificationsConfigSection>(configuration.GetSection("Notifications"));
        services.Configure<CloudNodeDeliveryConfigSection>(configuration.GetSection("CloudNodeDelivery"));
    }

    /// <summary>
    /// Uses IOptionsMonitor.CurrentValue rather than a value captured once, so each call returns
    /// the values bound at that moment.
    /// </summary>
    internal static CloudNodeDeliveryConfigSection GetCloudNodeDeliveryConfiguration(System.IServiceProvider serviceProvider)
        => serviceProvider.GetRequiredService<IOptionsMonitor<CloudNodeDeliveryConfigSection>>().CurrentValue;

    /// <summary>
    /// Any positive value is used as-is; zero or a negative value falls back to the default. For
    /// example, (-5, 10) gives 10 seconds and (30, 10) gives 30 seconds.
    /// </summary>
    internal static TimeSpan ToTimeSpan(int configuredSeconds, int defaultSeconds)
        => TimeSpan.FromSeconds(configuredSeconds > 0 ? configuredSeconds : defaultSeconds);

    private static void ConfigureSdk(IServiceCollection services)
    {
        // The cloud client factory and user info service are transient, so each resolve creates a
        // new instance.
        services.AddTransient<ICloudClientFactory, CloudClientFactory>();
        services.AddTransient<IUserInfoService, UserInfoService>();
    }

    private static void ConfigureIpc(IServiceCollection services)
    {
        // Only the connection factory is a singleton; the response dictionary, protocol factory,
        // client and read loop handler are created anew on each resolve, so each of them holds
        // only its own instance state.
        services.AddTransient<IWorkerIpcResponseDictionary, WorkerIpcResponseDictionary>();
        services.AddTransient<IWorkerIpcProtocolFactory, WorkerIpcProtocolFactory>();
        services.AddTransient<IWorkerIpcClient, WorkerIpcClient>();
        services.AddTransient<IWorkerIpcReadLoopHandler, WorkerIpcReadLoopHandler>();
        services.AddSingleton<IWorkerIpcConnectionFactory, WorkerIpcConnectionFactory>();
    }
}
