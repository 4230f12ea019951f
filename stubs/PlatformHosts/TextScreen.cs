// Stand-in for the screen: the tray icon and the visible windows are shown in text on standard output, and a
// person works them by typing lines on standard input. Nothing is drawn.
//
// Output
//   [tray menu]            the tray's menu, items numbered t1, t2, ... (printed whenever it changes)
//   [notification] ...     a tray notification
//   [window N: Page]       a visible window's page, its controls numbered 1, 2, ... across all windows
//                          (printed whenever they change); "[window N: X over Page]" when a popup, an alert or
//                          the folder dialog is open on top (then only that is shown and can be used)
//   [window N hidden]      the window went to the tray; it is not shown until it is shown again
// Input (one line each)
//   t          click the tray icon (shows its menu)      tN         click tray menu item N
//   td         double-click the tray icon                N          click button / image button / link N,
//   N TEXT     set entry or editor N's text ("" empties)            or toggle check box N
//   N M        choose item M of picker N / list N        x          tap outside the open popup (closes it)
//   folder PATH  answer the open folder dialog ("folder" alone cancels)
//   p          print everything again                    ?          this help
using System.Runtime.CompilerServices;
using System.Text;
using CommunityToolkit.Maui.Views;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.UI.Xaml.Controls;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutItemBase = Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
using Window = Microsoft.Maui.Controls.Window;

namespace PlatformHosts;

/// <summary>
/// Renders the tray menu and each visible window as numbered text, and turns typed lines back into
/// clicks, text entry and choices on those same objects. A 250 ms loop timer calls Refresh, which
/// realizes each window's current page and renders it while filling a fresh controls list. A
/// window's text is printed only once it is unchanged across two ticks, unless the refresh is
/// forced, and the new list then replaces _controls, so typed numbers refer to the latest
/// rendering. A background thread reads standard input and queues each line onto the main loop,
/// where HandleInput and Refresh run. Gate guards the printed-text tables, the tray reference and
/// console output, which other threads also reach.
/// </summary>
internal static class TextScreen
{
    private const string Help =
        "input: t tray menu · tN tray item · td tray double-click · N click/toggle · N TEXT set entry · "
        + "N M choose item M · x tap outside popup · folder PATH · p print again · ? help";

    private static readonly object Gate = new();
    private static readonly object TrayKey = new();
    private static readonly Dictionary<MauiWinUIWindow, string?> Printed = [];
    private static readonly Dictionary<object, string?> Seen = [];
    private static readonly Dictionary<MauiWinUIWindow, Page?> ShownPages = [];
    private static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> ItemViews = [];
    private static HostApplication? _host;
    private static MainLoop? _loop;
    private static TaskbarIcon? _tray;
    private static string? _printedTray;
    private static List<object> _controls = [];
    private static List<MenuFlyoutItem> _trayItems = [];

    public static void Start(HostApplication host, MainLoop loop)
    {
        _host = host;
        _loop = loop;
        Print(Help);
        var timer = loop.Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.Tick += (_, _) => Refresh(force: false);
        timer.Start();
        new Thread(ReadInput) { IsBackground = true, Name = "Screen input" }.Start();
    }

    public static void TrayCreated(TaskbarIcon tray)
    {
        lock (Gate)
        {
            _tray = tray;
        }
    }

    public static void TrayRemoved(TaskbarIcon tray)
    {
        lock (Gate)
        {
            if (_tray == tray)
            {
                _tray = null;
            }
        }
        Print("[tray icon removed]");
    }

    public static void Notify(string title, string message, NotificationIcon icon)
    {
        var kind = icon == NotificationIcon.None ? "" : $", {icon.ToString().ToLowerInvariant()}";
        Print(string.IsNullOrEmpty(title) ? $"[notification{kind}] {message}" : $"[notification{kind}] {title}: {message}");
    }

    /// <summary>A window was shown, hidden, activated or closed: show the change soon.</summary>
    public static void Changed(MauiWinUIWindow window)
    {
        if (window.IsClosed)
        {
            lock (Gate)
            {
                Printed.Remove(window);
                Seen.Remove(window);
            }
            _loop?.TryEnqueue(() => ShownPages.Remove(window));
            Print($"[window {window.Number} closed]");
            return;
        }
        if (window.AppWindow.IsVisible)
        {
            lock (Gate)
            {
                // Activated (brought to the front) or shown again: print it anew.
                Printed[window] = null;
            }
        }
        _loop?.TryEnqueue(() => Refresh(force: false));
    }

