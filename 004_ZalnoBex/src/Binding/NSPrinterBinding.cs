using CoreFoundation;
using Foundation;
using ObjCRuntime;

namespace ZalnoBex.Binding;

/// <summary>
/// NSPrinter native class for binding objc object for the client
/// </summary>
public static class NSPrinterBinding
{
    /// <summary>
    /// Gets the printer names.
    /// </summary>
    /// <returns></returns>
    public static string[]? GetPrinterNames()
    {
        var printerClass = Class.GetHandle("NSPrinter");
        var printerNamesSelector = Selector.GetHandle("printerNames");
        // printerNames is a class method, so the message goes to the NSPrinter class handle.
        var array = Runtime.GetNSObject<NSArray>(Bindings.IntPtr_objc_msgSend(printerClass, printerNamesSelector));

        // Returns null when no array object comes back. Otherwise the native names are converted
        // to managed strings.
        return array == null ? null : CFArray.StringArrayFromHandle(array.Handle);
    }
}
