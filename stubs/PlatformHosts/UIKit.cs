// Stand-in for UIKit.UIApplication.Main and Foundation.RegisterAttribute (iOS / Mac Catalyst): Main creates the
// application delegate of the given type, which builds and launches the MAUI app, and runs the main thread's
// loop until the app ends itself.
using Microsoft.Maui;
using PlatformHosts;

namespace UIKit
{
    public static class UIApplication
    {
        public static void Main(string[]? args, Type? principalClass, Type? delegateType)
        {
            if (delegateType is null || !typeof(MauiUIApplicationDelegate).IsAssignableFrom(delegateType))
            {
                throw new ArgumentException("The delegate type must derive from MauiUIApplicationDelegate.", nameof(delegateType));
            }

            var loop = new MainLoop();
            loop.Post(_ =>
            {
                var appDelegate = (MauiUIApplicationDelegate)Activator.CreateInstance(delegateType)!;
                appDelegate.FinishedLaunching(loop, args ?? []);
            }, null);
            loop.Run();
            Environment.Exit(0);
        }
    }
}

namespace Foundation
{
    /// <summary>Names a class for the Objective-C runtime; the stand-in host creates the delegate from its type.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) => Name = name;

        public string Name { get; }
    }
}