    private static void Print(string text)
    {
        lock (Gate)
        {
            Console.Out.WriteLine(text);
            Console.Out.Flush();
        }
    }

    private static void ReadInput()
    {
        while (Console.In.ReadLine() is { } line)
        {
            if (_loop?.TryEnqueue(() => HandleInput(line.Trim())) != true)
            {
                return;
            }
        }
    }

    // ---- output ----

    /// <summary>Realizes each window's page and prints what changed; a change is printed once it has held for one
    /// tick (250 ms), so that a menu or page being rebuilt is not printed half done.</summary>
    private static void Refresh(bool force)
    {
        if (_host is null)
        {
            return;
        }

        RefreshTray(force);

        var controls = new List<object>();
        foreach (var window in _host.Windows)
        {
            var page = Realize(window);
            string? text;
            try
            {
                text = window.AppWindow.IsVisible ? RenderWindow(window, page, controls) : null;
            }
            catch (InvalidOperationException)
            {
                return; // a collection changed while it was read: try again on the next tick
            }

            lock (Gate)
            {
                Printed.TryGetValue(window, out var printed);
                if (text is null)
                {
                    if (printed is not null)
                    {
                        Print($"[window {window.Number} hidden]");
                    }
                    Printed[window] = null;
                    Seen[window] = null;
                    continue;
                }
                var settled = Seen.TryGetValue(window, out var seen) && seen == text;
                Seen[window] = text;
                if (text != printed && (settled || force))
                {
                    Print(text);
                    Printed[window] = text;
                }
            }
        }
        _controls = controls;
    }

    private static void RefreshTray(bool force)
    {
        var text = RenderTray();
        lock (Gate)
        {
            var settled = Seen.TryGetValue(TrayKey, out var seen) && seen == text;
            Seen[TrayKey] = text;
            if (text is null)
            {
                _printedTray = null; // no icon (TrayRemoved said so)
            }
            else if (text != _printedTray && (settled || force))
            {
                _printedTray = text;
                Print(text);
            }
        }
    }

    private static string? RenderTray()
    {
        TaskbarIcon? tray;
        lock (Gate)
        {
            tray = _tray;
        }
        if (tray is not { IsCreated: true } || tray.ContextFlyout is not { } menu)
        {
            return null;
        }

        MenuFlyoutItemBase[] items;
        try
        {
            items = [.. menu.Items];
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            return _printedTray; // being rebuilt right now
        }

        var text = new StringBuilder("[tray menu]");
        var trayItems = new List<MenuFlyoutItem>();
        foreach (var item in items)
        {
            if (item is MenuFlyoutItem menuItem)
            {
                trayItems.Add(menuItem);
                text.Append($"\n {"t" + trayItems.Count,4} {menuItem.Text}");
            }
            else if (item is MenuFlyoutSeparator)
            {
                text.Append("\n      ----");
            }
        }
        _trayItems = trayItems;
        return text.ToString();
    }

    /// <summary>The page the window shows (the Shell's current page), realized and told it appears.</summary>
    private static Page? Realize(MauiWinUIWindow platformWindow)
    {
        var root = (platformWindow.VirtualWindow as Window)?.Page;
        var page = root switch
        {
            Shell shell => ShellPage(shell),
            _ => root,
        };
        if (platformWindow.VirtualWindow?.Handler?.MauiContext is { } context)
        {
            // The window's content and the page it shows are on the platform now (MAUI shows alerts only on such pages).
            foreach (var shown in new[] { root, page })
            {
                if (shown is { Handler: null })
                {
                    shown.Handler = new HostPageHandler(context);
                }
            }
        }

        ShownPages.TryGetValue(platformWindow, out var previous);
        if (!ReferenceEquals(previous, page))
        {
            ShownPages[platformWindow] = page;
            if (previous is IPageController gone)
            {
                gone.SendDisappearing();
            }
            if (page is IPageController shown)
            {
                shown.SendAppearing();
            }
        }
        return page;
    }

