/*
 * An empty managed type that serves as the return type of NSFileHandleBinding.ReadDataToEndOfFile.
 */
using Foundation;

namespace ZalnoBex.Binding;

public class NSDataBinding : NSObject
{
}
