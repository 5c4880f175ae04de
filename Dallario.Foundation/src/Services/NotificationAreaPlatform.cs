/*
 * Abstracts the tray icon and its context menu; a menu is built item by item and then handed to
 * the icon.
 */
using System.Windows.Forms;

namespace Dallario.Services;

internal interface INotificationAreaMenu : IDisposable
{
    void AddSeparator();
    void AddItem(string label, Action callback, bool isEnabled);
    void Close();
    void SetActionsEnabled(bool isEnabled);
    void SetActionEnabled(string label, bool isEnabled);
}

internal interface INotificationAreaIcon : IDisposable
{
    event EventHandler? DoubleClick;

    bool Visible { get; set; }

    void ShowInfo(string title, string text);
}

internal interface INotificationAreaPlatform
{
    INotificationAreaMenu CreateMenu();
    /// <summary>
    /// Takes an already-built menu, so CreateMenu must be called first.
    /// </summary>
    INotificationAreaIcon CreateNotifyIcon(string toolTipText, INotificationAreaMenu menu);
}
