/*
 * Reaches the system status bar and creates status items on it. RUNTIME_INSTANCE wraps the
 * NSStatusBar class pointer itself, so SystemStatusBar, sent to it, acts as a class message
 * returning the shared bar. StatusItemWithLength is then called on that returned bar.
 */
using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

[Register("NSStatusBar")]
public class NSStatusBarBinding : NSObject
{
    private static NSStatusBarBinding? _runtimeInstance;
    /// <summary>
    /// Created on the first read and reused on later reads.
    /// </summary>
    public static NSStatusBarBinding RUNTIME_INSTANCE =>
        _runtimeInstance ??= new NSStatusBarBinding(Class.GetHandle("NSStatusBar"));

    public static readonly Selector SystemStatusBarSelector = new("systemStatusBar");
    public static readonly Selector StatusItemWithLengthSelector = new("statusItemWithLength:");
    
#pragma warning disable CS8618, CA1707
    public NSStatusBarBinding(nint handle) : base(handle)
    {
    }

    public virtual NSStatusBarBinding SystemStatusBar
    {
        [Export("systemStatusBar")]
        get => new(ObjCRuntime.Runtime.GetNSObject(Handle).PerformSelector(NSStatusBarBinding.SystemStatusBarSelector).Handle);
    }

    [Export("statusItemWithLength:")]
    public virtual NSStatusItemBinding StatusItemWithLength(nfloat length) =>
        new(ObjCRuntime.Runtime.GetNSObject(
            Bindings.IntPtr_objc_msgSend_nfloat(Handle, NSStatusBarBinding.StatusItemWithLengthSelector.Handle, length)
        ).Handle);
#pragma warning restore CA1707, CS8618
}
