/*
 * Entry point: starts the UIKit application loop with AppDelegate as the delegate class.
 */
namespace ZalnoBex;

public class Program
{
    private static void Main(string[] args)
    {
        UIKit.UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
