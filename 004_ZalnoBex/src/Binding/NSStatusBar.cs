using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;
using CoreFoundation;


namespace ZalnoBex.Binding;

/// <summary>
/// NSStatusBar class for binding objc object for the client
/// </summary>
public class NSStatusBar : NSObject
{
    private static NSStatusBar? _runtimeInstance;
   
    /// <summary>
    /// Gets the system status bar.
    /// </summary>
    /// <value>
    /// The system status bar.
    /// </value>
    public static NSStatusBar RUNTIME_INSTANCE
    {
        get
        {
            if (_runtimeInstance == null)
            {
                // This wraps the NSStatusBar class object, not a status bar. SystemStatusBar must
                // be read from it before items are created.
                _runtimeInstance = new NSStatusBar(Class.GetHandle("NSStatusBar"));
            }

            return _runtimeInstance;
        }
    }
    
    /// <summary>
    /// Gets the system status bar.
    /// </summary>
    /// <value>
    /// The system status bar.
    /// </value>
    public virtual NSStatusBar SystemStatusBar => new(Runtime.GetNSObject(this.Handle)
        .PerformSelector(SystemStatusBarSelector).Handle);

    /// <summary>
    /// Initializes a new instance of the <see cref="NSStatusBar"/> class.
    /// </summary>
    /// <param name="handle">The handle.</param>
    public NSStatusBar(nint handle) : base((NativeHandle) handle)
    {
    }

    /// <summary>
    /// The system status bar selector
    /// </summary>
    public static readonly Selector SystemStatusBarSelector = new Selector("systemStatusBar");

    /// <summary>
    /// The status item with length selector
    /// </summary>
    public static readonly Selector StatusItemWithLengthSelector = new Selector("statusItemWithLength:");
    
    /// <summary>
    /// Statuses the item with length.
    /// </summary>
    /// <param name="length">The length.</param>
    /// <returns></returns>
    public virtual NSStatusItem StatusItemWithLength(NFloat length)
    {
        // The length is a CGFloat, hence the nfloat send variant. It must be called on the
        // SystemStatusBar result, not on RUNTIME_INSTANCE. AppKit removes a status item that
        // nothing holds, so the caller must keep the result.
        return new NSStatusItem(Runtime.GetNSObject(Bindings.IntPtr_objc_msgSend_nfloat(Handle, StatusItemWithLengthSelector.Handle, length)).Handle);
    }
}
