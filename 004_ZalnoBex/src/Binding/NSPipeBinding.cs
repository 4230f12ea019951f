/*
 * Creates an NSPipe with alloc and init and exposes its reading end. NSTaskBinding.StandardOutput
 * accepts this pipe, so a task's output can be read back through ReadHandle.
 */
using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

[Register("NSPipe")]
public class NSPipeBinding : NSObject
{
    public static readonly Selector AllocSelector = new("alloc");
    public static readonly Selector InitSelector = new("init");
    public static readonly Selector GetFileHandleForReadingSelector = new("fileHandleForReading");
    
#pragma warning disable CS8618, CA1707
    public NSPipeBinding(nint handle) : base(handle)
    {
    }

    [Export("alloc")]
    public NSPipeBinding() : base(Class.GetHandle("NSPipe"))
    {
        Handle = Bindings.IntPtr_objc_msgSend(Handle, AllocSelector.Handle);
        // init may return a different object than alloc did, so Handle takes the returned pointer.
        Handle = Bindings.IntPtr_objc_msgSend(Handle, InitSelector.Handle);
    }

    public NSFileHandleBinding ReadHandle
    {
        // Each read sends fileHandleForReading again and wraps the returned pointer in a new
        // NSFileHandleBinding.
        [Export("fileHandleForReading")]
        get => new(Bindings.IntPtr_objc_msgSend(Handle, GetFileHandleForReadingSelector.Handle));
    }
#pragma warning restore CA1707, CS8618
}
