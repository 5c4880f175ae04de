/*
 * Stores the editor chrome's status, hotkey, sign-in and license/access texts and flags for
 * binding, raising PropertyChanged only when an assigned value differs. Most properties are
 * independent stored values with no derived state. The hotkey group is the exception:
 * HotkeyRecoveryHint reads the status message, label, registered flag and resolved flag, and the
 * retry and status tooltips read that hint. Each of those four setters therefore calls
 * NotifyHotkeyDerivedStateChanged to re-announce all three computed strings, and IsRecordingHotkey
 * likewise re-announces the record button label.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Dallario.ViewModels;

/// <summary>
/// Holds presentation state for the top capture-editor chrome: status footer, hotkey row,
/// auth strip, and license/access card.
/// </summary>
public sealed class EditorShellPresentationViewModel : INotifyPropertyChanged
{
    private string _statusMessage = "Ready.";
    private string _statusKindLabel = "Ready";
    private string _hotkeyStatusMessage = string.Empty;
    /// <summary>
    /// HotkeyLabel is inserted into the "already in use" recovery hint, so its setter re-announces
    /// the derived hotkey strings.
    /// </summary>
    private string _hotkeyLabel = "Ctrl + Shift + S";
    private string _hotkeyEditorPreviewLabel = "Ctrl + Shift + S";
    private string _hotkeyEditorHint = "Record a shortcut. PrintScreen works without modifiers.";
    private bool _isHotkeyRegistered;
    /// <summary>
    /// Until the hotkey status is marked resolved, HotkeyRecoveryHint stays empty whatever the
    /// message says.
    /// </summary>
    private bool _hasResolvedHotkeyStatus;
    private bool _isRecordingHotkey;
    /// <summary>
    /// The sign-in, access and license texts below are plain stored values; nothing in this class
    /// is computed from them or from IsAuthenticated.
    /// </summary>
    private string _authStatusMessage = "Auth: checking the desktop session.";
    private string _accessDismissActionLabel = "Close";
    private string _accessDismissActionToolTip = "Close Dallario Editor while access remains blocked.";
    private string _authActionLabel = "Sign in";
    private string _authActionToolTip = "Open the system browser and sign in.";
    private bool _isAuthenticated;
    private bool _isAuthActionEnabled = true;
    private bool _hasAccessDismissAction = true;
    private string _licenseStatusMessage = "License: checking local license.";
    private string _accessStatusMessage = "Please wait a moment.";
    private string _accessTitle = "Checking your Dallario access";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            if (_statusMessage == value)
                return;

            _statusMessage = value;
            OnPropertyChanged();
        }
    }

    public string StatusKindLabel
    {
        get => _statusKindLabel;
        set
        {
            if (_statusKindLabel == value)
                return;

            _statusKindLabel = value;
            OnPropertyChanged();
        }
    }

    public string HotkeyStatusMessage
    {
        get => _hotkeyStatusMessage;
        set
        {
            if (_hotkeyStatusMessage == value)
                return;

            _hotkeyStatusMessage = value;
            OnPropertyChanged();
            NotifyHotkeyDerivedStateChanged();
        }
    }

    public string HotkeyLabel
    {
        get => _hotkeyLabel;
        set
        {
            if (_hotkeyLabel == value)
                return;

            _hotkeyLabel = value;
            OnPropertyChanged();
            NotifyHotkeyDerivedStateChanged();
        }
    }

    /// <summary>
    /// The preview label feeds none of the derived hotkey strings, so its setter raises only its
    /// own name.
    /// </summary>
    public string HotkeyEditorPreviewLabel
    {
        get => _hotkeyEditorPreviewLabel;
        set
        {
            if (_hotkeyEditorPreviewLabel == value)
                return;

            _hotkeyEditorPreviewLabel = value;
            OnPropertyChanged();
        }
    }

    public string HotkeyEditorHint
    {
        get => _hotkeyEditorHint;
        set
        {
            if (_hotkeyEditorHint == value)
                return;

            _hotkeyEditorHint = value;
            OnPropertyChanged();
        }
    }

    public bool IsHotkeyRegistered
    {
        get => _isHotkeyRegistered;
        set
        {
            if (_isHotkeyRegistered == value)
                return;

            _isHotkeyRegistered = value;
            OnPropertyChanged();
            NotifyHotkeyDerivedStateChanged();
        }
    }

    public bool HasResolvedHotkeyStatus
    {
        get => _hasResolvedHotkeyStatus;
        set
        {
            if (_hasResolvedHotkeyStatus == value)
                return;

            _hasResolvedHotkeyStatus = value;
            OnPropertyChanged();
            NotifyHotkeyDerivedStateChanged();
        }
    }

    public bool IsRecordingHotkey
    {
        get => _isRecordingHotkey;
        set
        {
            if (_isRecordingHotkey == value)
                return;

            _isRecordingHotkey = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HotkeyRecordButtonLabel));
        }
    }

    /// <summary>
    /// Computed from IsRecordingHotkey and announced by that property's setter.
    /// </summary>
    public string HotkeyRecordButtonLabel => _isRecordingHotkey ? "Press keys..." : "Record";

    public string HotkeyRecoveryHint
    {
        get
        {
            // No hint is given unless registration has been resolved, has failed and has produced
            // a non-blank message. A registered hotkey or an unresolved status always yields an
            // empty hint.
            if (!_hasResolvedHotkeyStatus || _isHotkeyRegistered || string.IsNullOrWhiteSpace(_hotkeyStatusMessage))
                return string.Empty;

            // Messages are matched by case-insensitive substring, in this order, so a message
            // containing "already in use" takes this branch even if it also mentions the capture
            // host.
            if (_hotkeyStatusMessage.Contains("already in use", StringComparison.OrdinalIgnoreCase))
                return $"Close the app that already uses {_hotkeyLabel}, or record a different shortcut, then retry.";

            if (_hotkeyStatusMessage.Contains("capture host could not reload", StringComparison.OrdinalIgnoreCase))
                return "Keep Dallario.Capture running, or restart it, then retry the hotkey reload.";

            // Any other failure message, e.g. one matching neither phrase, gets this general
            // advice.
            return "Record a different shortcut, or keep using the capture actions while the hotkey remains unavailable.";
        }
    }

    /// <summary>
    /// Shows the recovery hint when there is one, otherwise the fixed retry text. With a registered
    /// hotkey the hint is empty, so the fixed text is used.
    /// </summary>
    public string HotkeyRetryToolTip =>
        !string.IsNullOrWhiteSpace(HotkeyRecoveryHint)
            ? HotkeyRecoveryHint
            : "Retry hotkey registration.";

    /// <summary>
    /// A blank message gives an empty tooltip. Otherwise the tooltip is the message, followed by a
    /// space and the hint when a hint exists, so a failed registration shows both in one string.
    /// </summary>
    public string HotkeyStatusToolTip =>
        !string.IsNullOrWhiteSpace(_hotkeyStatusMessage)
            ? string.IsNullOrWhiteSpace(HotkeyRecoveryHint)
                ? _hotkeyStatusMessage
                : $"{_hotkeyStatusMessage} {HotkeyRecoveryHint}"
            : string.Empty;

    public string AuthStatusMessage
    {
        get => _authStatusMessage;
        set
        {
            if (_authStatusMessage == value)
                return;

            _authStatusMessage = value;
            OnPropertyChanged();
        }
    }

    public string AccessDismissActionLabel
    {
        get => _accessDismissActionLabel;
        set
        {
            if (_accessDismissActionLabel == value)
                return;

            _accessDismissActionLabel = value;
            OnPropertyChanged();
        }
    }

    public string AccessDismissActionToolTip
    {
        get => _accessDismissActionToolTip;
        set
        {
            if (_accessDismissActionToolTip == value)
                return;

            _accessDismissActionToolTip = value;
            OnPropertyChanged();
        }
    }

    public bool HasAccessDismissAction
    {
        get => _hasAccessDismissAction;
        set
        {
            if (_hasAccessDismissAction == value)
                return;

            _hasAccessDismissAction = value;
            OnPropertyChanged();
        }
    }

    public string AuthActionLabel
    {
        get => _authActionLabel;
        set
        {
            if (_authActionLabel == value)
                return;

            _authActionLabel = value;
            OnPropertyChanged();
        }
    }

    public string AuthActionToolTip
    {
        get => _authActionToolTip;
        set
        {
            if (_authActionToolTip == value)
                return;

            _authActionToolTip = value;
            OnPropertyChanged();
        }
    }

    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        set
        {
            if (_isAuthenticated == value)
                return;

            _isAuthenticated = value;
            OnPropertyChanged();
        }
    }

    public bool IsAuthActionEnabled
    {
        get => _isAuthActionEnabled;
        set
        {
            if (_isAuthActionEnabled == value)
                return;

            _isAuthActionEnabled = value;
            OnPropertyChanged();
        }
    }

    public string LicenseStatusMessage
    {
        get => _licenseStatusMessage;
        set
        {
            if (_licenseStatusMessage == value)
                return;

            _licenseStatusMessage = value;
            OnPropertyChanged();
        }
    }

    public string AccessTitle
    {
        get => _accessTitle;
        set
        {
            if (_accessTitle == value)
                return;

            _accessTitle = value;
            OnPropertyChanged();
        }
    }

    public string AccessStatusMessage
    {
        get => _accessStatusMessage;
        set
        {
            if (_accessStatusMessage == value)
                return;

            _accessStatusMessage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Announces all three strings computed from hotkey state. A setter that feeds
    /// HotkeyRecoveryHint has to call this, or the tooltips keep their previous text.
    /// </summary>
    private void NotifyHotkeyDerivedStateChanged()
    {
        OnPropertyChanged(nameof(HotkeyRecoveryHint));
        OnPropertyChanged(nameof(HotkeyRetryToolTip));
        OnPropertyChanged(nameof(HotkeyStatusToolTip));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
