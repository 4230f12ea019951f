/*
 * Wraps the native AppKit status item with write-only Menu and DoubleAction properties and a
 * Button getter. Each one sends a raw objc_msgSend through Bindings, using a selector that is
 * created once and kept in a static field.
 */
using System;

using AppKit;
using CoreGraphics;
using Foundation;
using Network;
using ObjCRuntime;

namespace ZalnoBex.Binding;

[Preserve (AllMembers = true)]
[Register("NSStatusItem", true)]
public class NSStatusItem : NSObject, INativeObject, INSObjectFactory
{
	public static readonly Selector SetMenuSelector = new Selector ("setMenu:");
	
	public static readonly Selector ButtonSelector = new Selector ("button");
	
	public static readonly Selector SetDoubleActionSelector = new Selector ("setDoubleAction:");
	
	public virtual NSMenu Menu {
		set {
			Bindings.Void_objc_msgSend_IntPtr (this.Handle, NSStatusItem.SetMenuSelector.Handle, value.Handle);
		}
	}

	public virtual NSStatusBarButton Button {
		get {
			// Each read sends button again and builds a new NSStatusBarButton around the returned
			// handle. A nil reply makes GetNSObject return null, and reading Handle on it then
			// throws.
			return new NSStatusBarButton (Runtime.GetNSObject (Bindings.IntPtr_objc_msgSend (this.Handle, NSStatusItem.ButtonSelector.Handle)).Handle);
		}
	}
	
	public virtual Selector DoubleAction {
		set {
			// The selector's own handle is the argument, so the native item stores the selector
			// itself rather than an object.
			Bindings.Void_objc_msgSend_IntPtr (this.Handle, NSStatusItem.SetDoubleActionSelector.Handle, value.Handle);
		}
	}

	public static NSObject _Xamarin_ConstructNSObject (NativeHandle nativeHandle)
	{
		return new NSStatusItem ((nint) nativeHandle);
	}
	public static INativeObject _Xamarin_ConstructINativeObject(NativeHandle nativeHandle, bool owns) {
		NSStatusItem result = new NSStatusItem ((nint) nativeHandle);
		if (result != null && owns)
			Runtime.TryReleaseINativeObject(result);
		return result;
	}

	public NSStatusItem (nint handle) : base ((ObjCRuntime.NativeHandle)(handle))
	{
	}
}
