/*
 * Configures a status item obtained from NSStatusBarBinding.StatusItemWithLength. Menu attaches an
 * NSMenuBinding, Button returns the item's button so an image can be set on it, and DoubleAction
 * sets the selector sent on a double click. Every setter passes native handles through
 * objc_msgSend.
 */
using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

[Register("NSStatusItem")]
public class NSStatusItemBinding : NSObject
{
    public static readonly Selector ButtonSelector = new("button");
    public static readonly Selector SetMenuSelector = new("setMenu:");
    public static readonly Selector SetDoubleActionSelector = new("setDoubleAction:");
    
#pragma warning disable CS8618, CA1707
    public NSStatusItemBinding(nint handle) : base(handle)
    {
    }

    public virtual NSMenuBinding Menu
    {
        [Export("setMenu:")]
        set => Bindings.Void_objc_msgSend_IntPtr(Handle, NSStatusItemBinding.SetMenuSelector.Handle, value.Handle);
    }

    public virtual NSButtonBinding Button
    {
        [Export("button")]
        get => new(
            Runtime.GetNSObject(Bindings.IntPtr_objc_msgSend(Handle, NSStatusItemBinding.ButtonSelector.Handle)).Handle
        );
    }

    public virtual Selector DoubleAction
    {
        [Export("setDoubleAction:")]
        set => Bindings.Void_objc_msgSend_IntPtr(Handle, NSStatusItemBinding.SetDoubleActionSelector.Handle, value.Handle);
    }
#pragma warning restore CA1707, CS8618
}
