/*
 * Runs an external program through NSTask. The caller constructs the task, sets the launch path,
 * the arguments and optionally a pipe for standard output, and then calls Launch. To block until
 * the process ends, WaitUntilExit follows. The setters only forward native pointers, so every
 * value must already exist when it is assigned.
 */
using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

[Register("NSTask")]
public class NSTaskBinding : NSObject
{
    public static readonly Selector AllocSelector = new("alloc");
    public static readonly Selector InitSelector = new("init");
    public static readonly Selector LaunchSelector = new("launch");
    public static readonly Selector SetArgumentsSelector = new("setArguments:");
    public static readonly Selector SetLaunchPathSelector = new("setLaunchPath:");
    public static readonly Selector SetStandardOutputSelector = new("setStandardOutput:");
    public static readonly Selector WaitUntilExitSelector = new("waitUntilExit");
    
#pragma warning disable CS8618, CA1707
    public NSTaskBinding(nint handle) : base(handle)
    {
    }

    [Export("alloc")]
    public NSTaskBinding() : base(Class.GetHandle("NSTask"))
    {
        Handle = Bindings.IntPtr_objc_msgSend(Handle, AllocSelector.Handle);
        // init may return a different object than alloc did, so Handle takes the returned pointer.
        Handle = Bindings.IntPtr_objc_msgSend(Handle, InitSelector.Handle);
    }

    public NSString? LaunchPath
    {
        // Both LaunchPath and Arguments dereference value!, so assigning null throws a
        // NullReferenceException rather than clearing the setting.
        [Export("setLaunchPath:")]
        set => Bindings.Void_objc_msgSend_IntPtr(Handle, NSTaskBinding.SetLaunchPathSelector.Handle, value!.Handle);
    }

    public NSArray? Arguments
    {
        // The whole list goes over as one NSArray pointer; its elements reach the program as
        // separate arguments.
        [Export("setArguments:")]
        set => Bindings.Void_objc_msgSend_IntPtr(Handle, NSTaskBinding.SetArgumentsSelector.Handle, value!.Handle);
    }

    public NSPipeBinding StandardOutput
    {
        [Export("setStandardOutput:")]
        set => Bindings.Void_objc_msgSend_IntPtr(Handle, NSTaskBinding.SetStandardOutputSelector.Handle, value.Handle);
    }

    [Export("launch")]
    public virtual void Launch()
    {
        Bindings.Void_objc_msgSend(Handle, NSTaskBinding.LaunchSelector.Handle);
    }

    [Export("waitUntilExit")]
    public virtual void WaitUntilExit()
    {
        // Blocks the calling thread until the launched process finishes, so it only has meaning
        // after Launch.
        Bindings.Void_objc_msgSend(Handle, NSTaskBinding.WaitUntilExitSelector.Handle);
    }
#pragma warning restore CA1707, CS8618
}