    private static Page? ShellPage(Shell shell)
    {
        if (shell.CurrentItem?.CurrentItem is not { } section)
        {
            return null;
        }
        if (section.Stack.Count > 1)
        {
            return section.Stack[^1];
        }
        return section.CurrentItem is IShellContentController content ? content.GetOrCreateContent() : null;
    }

    private static string RenderWindow(MauiWinUIWindow window, Page? page, List<object> controls)
    {
        var pageName = page?.GetType().Name ?? "no page";
        var text = new StringBuilder();
        switch (window.TopOverlay)
        {
            case Popup popup:
                text.Append($"[window {window.Number}: {popup.GetType().Name} over {pageName}]");
                RenderElement(popup, text, controls, 0);
                if (popup.CanBeDismissedByTappingOutsideOfPopup)
                {
                    text.Append("\n   x tap outside the popup");
                }
                break;
            case AlertArguments alert:
                text.Append($"[window {window.Number}: alert over {pageName}]");
                Line(text, 0, null, alert.Title);
                Line(text, 0, null, alert.Message);
                if (alert.Accept is not null)
                {
                    Line(text, 0, Number(controls, new AlertChoice(alert, true)), $"button: {alert.Accept}");
                }
                if (alert.Cancel is not null)
                {
                    Line(text, 0, Number(controls, new AlertChoice(alert, false)), $"button: {alert.Cancel}");
                }
                break;
            case FolderDialog:
                text.Append($"[window {window.Number}: folder dialog over {pageName}]");
                Line(text, 0, null, "type: folder PATH   (or: folder   to cancel)");
                break;
            default:
                text.Append($"[window {window.Number}: {pageName}]");
                if (page is not null)
                {
                    RenderElement(page, text, controls, 0);
                }
                break;
        }
        return text.ToString();
    }

    private static void RenderElement(Element element, StringBuilder text, List<object> controls, int depth)
    {
        if (element is VisualElement { IsVisible: false })
        {
            return;
        }

        switch (element)
        {
            case Label label:
                var labelText = label.FormattedText is { } formatted
                    ? string.Concat(formatted.Spans.Select(s => s.Text))
                    : label.Text;
                if (label.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                {
                    Line(text, depth, Number(controls, label), $"link: {labelText}{Disabled(label)}");
                }
                else if (!string.IsNullOrWhiteSpace(labelText))
                {
                    Line(text, depth, null, labelText);
                }
                break;
            case Entry entry:
                var entryText = string.IsNullOrEmpty(entry.Text)
                    ? $"(empty{(string.IsNullOrEmpty(entry.Placeholder) ? "" : "; " + entry.Placeholder)})"
                    : entry.IsPassword ? new string('*', entry.Text.Length) : entry.Text;
                Line(text, depth, Number(controls, entry), $"entry{ReadOnly(entry)}: {entryText}{Disabled(entry)}");
                break;
            case Editor editor:
                Line(text, depth, Number(controls, editor), $"editor{ReadOnly(editor)}:{Disabled(editor)}");
                foreach (var line in (editor.Text ?? "").TrimEnd().Split('\n'))
                {
                    Line(text, depth + 1, null, "| " + line.TrimEnd('\r'));
                }
                break;
            case Button button:
                var buttonText = string.IsNullOrEmpty(button.Text) ? ImageName(button.ImageSource) : button.Text;
                Line(text, depth, Number(controls, button), $"button: {buttonText}{Disabled(button)}");
                break;
            case ImageButton imageButton:
                Line(text, depth, Number(controls, imageButton), $"image button: {ImageName(imageButton.Source)}{Disabled(imageButton)}");
                break;
            case CheckBox checkBox:
                Line(text, depth, Number(controls, checkBox), $"check box [{(checkBox.IsChecked ? "x" : " ")}]{Disabled(checkBox)}");
                break;
            case Picker picker:
                var items = picker.Items.ToArray();
                var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < items.Length ? items[picker.SelectedIndex] : "(none)";
                Line(text, depth, Number(controls, picker), $"picker: {selected}{Disabled(picker)}");
                Line(text, depth + 1, null, items.Length == 0
                    ? "(no items)"
                    : string.Join("  ", items.Select((item, i) => $"{i + 1}) {item}")));
                break;
            case ItemsView list:
                RenderList(list, text, controls, depth);
                break;
            case ActivityIndicator { IsRunning: true }:
                Line(text, depth, null, "(busy)");
                break;
            default:
                foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
                {
                    RenderElement(child, text, controls, depth);
                }
                break;
        }
    }

    /// <summary>A collection view: its items through its item template, each item's controls numbered.</summary>
    private static void RenderList(ItemsView list, StringBuilder text, List<object> controls, int depth)
    {
        var selectable = list as SelectableItemsView;
        var choosable = selectable is { SelectionMode: not SelectionMode.None } && list.IsEnabled;
        Line(text, depth, choosable ? Number(controls, list) : null, choosable ? "list (choose an item: N M):" : "list:");

        var items = list.ItemsSource?.Cast<object>().ToList() ?? [];
        var views = ItemViews.GetOrCreateValue(list);
        foreach (var stale in views.Keys.Where(k => !items.Contains(k)).ToList())
        {
            list.RemoveLogicalChild(views[stale]);
            views.Remove(stale);
        }

        if (items.Count == 0 && list.EmptyView is string empty)
        {
            Line(text, depth + 1, null, empty);
        }
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var isSelected = selectable is not null
                && (Equals(selectable.SelectedItem, item) || selectable.SelectedItems?.Contains(item) == true);
            var mark = isSelected ? " (selected)" : "";
            var view = ItemView(list, views, item);
            if (view is null)
            {
                Line(text, depth + 1, null, $"{i + 1}. {item}{mark}");
                continue;
            }

            var itemText = new StringBuilder();
            var before = controls.Count;
            RenderElement(view, itemText, controls, depth + 2);
            var lines = itemText.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (controls.Count == before)
            {
                // Text only: one line per item.
                Line(text, depth + 1, null, $"{i + 1}. {string.Join(" · ", lines.Select(l => l.Trim()))}{mark}");
            }
            else
            {
                Line(text, depth + 1, null, $"{i + 1}.{mark}");
                text.Append(itemText);
            }
        }
    }

