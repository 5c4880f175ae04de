using System.Collections.Generic;

namespace Dallario.Services;

/// <summary>
/// One tray menu entry; a separator has no label and no callback.
/// </summary>
public sealed class NotificationAreaMenuAction
{
    public NotificationAreaMenuAction(string label, Action callback, bool isEnabled)
    {
        Label = label ?? throw new ArgumentNullException(nameof(label));
        Callback = callback ?? throw new ArgumentNullException(nameof(callback));
        IsEnabled = isEnabled;
    }

    private NotificationAreaMenuAction()
    {
        Label = string.Empty;
        Callback = static () => { };
        IsSeparator = true;
    }

    public string Label { get; }
    public Action Callback { get; }
    public bool IsEnabled { get; }
    public bool IsSeparator { get; }
    /// <summary>
    /// The item keeps its own enabled state while the menu's actions are disabled.
    /// </summary>
    public bool StaysEnabledWhileActionsRun { get; init; }

    public static NotificationAreaMenuAction Separator() => new();
}

/// <summary>
/// The resident host's tray icon and menu. Each item's own enabled state is recorded, so disabling
/// the whole menu while a tray action runs and enabling it afterwards restores the access gating
/// instead of enabling every item.
/// </summary>
public sealed class NotificationAreaService : IDisposable
{
    private readonly INotificationAreaPlatform _platform;
    private readonly Dictionary<string, bool> _itemEnabledStates = new(StringComparer.Ordinal);
    private readonly HashSet<string> _staysEnabledLabels = new(StringComparer.Ordinal);
    private INotificationAreaMenu? _menu;
    private INotificationAreaIcon? _icon;
    private bool _menuActionsEnabled = true;

    public NotificationAreaService()
        : this(new FormsNotificationAreaPlatform())
    {
    }

    internal NotificationAreaService(INotificationAreaPlatform platform)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
    }

    /// <summary>
    /// Raised when the tray icon is double-clicked.
    /// </summary>
    public event EventHandler? RestoreRequested;

    public void Initialize(string toolTipText, IReadOnlyList<NotificationAreaMenuAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        if (_menu is not null)
        {
            throw new InvalidOperationException("The notification area is already initialized.");
        }

        // The platform binds the icon to an existing menu, so the menu is built first.
        var menu = _platform.CreateMenu();
        foreach (var action in actions)
        {
            if (action.IsSeparator)
            {
                menu.AddSeparator();
                continue;
            }

            menu.AddItem(action.Label, action.Callback, action.IsEnabled);
            _itemEnabledStates[action.Label] = action.IsEnabled;
            if (action.StaysEnabledWhileActionsRun)
            {
                _staysEnabledLabels.Add(action.Label);
            }
        }

        _menu = menu;
        _icon = _platform.CreateNotifyIcon(toolTipText, menu);
        _icon.DoubleClick += OnIconDoubleClick;
    }

    public void Show()
    {
        if (_icon is not null)
        {
            _icon.Visible = true;
        }
    }

    public void ShowInfo(string title, string message)
    {
        _icon?.ShowInfo(title, message);
    }

    public void DismissMenu()
    {
        _menu?.Close();
    }

    /// <summary>
    /// Disabling turns every item off but those that stay enabled while actions run; enabling puts
    /// each item back to its own recorded state.
    /// </summary>
    public void SetMenuActionsEnabled(bool isEnabled)
    {
        _menuActionsEnabled = isEnabled;
        if (_menu is null)
        {
            return;
        }

        foreach (var (label, itemEnabled) in _itemEnabledStates)
        {
            _menu.SetActionEnabled(label, IsShownEnabled(label, itemEnabled));
        }
    }

    /// <summary>
    /// The item's state is recorded even while the whole menu is disabled, and applied when the menu
    /// is enabled again.
    /// </summary>
    public void SetMenuActionEnabled(string label, bool isEnabled)
    {
        ArgumentNullException.ThrowIfNull(label);
        if (!_itemEnabledStates.ContainsKey(label))
        {
            return;
        }

        _itemEnabledStates[label] = isEnabled;
        _menu?.SetActionEnabled(label, IsShownEnabled(label, isEnabled));
    }

    private bool IsShownEnabled(string label, bool itemEnabled)
    {
        return itemEnabled && (_menuActionsEnabled || _staysEnabledLabels.Contains(label));
    }

    public void Dispose()
    {
        if (_icon is not null)
        {
            _icon.DoubleClick -= OnIconDoubleClick;
            _icon.Visible = false;
            _icon.Dispose();
            _icon = null;
        }

        _menu?.Dispose();
        _menu = null;
    }

    private void OnIconDoubleClick(object? sender, EventArgs e)
    {
        RestoreRequested?.Invoke(this, EventArgs.Empty);
    }
}
