/*
 * Wraps an existing native NSFileHandle by its handle and has no alloc path of its own.
 * NSPipeBinding.ReadHandle creates its instances, and its read method is exported under the
 * readDataToEndOfFile selector.
 */
using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

[Register("NSFileHandle")]
public class NSFileHandleBinding : NSObject
{
    public static readonly Selector ReadDataToEndOfFileSelector = new("readDataToEndOfFile");
    
#pragma warning disable CS8618, CA1707
    public NSFileHandleBinding(nint handle) : base(handle)
    {
    }

    [Export("readDataToEndOfFile")]
    public virtual NSDataBinding ReadDataToEndOfFile() => null!;
#pragma warning restore CA1707, CS8618
}