    private static View? ItemView(ItemsView list, Dictionary<object, View> views, object item)
    {
        if (views.TryGetValue(item, out var view))
        {
            return view;
        }
        var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
        if (template?.CreateContent() is not View created)
        {
            return null;
        }
        created.BindingContext = item;
        list.AddLogicalChild(created);
        views[item] = created;
        return created;
    }

    private static int Number(List<object> controls, object control)
    {
        controls.Add(control);
        return controls.Count;
    }

    private static void Line(StringBuilder text, int depth, int? number, string line)
        => text.Append('\n').Append(number is { } n ? $"{n,4} " : "     ").Append(' ', depth * 2).Append(line);

    private static string Disabled(VisualElement element) => element.IsEnabled ? "" : " (disabled)";

    private static string ReadOnly(InputView input) => input.IsReadOnly ? " (read-only)" : "";

    private static string ImageName(ImageSource? source) => source switch
    {
        FileImageSource file => file.File,
        UriImageSource uri => uri.Uri?.ToString() ?? "image",
        null => "(no image)",
        _ => "image",
    };

    // ---- input ----

    private static void HandleInput(string line)
    {
        if (line.Length == 0)
        {
            return;
        }
        var space = line.IndexOf(' ');
        var (word, argument) = space < 0 ? (line, null) : (line[..space], line[(space + 1)..].Trim());
        switch (word)
        {
            case "?" or "help":
                Print(Help);
                return;
            case "p":
                lock (Gate)
                {
                    _printedTray = null;
                    Printed.Clear();
                }
                Refresh(force: true);
                return;
            case "t":
                ClickTray(MouseEvent.IconLeftMouseUp);
                return;
            case "td":
                ClickTray(MouseEvent.IconDoubleClick);
                return;
            case "x":
                DismissPopup();
                return;
            case "folder":
                AnswerFolderDialog(argument);
                return;
        }

        if (word.StartsWith('t') && int.TryParse(word[1..], out var trayNumber))
        {
            ClickTrayItem(trayNumber);
        }
        else if (int.TryParse(word, out var number))
        {
            if (number >= 1 && number <= _controls.Count)
            {
                Use(_controls[number - 1], argument);
            }
            else
            {
                Print($"? there is no control {number} on the screen");
            }
        }
        else
        {
            Print($"? no such input: {line}   ({Help})");
        }
    }

