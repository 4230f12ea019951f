/*
 * End-to-end tests run the desktop app as its own process through AppRun, read the text its
 * screens print, and click or type by label, against the shared cloud fixture; one more test
 * checks EventBus on its own. Most tests start signed in through StartSignedInAsync, which gets a
 * token from the fixture and seeds the app's home with it. They then wait on output text, on ports
 * 5515 and 8631 (the ports in the installed lpd and ipps printer URIs), on the system's printer
 * list, or on files the fixture writes. Tests in the "app" collection share one fixture, and xUnit
 * runs them one at a time, so a test that edits the cloud's data restores it afterwards.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ZalnoBex.Event.Impl;
using ZenmeBex.Event;

namespace ZenmeBex.Tests;

/// <summary>
/// Checks that EventBus isolates callback failures, so one callback that throws still lets the
/// callbacks after it run.
/// </summary>
public class EventBusTests
{
    /// <summary>
    /// Always throws, so the bus has to catch the exception before it can reach the next callback.
    /// </summary>
    private sealed class Throwing : ICallback<EndEvent>
    {
        public void Callback(EndEvent eventObj) => throw new InvalidOperationException("first callback fails");
    }

    /// <summary>
    /// Writes "second" into the list the test owns, which proves the second callback ran.
    /// </summary>
    private sealed class Recording(List<string> calls) : ICallback<EndEvent>
    {
        public void Callback(EndEvent eventObj) => calls.Add("second");
    }

    [Fact]
    public void ACallbackThatThrowsDoesNotStopTheNext()
    {
        var calls = new List<string>();
        // The container returns the registrations in the order they were added, so Throwing runs
        // before Recording; if the order were swapped, the test would no longer show that a
        // failure is stepped past.
        using var services = new ServiceCollection()
            .AddTransient<ICallback<EndEvent>, Throwing>()
            .AddTransient<ICallback<EndEvent>>(_ => new Recording(calls))
            .BuildServiceProvider();

        // If Event rethrew the exception, the test would fail here, before it reaches the
        // assertion.
        new EventBus(services, NullLogger<EventBus>.Instance).Event(new EndEvent());

        // The list holds exactly one entry, so Recording ran once and nothing ran twice.
        Assert.Equal(["second"], calls);
    }
}

/// <summary>The desktop app's jobs, run as a person runs it (README), against the cloud stand-in and the worker.</summary>
[Collection("app")]
public class AppTests(AppFixture cloud)
{
    /// <summary>
    /// This is the account every signed-in test uses, and the sign-in test expects the menu to show
    /// this address.
    /// </summary>
    private const string Anna = "anna@zenmebex.test";

    /// <summary>
    /// The app counts as started once the signed-in menu's "Open ZenmeBex Portal" item appears,
    /// which needs a token the fixture issued for the account.
    /// </summary>
    private async Task<AppRun> StartSignedInAsync()
    {
        var app = AppRun.Start(AppRun.SignedInHome(AppFixture.DataCenter, await cloud.SignInAsync(Anna)));
        try
        {
            await app.WaitForAsync("Open ZenmeBex Portal");
            return app;
        }
        catch
        {
            // If the wait fails, the app is disposed before rethrowing, so its process does not
            // outlive the test.
            await app.DisposeAsync();
            throw;
        }
    }

    [Fact]
    public async Task StartWithoutStoredSignInOffersSignIn()
    {
        await using var app = AppRun.Start();

        // With no stored credentials, the first window is LoginPage, and it offers only sign-in
        // and exit.
        var screen = await app.WaitForAsync("[window 1: LoginPage]");

        Assert.Contains("t1 Sign in", screen);
        Assert.Contains("t2 Exit", screen);
    }

    [Fact]
    public async Task StartWithStoredSignInShowsTheSignedInMenuAndStartsThePrintServer()
    {
        await using var app = await StartSignedInAsync();

        // The print server may start after the menu is shown, so this polls up to 100 times, 100
        // ms apart (about 10 s), until both ports accept connections; the asserts carry the app's
        // output for diagnosis.
        for (var i = 0; i < 100 && !(await AppFixture.ListensAsync(5515) && await AppFixture.ListensAsync(8631)); i++)
            await Task.Delay(100);
        Assert.True(await AppFixture.ListensAsync(5515), app.Output);
        Assert.True(await AppFixture.ListensAsync(8631), app.Output);
    }

    [Fact]
    public async Task UpdateCheckTellsWhetherTheCloudOffersANewerVersion()
    {
        await using var app = await StartSignedInAsync();

        app.Click("Check Client updates");
        await app.WaitForAsync("[notification] Update: The client is up to date.");

        // The replacement matches the exact JSON text, including the space after the colon; if the
        // fixture's data were formatted differently nothing would change, and the wait below would
        // time out.
        cloud.ChangeData(data => data.Replace("\"clientVersion\": \"2026.10.0.0\"", "\"clientVersion\": \"2027.1.0.0\""));
        try
        {
            app.Click("Check Client updates");
            await app.WaitForAsync("[notification] Update: A new version of the client is available: 2027.1.0.0.");
        }
        finally
        {
            // The original version is restored in finally, because the other tests in the
            // collection share this data.
            cloud.ChangeData(data => data.Replace("\"clientVersion\": \"2027.1.0.0\"", "\"clientVersion\": \"2026.10.0.0\""));
        }
    }

    [Fact]
    public async Task PortalOpensTheSignedInCloudsAddress()
    {
        await using var app = await StartSignedInAsync();

        app.Click("Open ZenmeBex Portal");

        // The portal click is observed only through the output line that names the program and the
        // opened address.
        await app.WaitForAsync("explorer.exe: open https://localhost:5443/");
    }

    [Fact]
    public async Task ExitStopsThePrintServerAndEndsTheApp()
    {
        await using var app = await StartSignedInAsync();
        // The test waits for both ports first, so the closed ports after Exit show a real stop and
        // not a server that never started.
        for (var i = 0; i < 100 && !(await AppFixture.ListensAsync(5515) && await AppFixture.ListensAsync(8631)); i++)
            await Task.Delay(100);

        app.Click("Exit");

        // The result tells whether the process ended, and the app's output is the failure message.
        Assert.True(await app.WaitForExitAsync(), app.Output);
        Assert.False(await AppFixture.ListensAsync(5515));
        Assert.False(await AppFixture.ListensAsync(8631));
    }

    [Fact]
    public async Task SignInWithEmailAndTheCodeTheCloudSent()
    {
        // Printers are cleared first, so the printer awaited below can only have come from this
        // sign-in.
        AppFixture.RemovePrinters();
        await using var app = AppRun.Start();
        await app.WaitForAsync("[window 1: LoginPage]");

        // The entry is addressed by the number app.Number reads for it, followed by the value.
        app.Type(app.Number("entry:") + " " + Anna);
        // The trailing newline makes the line end right after "LOGIN", so a longer text on that
        // line does not satisfy the wait.
        await app.WaitForAsync("button: LOGIN\n");
        app.Click("button: LOGIN");
        await app.WaitForAsync("CodeView over LoginPage");
        // The code is the one the fixture last sent to this account, read after the code view has
        // appeared.
        app.Type(app.Number("entry:") + " " + await cloud.LastCodeAsync(Anna));
        app.Click("button: OK");

        await app.WaitForAsync("Sign out (anna@zenmebex.test)");
        // A completed sign-in leaves the token in credentials.json in the app's data directory.
        Assert.Contains("AccessToken", File.ReadAllText(Path.Join(AppRun.DataDirectory(app.Home), "credentials.json")));
        // The sync that follows installs the driverless printers from the app's print server, which listens by then.
        await AppFixture.WaitForPrinterAsync("ipps://127.0.0.1:8631/ipp/print/7104");
        Assert.True(await AppFixture.ListensAsync(5515) && await AppFixture.ListensAsync(8631), app.Output);
        // The message is a long printer listing, which shows the queues' state if their models
        // never appear.
        Assert.True(await app.WaitForDriverlessModelsAsync(), AppFixture.Printers("-l", "-p"));
    }

    [Fact]
    public async Task SignInThroughAProvider()
    {
        await using var app = AppRun.Start();
        await app.WaitForAsync("[window 1: LoginPage]");

        app.Click("button: Sign in with Google");

        // Only the prefix is matched, because the signed-in account's address is not fixed here.
        await app.WaitForAsync("Sign out (");
    }

    [Fact]
    public async Task RevokedTokenLeadsToReloginAndASecondSignIn()
    {
        var token = await cloud.SignInAsync(Anna);
        await using var app = AppRun.Start(AppRun.SignedInHome(AppFixture.DataCenter, token));
        await app.WaitForAsync("Open ZenmeBex Portal");
        // The first sync has to end before the token is revoked, so the manual sync below is the
        // first cloud call made with the revoked token.
        await app.WaitForLogAsync("Printer synchronization ended");
        await cloud.RevokeAsync(token);

        app.Click("Synchronize printers");

        await app.WaitForAsync("[window 1: ReloginPage]");
    }

    [Fact]
    public async Task SyncInstallsTheCloudsPrintersAtTheAppsPrintServer()
    {
        AppFixture.RemovePrinters();
        await using var app = await StartSignedInAsync();

        // The wait returns the printer listing; by then both the lpd queue for 7101 and the ipps
        // queue for 7104 must be in it.
        var printers = await AppFixture.WaitForPrinterAsync("ipps://127.0.0.1:8631/ipp/print/7104");

        Assert.Contains("zenmebex-cloud-client_VS-7101: lpd://127.0.0.1:5515/7101", printers);
        Assert.Contains("zenmebex-cloud-client_ND-7104: ipps://127.0.0.1:8631/ipp/print/7104", printers);
    }

    [Fact]
    public async Task ResetRemovesAndReinstallsThePrinters()
    {
        await using var app = await StartSignedInAsync();
        await AppFixture.WaitForPrinterAsync("ipps://127.0.0.1:8631/ipp/print/7104");
        // The test waits for the sync to end and for the driverless models, so the reset does not
        // race a queue that is still being changed.
        await app.WaitForLogAsync("Printer synchronization ended");
        await app.WaitForDriverlessModelsAsync();

        app.Click("Reset printers");

        // A longer limit, 120, is given here than elsewhere, because the reset removes and
        // reinstalls every printer.
        var page = await app.WaitForAsync("Finished", 120);
        Assert.Contains("Follow Me was installed", page);
        Assert.Contains("lpd://127.0.0.1:5515/7101", AppFixture.Printers());
    }

    [Fact]
    public async Task SignOutRemovesThePrintersAndOffersSignInAgain()
    {
        await using var app = await StartSignedInAsync();
        await AppFixture.WaitForPrinterAsync("ipps://127.0.0.1:8631/ipp/print/7104");
        await app.WaitForLogAsync("Printer synchronization ended");
        await app.WaitForDriverlessModelsAsync();

        app.Click("Sign out");

        await app.WaitForAsync("t1 Sign in", 60);
        Assert.DoesNotContain("zenmebex-cloud-client", AppFixture.Printers());
        // Only the key followed by a string value is ruled out, so the file may keep the key as
        // long as its value is no longer a string.
        Assert.DoesNotContain("AccessToken\":\"", File.ReadAllText(Path.Join(AppRun.DataDirectory(app.Home), "credentials.json")));
    }

    [Fact]
    public async Task PrintedJobIsDeliveredToTheCloudNodeAndReported()
    {
        await using var app = await StartSignedInAsync();
        await AppFixture.WaitForPrinterAsync("lpd://127.0.0.1:5515/7101");
        // A job sent while the sync still changes the queue finds it without its model.
        await app.WaitForLogAsync("Printer synchronization ended");
        await app.WaitForDriverlessModelsAsync();
        var file = Path.Join(AppContext.BaseDirectory, "scans", "invoice-1001.pdf");

        // WaitForExit waits only until lp has handed the job over; delivery is checked through the
        // app's output and the fixture's files.
        Process.Start("lp", ["-d", "zenmebex-cloud-client_VS-7101", "-t", "report", file])!.WaitForExit();

        await app.WaitForAsync("PRINTER: Follow Me", 60);
        var responses = File.ReadAllText(Path.Join(cloud.CloudDirectory, "delivered", "print-responses.json"));
        Assert.Contains("\"spoolerId\": 7101", responses);
        var delivered = Directory.GetFiles(Path.Join(cloud.CloudDirectory, "delivered", "cloud-node"));
        // The delivered file must be non-empty and contain the "%PDF" bytes somewhere, not
        // necessarily at its start.
        Assert.Contains(delivered, f => new FileInfo(f).Length > 0 && File.ReadAllBytes(f).AsSpan().IndexOf("%PDF"u8) >= 0);
    }

    [Fact]
    public async Task JobForAnUnavailablePrinterIsRedirectedFromTheUnavailablePage()
    {
        await using var app = await StartSignedInAsync();
        await AppFixture.WaitForPrinterAsync("ipps://127.0.0.1:8631/ipp/print/7104");
        // CUPS takes a driverless queue's jobs once it has made the queue's model.
        Assert.True(await app.WaitForDriverlessModelsAsync(), app.Output);
        app.Click("Print queue");
        await app.WaitForAsync("PrintQueuePage");

        Process.Start("lp", ["-d", "zenmebex-cloud-client_ND-7104", Path.Join(AppContext.BaseDirectory, "scans", "receipt-3001.pdf")])!.WaitForExit();
        await app.WaitForAsync("Reception is not available.", 60);
        await app.WaitForAsync("button: OK");
        // The picker's option 2 is Redirect, as the next wait confirms; the list's item 1 is then
        // chosen as the new printer.
        app.Type(app.Number("picker:") + " 2");
        await app.WaitForAsync("picker: Redirect");
        app.Type(app.Number("list (choose an item: N M):") + " 1");
        await app.WaitForAsync("(selected)");
        app.Click("button: OK");

        await app.WaitForAsync("PRINTER: Follow Me", 60);
    }

    [Fact]
    public async Task SettingsAreSavedAndTheScansOfTheWorkflowDownloaded()
    {
        await using var app = await StartSignedInAsync();
        // The folder is created beforehand, because the settings refuse a folder that does not
        // exist.
        var folder = Directory.CreateTempSubdirectory("scans-").FullName;
        app.Click("Settings");
        await app.WaitForAsync("SettingsPage");
        await app.WaitForAsync("button: SAVE");

        app.Type(app.NumberAfter("Folder") + " " + folder);
        // The workflow entries appear only after the list has loaded, so typing into the picker
        // before this could miss.
        await app.WaitForAsync("2) Invoices");
        app.Type(app.Number("picker:") + " 2");
        await app.WaitForAsync("picker: Invoices");
        app.Click("button: SAVE");
        await app.WaitForAsync("[notification] Settings saved.");
        app.Click("button: START DOWNLOADING");

        // This polls up to 300 times, 100 ms apart (about 30 s), for the chosen workflow's
        // invoice; no receipt may arrive with it.
        for (var i = 0; i < 300 && !File.Exists(Path.Join(folder, "invoice-1001.pdf")); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(Path.Join(folder, "invoice-1001.pdf")), app.Output);
        Assert.DoesNotContain(Directory.GetFiles(folder), f => f.Contains("receipt"));
    }
}
