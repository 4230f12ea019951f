/*
 * Builds the worker's generic host. It binds three configuration sections to options, registers
 * the folder, repository, driver, IPC and print-server services in the container, and adds two
 * hosted services. It then runs the host until it is stopped. Singletons here are shared by every
 * consumer for the life of the process, while transients are created anew on each resolution. The
 * host starts hosted services in the order they are registered, so the print server comes up
 * before the IPC service.
 */
using ZalnoBex.Helpers.Accounting;
using ZenmeBex.CloudClient.WorkerService;
using ZenmeBex.CloudClient.WorkerService.ConfigSections;
using ZenmeBex.CloudClient.WorkerService.Installer;
using ZenmeBex.CloudClient.WorkerService.Installer.Impl;
using ZenmeBex.CloudClient.WorkerService.Ipc;
using ZenmeBex.CloudClient.WorkerService.Printers;
using ZenmeBex.DataAccess;
using ZenmeBex.DataAccess.Impl;
using ZenmeBex.Ipc.Common;
using ZenmeBex.Ipc.Server;
using ZenmeBex.Print;
using ZenmeBex.Print.Lpd.Handler;
using ZenmeBex.PrinterManagement;
using ZenmeBex.PrintServer;
using ZenmeBex.Service;
using ZenmeBex.Service.Impl;
using ZenmeBex.Service.Supplier;

var builder = Host.CreateApplicationBuilder(args);
var services = builder.Services;
var configuration = builder.Configuration;

services.Configure<GeneralSettingsSection>(configuration.GetSection("General"));
services.Configure<AppDebugSettings>(configuration.GetSection("AppDebug"));
services.Configure<PrintServerOptions>(configuration.GetSection("PrintServer"));

services.AddSingleton<IFolderSupplier, BaseFolderSupplier>();
services.AddSingleton<IAppFolderSupplier, ServiceAppFolderSupplier>();
// IDataFolderProvider resolves to the same IAppFolderSupplier singleton, not a second instance, so
// both interfaces share one object.
services.AddSingleton<IDataFolderProvider>(sp => sp.GetRequiredService<IAppFolderSupplier>());
services.AddTransient<IPrinterRepo, JsonPrinterRepo>();
services.AddTransient<IPrintDriverRepo, JsonPrintDriverRepo>();
services.AddSingleton<IPrinterOwnershipStore, JsonPrinterOwnershipStore>();
services.AddSingleton<IServicePrinterSyncCoordinator, ServicePrinterSyncCoordinator>();

services.AddTransient<ICleaner, Cleaner>();
// Registers DownloaderWithRetry as a typed HTTP client, so each resolution receives an HttpClient
// created through IHttpClientFactory.
services.AddHttpClient<IDownloader, DownloaderWithRetry>();
services.AddTransient<PpdDefaultsProvider>();
services.AddSingleton<ISystemPrinterManagerFactory, SystemPrinterManagerFactory>();
services.AddTransient<IPrinterAccessRightsHelper, PrinterAccessRightsHelper>();
services.AddTransient<IPrinterDriverInstaller, WindowsPrinterDriverInstaller>();
services.AddSingleton<IServiceDocumentAnalyzerFactory, GdPictureDocumentAnalyzerFactory>();

// The handler's constructor starts its operation queues, so there is one for the process.
services.AddSingleton<IWorkerIpcServerMessageHandler, WorkerIpcServerMessageHandler>();
services.AddTransient<IWorkerIpcServerFactory, WorkerIpcServerFactory>();
services.AddTransient<IWorkerIpcProtocolFactory, WorkerIpcProtocolFactory>();
services.AddSingleton<WorkerIpcUserConnections>();

services.AddTransient<IFileAccessRightsHelper, FileAccessRightsHelper>();
// The queue takes print-server jobs and looks up each owner's connection in the
// WorkerIpcUserConnections singleton that WorkerIpcHostedService fills.
services.AddSingleton<IPrintQueueManager, TerminalServerPrintQueue>();
services.AddTransient<ILpdHandler, LpdHandler>();
services.AddSingleton<ILpdService, LpdService>();
services.ConfigureIppServer();
services.AddSingleton<IPrintServer, CompositePrintServer>();
services.AddHostedService<PrintServerHostedService>();
// Started after the print server: CUPS asks the IPP server for a driverless queue's model as soon as
// the queue is added, and keeps a raw queue if nothing answers yet.
services.AddHostedService<WorkerIpcHostedService>();

// Run blocks until the host shuts down, and the hosted services are stopped along the way.
builder.Build().Run();
