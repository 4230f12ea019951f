/*
 * Builds an NSMenu through raw message sends. The constructor allocates and initializes an
 * instance. AddItem appends an item by passing that item's Handle, so the item must already be
 * constructed.
 */
using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

[Register("NSMenu")]
public class NSMenuBinding : NSObject
{
    public static readonly Selector AllocSelector = new("alloc");
    public static readonly Selector InitSelector = new("init");
    public static readonly Selector AddItemSelector = new("addItem:");
    
#pragma warning disable CS8618, CA1707
    public NSMenuBinding(nint handle) : base(handle)
    {
    }

    [Export("alloc")]
    public NSMenuBinding() : base(Class.GetHandle("NSMenu"))
    {
        // Handle starts as the NSMenu class pointer given to base, so alloc here is a class
        // message that produces the instance.
        Handle = Bindings.IntPtr_objc_msgSend(Handle, AllocSelector.Handle);
        // init may return a different object than alloc did, so Handle takes the returned pointer.
        Handle = Bindings.IntPtr_objc_msgSend(Handle, InitSelector.Handle);
    }

    [Export("addItem:")]
    public virtual void AddItem(NSMenuItemBinding nsMenuItem)
    {
        Bindings.Void_objc_msgSend_IntPtr(Handle, AddItemSelector.Handle, nsMenuItem.Handle);
    }
#pragma warning restore CA1707, CS8618
}
