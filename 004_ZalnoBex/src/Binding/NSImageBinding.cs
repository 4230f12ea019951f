/*
 * Wraps an Objective-C NSImage by sending messages straight through the objc_msgSend helpers in
 * Bindings, keeping the current object pointer in Handle. The parameterless constructor only
 * allocates, so InitWithContentsOfFile has to be called next to initialize the object. That call
 * replaces Handle with the pointer the init message returns.
 */
using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

[Register("NSImage")]
public class NSImageBinding : NSObject
{
    public static readonly ObjCRuntime.Selector AllocSelector = new("alloc");
    public static readonly ObjCRuntime.Selector InitWithContentsOfFileSelector = new("initWithContentsOfFile:");
    public static readonly ObjCRuntime.Selector SetTemplateSelector = new("setTemplate:");
    
#pragma warning disable CS8618, CA1707
    public NSImageBinding(nint handle) : base(handle)
    {
    }

    [Export("alloc")]
    public NSImageBinding() : base(Class.GetHandle("NSImage"))
    {
        // base receives the NSImage class pointer, so alloc is sent to the class, and Handle then
        // becomes the new, still uninitialized instance.
        Handle = Bindings.IntPtr_objc_msgSend(Handle, AllocSelector.Handle);
    }

    public virtual bool Template
    {
        [Export("setTemplate:")]
        set => Bindings.Void_objc_msgSend_bool(Handle, NSImageBinding.SetTemplateSelector.Handle, value);
    }

    [Export("initWithContentsOfFile:")]
    public virtual void InitWithContentsOfFile(IntPtr imagePathHandle)
    {
        Handle = Bindings.IntPtr_objc_msgSend_IntPtr(Handle, NSImageBinding.InitWithContentsOfFileSelector.Handle, imagePathHandle);
    }
#pragma warning restore CA1707, CS8618
}
