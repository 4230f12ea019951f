/*
 * Restyles the native controls behind MAUI Entry, ImageButton and Picker views on Mac Catalyst by
 * appending a Custom action to each handler's mapper. UpdateMacCatalystStyles registers all three.
 * Each action runs when a handler maps its view, so registration has to happen before those views
 * get their handlers. Entry and Picker share a flat look: no border or corner radius, left
 * padding, and a line in the primary color underneath.
 */
using Microsoft.Maui.Handlers;
using CoreGraphics;
using UIKit;

namespace ZalnoBex.Helpers;

public static class Styles
{

    public static readonly UIColor ZenmeBexPrimary = UIColor.FromRGB(71, 190, 125);

    public static void UpdateMacCatalystStyles()
    {
        UpdateMacCatalystEntryStyle();
        UpdateMacCatalystImageButtonStyle();
        UpdateMacCatalystPickerStyle();
    }

    public static void UpdateMacCatalystEntryStyle()
    {
        EntryHandler.Mapper.AppendToMapping("Custom", (handler, view) =>
        {
            // Custom styling code
            handler.PlatformView.BorderStyle = UITextBorderStyle.None;
            handler.PlatformView.Layer.CornerRadius = 0;
            // An empty 20-point view that is always shown acts as left padding for the text.
            handler.PlatformView.LeftView = new UIKit.UIView(new CoreGraphics.CGRect(0, 0, 20, 20));
            handler.PlatformView.LeftViewMode = UITextFieldViewMode.Always;
            // Sets the caret color through key-value coding on the text input traits. The
            // null-conditional skips the set if that key yields nothing.
            handler.PlatformView.ValueForKey(new Foundation.NSString("textInputTraits"))?.SetValueForKey(UIColor.Black, new Foundation.NSString("insertionPointColor"));

            handler.PlatformView.Layer.BorderColor = ZenmeBexPrimary.CGColor;
            handler.PlatformView.Layer.BorderWidth = 0;

            //Shadown
            handler.PlatformView.Layer.ShadowOffset = new CGSize(0.0f, 1.0f);
            // With zero radius, full opacity and a one-point downward offset, the shadow draws as
            // a sharp one-point line in the primary color under the field.
            handler.PlatformView.Layer.ShadowOpacity = 1.0f;
            handler.PlatformView.Layer.ShadowRadius = 0.0f;
            handler.PlatformView.Layer.ShadowColor = ZenmeBexPrimary.CGColor;
        });
    }

    public static void UpdateMacCatalystImageButtonStyle()
    {
        // Insets the image by 18 points on every side, so a 60-point button leaves 24 points for
        // the image in each direction.
        ImageButtonHandler.Mapper.AppendToMapping("Custom", (handler, view) =>
        {
            // Custom styling code
            handler.PlatformView.ImageEdgeInsets = new UIEdgeInsets(18, 18, 18, 18); // Adjust image size within button
        });
    }

    public static void UpdateMacCatalystPickerStyle()
    {
        PickerHandler.Mapper.AppendToMapping("Custom", (handler, view) =>
        {
            // Same padding and underline as the entry, but the padding is 10 points wide and the
            // caret color is left unchanged.
            handler.PlatformView.LeftView = new UIKit.UIView(new CoreGraphics.CGRect(0, 0, 10, 10));
            handler.PlatformView.LeftViewMode = UITextFieldViewMode.Always;
            handler.PlatformView.Layer.CornerRadius = 0;
            handler.PlatformView.Layer.BorderColor = ZenmeBexPrimary.CGColor;
            handler.PlatformView.Layer.BorderWidth = 0;

            //Shadown
            handler.PlatformView.Layer.ShadowOffset = new CGSize(0.0f, 1.0f);
            handler.PlatformView.Layer.ShadowOpacity = 1.0f;
            handler.PlatformView.Layer.ShadowRadius = 0.0f;
            handler.PlatformView.Layer.ShadowColor = ZenmeBexPrimary.CGColor;
        });
    }
}
