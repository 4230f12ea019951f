using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

/// <summary>
/// NSMenuItem class for binding objc object for the client
/// </summary>
public class NSMenuItem : NSObject
{
    /// <summary>
    /// NSMenuItem constructor
    /// </summary>
    /// <param name="handle"></param>
    public NSMenuItem(NativeHandle handle) : base(handle)
    {
    }

    /// <summary>
    /// The alloc selector
    /// </summary>
    public static readonly Selector AllocSelector = new Selector("alloc");
    public static readonly Selector InitSelector = new Selector("init");
    
    /// <summary>
    /// The default NSMenuItem constructor
    /// </summary>
    public NSMenuItem() : base(Class.GetHandle("NSMenuItem"))
    {
        // Alloc is sent to the class handle, and the returned object replaces Handle.
        Handle = Bindings.IntPtr_objc_msgSend(Handle, AllocSelector.Handle);
        // init may return a different object than alloc did, so Handle takes the returned pointer.
        Handle = Bindings.IntPtr_objc_msgSend(Handle, InitSelector.Handle);
    }

    /// <summary>
    /// The Separator item
    /// </summary>
    public static readonly Selector GetSeparatorItemSelector = new Selector("separatorItem");

    /// <summary>
    /// Gets the separator item.
    /// </summary>
    /// <value>
    /// The separator item.
    /// </value>
    public static NSMenuItem SeparatorItem => new(Runtime.GetNSObject(Class.GetHandle("NSMenuItem")).PerformSelector(GetSeparatorItemSelector).Handle);
    
    /// <summary>
    /// The setAction selector
    /// </summary>
    public static readonly Selector SetActionSelector = new Selector("setAction:");

    /// <summary>
    /// Sets the action.
    /// </summary>
    /// <value>
    /// The action.
    /// </value>
    public Selector? Action
    {
        set
        {
            // Write-only. The value must not be null, because its handle is read without a check.
            Bindings.Void_objc_msgSend_IntPtr(Handle, SetActionSelector.Handle, value!.Handle);
        }
    }
    
    /// <summary>
    /// The setTarget selector
    /// </summary>
    public static readonly Selector SetTargetSelector = new Selector("setTarget:");
    
    /// <summary>
    /// Sets the target.
    /// </summary>
    /// <value>
    /// The target.
    /// </value>
    public NSObject? Target
    {
        set
        {
            // AppKit does not retain a menu item's target, so the object passed here must be kept
            // alive elsewhere. NSCallbackBinding.Instance stays alive through its static field.
            Bindings.Void_objc_msgSend_IntPtr(Handle, SetTargetSelector.Handle, value!.Handle);
        }
    }

    /// <summary>
    /// The setTitle selector
    /// </summary>
    public static readonly Selector SetTitleSelector = new Selector("setTitle:");
    
    /// <summary>
    /// Sets the title.
    /// </summary>
    /// <value>
    /// The title.
    /// </value>
    public NSString? Title
    {
        set
        {
            // Write-only. The value must not be null.
            Bindings.Void_objc_msgSend_IntPtr(Handle, SetTitleSelector.Handle, value!.Handle);
        }
    }
}
