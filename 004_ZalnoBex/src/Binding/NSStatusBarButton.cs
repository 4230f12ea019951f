/*
 * Wraps the native AppKit status-bar button so managed code can set its image by sending setImage:
 * straight through Bindings, and gives the Xamarin runtime factory methods to build the wrapper
 * from a native handle.
 */
using System.Drawing;

using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

[Preserve (AllMembers = true)]
[Register("NSStatusBarButton", true)]
public class NSStatusBarButton : NSObject, INativeObject, INSObjectFactory
{
	public static readonly Selector SetImageSelector = new Selector ("setImage:");

	public AppKit.NSImage Image {
		set {
			// A null value throws here before any message is sent, because its Handle is read
			// first.
			Bindings.Void_objc_msgSend_IntPtr (this.Handle, NSStatusBarButton.SetImageSelector.Handle, value.Handle);
		}
	}

	public static NSObject _Xamarin_ConstructNSObject (NativeHandle nativeHandle)
	{
		return new NSStatusBarButton (nativeHandle);
	}
	public static INativeObject _Xamarin_ConstructINativeObject(NativeHandle nativeHandle, bool owns) {
		NSStatusBarButton result = new NSStatusBarButton (nativeHandle);
		if (result != null && owns)
			Runtime.TryReleaseINativeObject(result);
		return result;
	}

	public NSStatusBarButton (ObjCRuntime.NativeHandle handle) : base (handle)
	{
	}
}
