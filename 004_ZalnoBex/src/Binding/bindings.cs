/*
 * Declares typed entry points into the Objective-C runtime's objc_msgSend. Every one binds the
 * same native symbol but has a different managed signature. The name gives the return type, then
 * the argument types that follow the selector, so a caller such as the status-item wrappers picks
 * the one that matches the native method it sends.
 */
using System;
using System.Runtime.InteropServices;

using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

public static class Bindings
{
	[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="objc_msgSend")]
	public static extern bool Bool_objc_msgSend_IntPtr (nint receiver, nint selector, nint arg1);

	[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="objc_msgSend")]
	public static extern nint IntPtr_objc_msgSend_UInt (nint receiver, nint selector, uint arg1);

	/// <summary>
	/// NFloat matches the native CGFloat width, so it can be passed where a method takes a CGFloat.
	/// </summary>
	[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="objc_msgSend")]
	public static extern nint IntPtr_objc_msgSend_nfloat (nint receiver, nint selector, NFloat arg1);

	[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="objc_msgSend")]
	public static extern nint IntPtr_objc_msgSend_IntPtr (nint receiver, nint selector, nint arg1);

	[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="objc_msgSend")]
	public static extern nint IntPtr_objc_msgSend (nint receiver, nint selector);

	[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="objc_msgSend")]
	public static extern nint Void_objc_msgSend (nint receiver, nint selector);

	[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="objc_msgSend")]
	public static extern void Void_objc_msgSend_IntPtr (nint receiver, nint selector, nint arg1);

	[DllImport ("/usr/lib/libobjc.dylib", EntryPoint="objc_msgSend")]
	public static extern void Void_objc_msgSend_bool (nint receiver, nint selector, bool arg1);
}
