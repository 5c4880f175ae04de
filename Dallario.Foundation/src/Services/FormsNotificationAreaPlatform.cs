/*
 * Adapts Windows Forms to the notification-area interfaces. CreateMenu builds a ContextMenuStrip
 * wrapper. CreateNotifyIcon accepts only that wrapper and attaches its strip to a NotifyIcon that
 * starts hidden. The menu tracks its items by label so single actions can be toggled later. The
 * icon forwards double-clicks and visibility, shows three-second info balloons, and owns the Icon
 * it loads.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Dallario.Services;

/// <summary>
/// Supplies the released Windows Forms notification-area surface as one adapter set.
/// </summary>
internal sealed class FormsNotificationAreaPlatform : INotificationAreaPlatform
{
    public INotificationAreaMenu CreateMenu() => new FormsNotificationAreaMenu();

    /// <summary>
    /// The type check ties an icon to a menu made by this platform, because only that class exposes
    /// the ContextMenuStrip.
    /// </summary>
    public INotificationAreaIcon CreateNotifyIcon(string toolTipText, INotificationAreaMenu menu)
    {
        var formsMenu = menu as FormsNotificationAreaMenu
            ?? throw new ArgumentException("The Forms notification-area platform requires a Forms menu.", nameof(menu));
        return new FormsNotificationAreaIcon(toolTipText, formsMenu.Menu);
    }
}

internal sealed class FormsNotificationAreaMenu : INotificationAreaMenu
{
    private readonly ContextMenuStrip _menu = new();
    /// <summary>
    /// If two items share a label, the later one replaces the earlier in this map, and
    /// SetActionEnabled only reaches the later one.
    /// </summary>
    private readonly Dictionary<string, ToolStripItem> _itemsByLabel = new(StringComparer.Ordinal);

    internal ContextMenuStrip Menu => _menu;

    public void AddSeparator() => _menu.Items.Add(new ToolStripSeparator());

    public void AddItem(string label, Action callback, bool isEnabled)
    {
        // The click handler ignores the sender and event arguments and simply calls the callback.
        var item = _menu.Items.Add(label, null, (_, _) => callback());
        item.Enabled = isEnabled;
        _itemsByLabel[label] = item;
    }

    public void Close() => _menu.Close();

    /// <summary>
    /// This affects every item except separators, so it overrides any state set earlier through
    /// SetActionEnabled.
    /// </summary>
    public void SetActionsEnabled(bool isEnabled)
    {
        foreach (var item in _menu.Items.OfType<ToolStripItem>())
        {
            if (item is not ToolStripSeparator)
            {
                item.Enabled = isEnabled;
            }
        }
    }

    /// <summary>
    /// A label that was never added is ignored without an error.
    /// </summary>
    public void SetActionEnabled(string label, bool isEnabled)
    {
        if (_itemsByLabel.TryGetValue(label, out var item))
        {
            item.Enabled = isEnabled;
        }
    }

    public void Dispose() => _menu.Dispose();
}

internal sealed class FormsNotificationAreaIcon : INotificationAreaIcon
{
    private readonly NotifyIcon _notifyIcon;
    private readonly Icon _icon;

    public FormsNotificationAreaIcon(string toolTipText, ContextMenuStrip menu)
    {
        _icon = CreateIcon();
        // The icon starts hidden, and it appears only after a caller sets Visible to true.
        _notifyIcon = new NotifyIcon
        {
            Text = toolTipText,
            Visible = false,
            ContextMenuStrip = menu,
            Icon = _icon
        };
    }

    public event EventHandler? DoubleClick
    {
        add => _notifyIcon.DoubleClick += value;
        remove => _notifyIcon.DoubleClick -= value;
    }

    public bool Visible
    {
        get => _notifyIcon.Visible;
        set => _notifyIcon.Visible = value;
    }

    public void ShowInfo(string title, string text)
    {
        _notifyIcon.BalloonTipTitle = title;
        _notifyIcon.BalloonTipText = text;
        _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
        // The 3000 passed to ShowBalloonTip is the timeout in milliseconds.
        _notifyIcon.ShowBalloonTip(3000);
    }

    public void Dispose()
    {
        // The Icon is detached before the NotifyIcon is disposed, then disposed last, because this
        // class created it and owns it.
        _notifyIcon.Icon = null;
        _notifyIcon.Dispose();
        _icon.Dispose();
    }

    /// <summary>
    /// Prefers the executable's own icon. It is cloned because the extracted instance is disposed
    /// by the using. Otherwise dallario.ico beside the app is used, and if that is also missing a
    /// FileNotFoundException is thrown.
    /// </summary>
    private static Icon CreateIcon()
    {
        var executablePath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            using var associatedIcon = Icon.ExtractAssociatedIcon(executablePath);
            if (associatedIcon is not null)
            {
                return (Icon)associatedIcon.Clone();
            }
        }

        var icoPath = Path.Combine(AppContext.BaseDirectory, "dallario.ico");
        return File.Exists(icoPath)
            ? new Icon(icoPath)
            : throw new FileNotFoundException(
                "The notification-area icon could not be resolved.",
                icoPath);
    }
}
