using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

/// <summary>
/// NSMenu class for binding objc object for the client
/// </summary>
public class NSMenu : NSObject
{
    /// <summary>
    /// The alloc selector
    /// </summary>
    public static readonly Selector AllocSelector = new("alloc");
    public static readonly Selector InitSelector = new("init");
    
    /// <summary>
    /// constructor of NSMenu
    /// </summary>
    /// <param name="handle"></param>
    public NSMenu(IntPtr handle): base(handle)
    {
    }
 
    /// <summary>
    /// The default constructor
    /// </summary>
    public NSMenu() : base(Class.GetHandle("NSMenu"))
    {
        // Alloc is sent to the class handle, and the returned object replaces Handle.
        Handle = Bindings.IntPtr_objc_msgSend(Handle, AllocSelector.Handle);
        // init may return a different object than alloc did, so Handle takes the returned pointer.
        Handle = Bindings.IntPtr_objc_msgSend(Handle, InitSelector.Handle);
    }
    
    /// <summary>
    /// The Add item selector
    /// </summary>
    public static readonly Selector AddItemSelector = new("addItem:");

    /// <summary>
    /// Adds the item.
    /// </summary>
    /// <param name="nsMenuItem">The ns menu item.</param>
    public virtual void AddItem(NSMenuItem nsMenuItem)
    {
        // Passes the item's native handle, so the item must already wrap a native object.
        Bindings.Void_objc_msgSend_IntPtr(Handle, AddItemSelector.Handle, nsMenuItem.Handle);
    }
}
