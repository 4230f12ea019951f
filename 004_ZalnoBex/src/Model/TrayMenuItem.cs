using ZalnoBex.Model.Enum;

namespace ZalnoBex.Model;

/// <summary>
/// One entry of the tray menu: an action with its text, or a separator.
/// </summary>
public class TrayMenuItem
{
    public TrayMenuItem(TrayMenuAction action, string text)
    {
        Action = action;
        Text = text;
    }

    public TrayMenuItem(bool isSeparator)
    {
        IsSeparator = isSeparator;
        Action = TrayMenuAction.NONE;
        Text = string.Empty;
    }

    public TrayMenuAction Action { get; }

    public string Text { get; }

    public bool IsSeparator { get; }
}
