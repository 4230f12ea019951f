/*
 * Creates and configures NSMenuItem objects with raw message sends. A new item is allocated and
 * initialized in the constructor. Its action, target and title are set through write-only
 * properties that forward the argument's native pointer. SeparatorItem instead asks the NSMenuItem
 * class for a ready-made separator and wraps its pointer.
 */
using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

[Register("NSMenuItem")]
public class NSMenuItemBinding : NSObject
{
    public static readonly Selector AllocSelector = new("alloc");
    public static readonly Selector InitSelector = new("init");
    public static readonly Selector GetSeparatorItemSelector = new("separatorItem");
    public static readonly Selector SetActionSelector = new("setAction:");
    public static readonly Selector SetTargetSelector = new("setTarget:");
    public static readonly Selector SetTitleSelector = new("setTitle:");
    
#pragma warning disable CS8618, CA1707
    public NSMenuItemBinding(IntPtr handle) : base(handle)
    {
    }

    [Export("alloc")]
    public NSMenuItemBinding() : base(Class.GetHandle("NSMenuItem"))
    {
        Handle = Bindings.IntPtr_objc_msgSend(Handle, AllocSelector.Handle);
        // init may return a different object than alloc did, so Handle takes the returned pointer.
        Handle = Bindings.IntPtr_objc_msgSend(Handle, InitSelector.Handle);
    }

    public static NSMenuItemBinding SeparatorItem
    {
        // separatorItem is a class method, so the selector is performed on the NSMenuItem class
        // object and the result's Handle is wrapped; each read builds a new wrapper.
        [Export("separatorItem")]
        get => new(
            ObjCRuntime.Runtime.GetNSObject(Class.GetHandle("NSMenuItem"))
                .PerformSelector(NSMenuItemBinding.GetSeparatorItemSelector).Handle
        );
    }

    public Selector Action
    {
        [Export("setAction:")]
        set => Bindings.Void_objc_msgSend_IntPtr(Handle, NSMenuItemBinding.SetActionSelector.Handle, value.Handle);
    }

    public NSObject Target
    {
        [Export("setTarget:")]
        set => Bindings.Void_objc_msgSend_IntPtr(Handle, NSMenuItemBinding.SetTargetSelector.Handle, value.Handle);
    }

    public NSString? Title
    {
        // value! is dereferenced directly, so a null title ends in a NullReferenceException before
        // setTitle: is sent.
        [Export("setTitle:")]
        set => Bindings.Void_objc_msgSend_IntPtr(Handle, NSMenuItemBinding.SetTitleSelector.Handle, value!.Handle);
    }
#pragma warning restore CA1707, CS8618
}
