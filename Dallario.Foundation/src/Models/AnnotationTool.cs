/*
 * Declares the shared enumerations of the model layer: editor tools and their variants, capture
 * modes and motion outcomes, sign-in, licence and access states, recent-workspace artifacts,
 * single-instance dispatch results and release channels. No member has an explicit value, so each
 * enum numbers its members from zero in declaration order, and a default value is the first
 * member.
 */
namespace Dallario.Models;

public enum AnnotationTool
{
    None,
    Select,
    Pen,
    Rectangle,
    Arrow,
    Callout,
    NumberedStep,
    Redaction,
    Eraser,
    FloodFill,
    Text,
    Crop,
    ImageAreaSelection,
    Spotlight,
    Magnify,
    GlyphStamp,
    Repair
}

public enum RedactionEffectKind
{
    Pixelate,
    Blur
}

/// <summary>
/// ScreenCaptureService stamps region snapshots with Region, display snapshots with Fullscreen and
/// active-window snapshots with ActiveWindow; a default CaptureMode is ImportedStill, not Region.
/// </summary>
public enum CaptureMode
{
    ImportedStill,
    Region,
    Fullscreen,
    ActiveWindow,
    Scrolling,
    Motion
}

public enum MotionCaptureCompletion
{
    None,
    StoppedByUser,
    StorageBudgetReached,
    LowDiskSpace,
    Interrupted
}

public enum MotionExportFormat
{
    Mp4,
    Gif
}

public enum CompareViewMode
{
    SideBySide,
    Swipe
}

public enum AnnotationResizeHandle
{
    None,
    TopLeft,
    TopRight,
    BottomRight,
    BottomLeft,
    StartPoint,
    EndPoint
}

public enum DesktopAuthStatus
{
    Unknown,
    Unauthenticated,
    Authenticating,
    Authenticated,
    Expired,
    Failed
}

/// <summary>
/// This enum and the next have a single member each, which is therefore also their default value.
/// </summary>
public enum DeviceLicenseActivationMode
{
    ExplicitDeviceActivation
}

public enum DeviceLicenseBindingScope
{
    PerUser
}

public enum DesktopLicenseStatus
{
    Unknown,
    Allowed,
    RefreshDue,
    LicenseMissing,
    MalformedLicense,
    UnsupportedSignatureAlgorithm,
    UnsupportedFormatVersion,
    UnsupportedPolicyVersion,
    UntrustedSigningKey,
    SignatureInvalid,
    DeviceMismatch,
    InstallationMismatch,
    DeviceKeyMismatch,
    VersionNotLicensed,
    NotYetValid,
    Expired,
    Revoked,
    ActivationDenied,
    RefreshDenied,
    UpgradeDenied,
    ValidationFailed
}

/// <summary>
/// Shares most member names with DesktopLicenseStatus but not their numbers: StartAllowed takes the
/// place of both Unknown and Allowed, so RefreshDue is 1 here and 2 there. Casting one enum to the
/// other would mislabel the statuses, so map them by name.
/// </summary>
public enum LocalLicenseValidationStatus
{
    StartAllowed,
    RefreshDue,
    LicenseMissing,
    MalformedLicense,
    UnsupportedSignatureAlgorithm,
    UnsupportedFormatVersion,
    UnsupportedPolicyVersion,
    UntrustedSigningKey,
    SignatureInvalid,
    DeviceMismatch,
    InstallationMismatch,
    DeviceKeyMismatch,
    VersionNotLicensed,
    NotYetValid,
    Expired
}

public enum DesktopAccessStateKind
{
    Unknown,
    Ready,
    SignInRequired,
    OpeningBrowser,
    BrowserInProgress,
    FinishingSetup,
    ActivationFailed,
    DeviceLimitReached,
    VersionNotCovered,
    OfflineRefreshRequired,
    AccessRevoked,
    TemporaryFailure,
    ScreenRecordingUnavailable,
    ScreenRecordingBlocked,
    ScreenRecordingDenied
}

public enum DesktopAccessPrimaryActionKind
{
    None,
    SignIn,
    Retry,
    SwitchAccount
}

public enum StillImagePresentationPreset
{
    DocumentationCard,
    WidescreenCard
}

public enum EditorSessionBadgeTone
{
    Neutral,
    Accent,
    Warning
}

public enum RecentWorkspaceArtifactKind
{
    StillImage,
    StillProject,
    GuideHtml,
    ChecklistHtml,
    AppendixHtml,
    TicketPack,
    CaseFolder
}

public enum RecentWorkspaceArtifactRole
{
    Standard,
    RawEvidence,
    EditedDerivative
}

public enum AnnotationVariantScope
{
    None,
    Callout,
    Step,
    GlyphStamp
}

public enum StepMarkerVariant
{
    Number,
    Letter
}

public enum CalloutVariant
{
    Box,
    PointerFlag
}

public enum EditorStillRepairSelectionMode
{
    Rectangle,
    Brush
}

public enum SingleInstanceDispatchStatus
{
    Accepted,
    IncompatiblePeer,
    ShutdownAccepted,
    PrimaryUnavailable
}

public enum DallarioReleaseChannel
{
    Dev,
    Test,
    Live
}