    private static void ClickTray(MouseEvent mouseEvent)
    {
        TaskbarIcon? tray;
        lock (Gate)
        {
            tray = _tray;
        }
        if (tray is null)
        {
            Print("? there is no tray icon");
            return;
        }
        if (!tray.Click(mouseEvent))
        {
            return;
        }
        lock (Gate)
        {
            _printedTray = null;
        }
        Refresh(force: true);
    }

    private static void ClickTrayItem(int number)
    {
        if (number < 1 || number > _trayItems.Count)
        {
            Print($"? the tray menu has no item t{number}");
            return;
        }
        var item = _trayItems[number - 1];
        if (item.Command?.CanExecute(null) == true)
        {
            item.Command.Execute(null);
        }
    }

    private static void Use(object control, string? argument)
    {
        if (control is VisualElement { IsEnabled: false })
        {
            Print("? that control is disabled");
            return;
        }

        switch (control)
        {
            case AlertChoice choice:
                choice.Alert.SetResult(choice.Accept);
                break;
            case IButtonController button:
                button.SendClicked();
                break;
            case CheckBox checkBox:
                checkBox.IsChecked = !checkBox.IsChecked;
                break;
            case InputView input when input.IsReadOnly:
                Print("? that field is read-only");
                break;
            case InputView input:
                if (argument is null)
                {
                    Print("? type the text after the number (\"\" empties the field)");
                    break;
                }
                input.Text = argument == "\"\"" ? "" : argument;
                break;
            case Label label:
                foreach (var tap in label.GestureRecognizers.OfType<TapGestureRecognizer>())
                {
                    if (tap.Command?.CanExecute(tap.CommandParameter) == true)
                    {
                        tap.Command.Execute(tap.CommandParameter);
                    }
                }
                break;
            case Picker picker:
                if (Choice(argument, picker.Items.Count) is { } index)
                {
                    picker.SelectedIndex = index;
                }
                break;
            case SelectableItemsView list:
                var items = list.ItemsSource?.Cast<object>().ToList() ?? [];
                if (Choice(argument, items.Count) is { } item)
                {
                    Select(list, items[item]);
                }
                break;
        }
    }

    private static int? Choice(string? argument, int count)
    {
        if (int.TryParse(argument, out var choice) && choice >= 1 && choice <= count)
        {
            return choice - 1;
        }
        Print(count == 0 ? "? there is nothing to choose" : $"? choose an item from 1 to {count}");
        return null;
    }

    private static void Select(SelectableItemsView list, object item)
    {
        if (list.SelectionMode == SelectionMode.Multiple)
        {
            var selected = list.SelectedItems.ToList();
            if (!selected.Remove(item))
            {
                selected.Add(item);
            }
            list.UpdateSelectedItems(selected);
        }
        else
        {
            list.SelectedItem = item;
        }
    }

    private static void DismissPopup()
    {
        var popup = _host?.Windows.Where(w => w.AppWindow.IsVisible).Select(w => w.TopOverlay).OfType<Popup>().LastOrDefault();
        if (popup is null)
        {
            Print("? no popup is open");
        }
        else if (!popup.CanBeDismissedByTappingOutsideOfPopup)
        {
            Print("? this popup does not close on a tap outside it");
        }
        else
        {
            popup.Close(null);
        }
    }

    private static void AnswerFolderDialog(string? path)
    {
        var window = _host?.Windows.FirstOrDefault(w => w.TopOverlay is FolderDialog);
        if (window?.TopOverlay is not FolderDialog dialog)
        {
            Print("? no folder dialog is open");
            return;
        }
        if (string.IsNullOrEmpty(path))
        {
            window.Remove(dialog);
            dialog.Answer.TrySetResult(null);
            return;
        }
        var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
        if (!Directory.Exists(full))
        {
            Print($"? there is no folder {full}");
            return;
        }
        window.Remove(dialog);
        dialog.Answer.TrySetResult(full);
    }

    private sealed record AlertChoice(AlertArguments Alert, bool Accept);
}
