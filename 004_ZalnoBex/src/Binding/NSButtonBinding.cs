/*
 * Exposes the native NSButton class with one write-only image property, which sends setImage:
 * straight through objc_msgSend.
 */
using Foundation;

namespace ZalnoBex.Binding;

[Register("NSButton")]
public class NSButtonBinding : NSObject
{
    public static readonly ObjCRuntime.Selector SetImageSelector = new ObjCRuntime.Selector("setImage:");

#pragma warning disable CS8618, CA1707
    public NSButtonBinding(nint handle) : base(handle)
    {
    }

    public NSImageBinding Image
    {
        // Passes the image's native handle as the only argument, so assigning a null image throws
        // when its Handle is read.
        [Export("setImage:")]
        set => Bindings.Void_objc_msgSend_IntPtr(Handle, SetImageSelector.Handle, value.Handle);
    }
#pragma warning restore CA1707, CS8618
}
