/*
 * Wraps the AppKit shared application object and drives it through raw Objective-C message sends.
 * Each instance method sends one cached selector to the wrapped handle through the Bindings
 * helpers. InitializeButtons goes through the application's windows array as read at call time,
 * disables each window's zoom button and points its close button at NSCallbackBinding.Instance
 * with the hide: action.
 */
using ObjCRuntime;
using Foundation;

namespace ZalnoBex.Binding;

internal class NSApplicationBinding : NSObject, INSObjectFactory, INativeObject
{
    public static NSApplicationBinding SharedApplication
    {
        get
        {
            // Looks up the NSApplication class, sends sharedApplication and wraps the returned
            // handle, so every read builds a new wrapper around the same native object.
            return new NSApplicationBinding(
                Runtime.GetNSObject(Class.GetHandle("NSApplication")).PerformSelector(SharedApplicationSelector).Handle);
        }
    }

    public static void InitializeButtons()
    {
        Selector sel = new Selector("standardWindowButton:");
        var windows = (NSArray)SharedApplication.PerformSelector(new Selector("windows"));
        for (nuint i = 0; i < windows.Count; i++)
        {
            var item = windows.ValueAt(i);
            nint windowHandle = item.Handle;
            if (windowHandle != IntPtr.Zero)
            {
                // Argument 2 is the AppKit zoom button constant, and a non-null button then gets
                // its Enabled key set to false through key-value coding.
                nint zoomButton = Bindings.IntPtr_objc_msgSend_UInt(windowHandle, sel.Handle, 2);
                if (zoomButton != IntPtr.Zero)
                {
                    Runtime.GetNSObject(zoomButton)?.SetValueForKey(NSNumber.FromBoolean(false), new NSString("Enabled"));
                }

                // Argument 0 is the close button, and replacing its target and action makes a
                // click send hide: to the callback object rather than its default action.
                nint closeButton = Bindings.IntPtr_objc_msgSend_UInt(windowHandle, sel.Handle, 0);
                if (closeButton != IntPtr.Zero)
                {
                    Bindings.Void_objc_msgSend_IntPtr(closeButton, new Selector("setTarget:").Handle, NSCallbackBinding.Instance.Handle);
                    Bindings.Void_objc_msgSend_IntPtr(closeButton, new Selector("setAction:").Handle, NSCallbackBinding.HideSelector.Handle);
                }
            }
        }
    }

    public NSApplicationBinding(nint handle)
        : base((NativeHandle)handle)
    {
    }

    public virtual void Terminate()
    {
        // The application itself is passed as the sender argument of terminate:, as Hide and
        // Unhide do for hide: and unhide:.
        Bindings.Void_objc_msgSend_IntPtr(Handle, TerminateSelector.Handle, Handle);
    }

    public virtual void Hide()
    {
        Bindings.Void_objc_msgSend_IntPtr(Handle, HideSelector.Handle, Handle);
    }

    public virtual void Unhide()
    {
        Bindings.Void_objc_msgSend_IntPtr(Handle, UnhideSelector.Handle, Handle);
    }

    public virtual bool SetActivationPolicy(nint activationPolicy)
    {
        // Returns the native BOOL reply, which is false when AppKit refuses the requested policy.
        return Bindings.Bool_objc_msgSend_IntPtr(Handle, SetActivationPolicySelector.Handle, activationPolicy);
    }

    public virtual void ActivateIgnoringOtherApps(bool flag)
    {
        Bindings.Void_objc_msgSend_bool(Handle, ActivateIgnoringOtherAppsSelector.Handle, flag);
    }

    public static readonly Selector ActivateIgnoringOtherAppsSelector = new Selector("activateIgnoringOtherApps:");

    public static readonly Selector HideSelector = new Selector("hide:");

    public static readonly Selector SetActivationPolicySelector = new Selector("setActivationPolicy:");

    public static readonly Selector SharedApplicationSelector = new Selector("sharedApplication");

    public static readonly Selector TerminateSelector = new Selector("terminate:");

    public static readonly Selector UnhideSelector = new Selector("unhide:");

    public static NSObject _Xamarin_ConstructNSObject(NativeHandle nativeHandle)
    {
        return new NSApplicationBinding(nativeHandle);
    }

    public static INativeObject _Xamarin_ConstructINativeObject(NativeHandle nativeHandle, bool owns)
    {
        var res = new NSApplicationBinding(nativeHandle);
        // When owns is true the caller hands over its reference, so it is released once the
        // wrapper exists.
        if (res != null && owns)
            Runtime.TryReleaseINativeObject(res);
        return res;
    }
}
