/*
 * Registers the Objective-C app delegate, which builds the app through MauiProgram.CreateMauiApp.
 */
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace ZalnoBex
{
    [Register("AppDelegate")]
    public class AppDelegate : MauiUIApplicationDelegate
    {
        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
