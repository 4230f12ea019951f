using ZalnoBex.Event.Impl;
using ZenmeBex.Event;

namespace ZalnoBex;

public partial class App : Application
{
    private readonly IEventBus _eventBus;

    public App(IEventBus eventBus)
    {
        InitializeComponent();
        _eventBus = eventBus;
    }

    /// <summary>
    /// The main window, around the app's Shell; null until the platform asked for it.
    /// </summary>
    public static Window? Window { get; private set; }

    /// <summary>
    /// A further window around the page; the caller opens it with Application.OpenWindow.
    /// </summary>
    public static Window CreateSecondaryWindow(Page page) => new(page) { Title = page.Title };

    /// <summary>
    /// The app's parts are set up (StartEvent) before the main window is made; the window's end
    /// is the app's end (EndEvent).
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        _eventBus.Event(new StartEvent());
        var window = new Window(new AppShell()) { Title = "ZenmeBex Cloud Client" };
        window.Destroying += (_, _) => _eventBus.Event(new EndEvent());
        Window = window;
        return window;
    }

    /// <summary>
    /// Runs once the main window exists in Windows.
    /// </summary>
    protected override void OnStart()
    {
        base.OnStart();
        _eventBus.Event(new AfterStartEvent());
    }
}
