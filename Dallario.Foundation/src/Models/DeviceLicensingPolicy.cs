/*
 * Immutable licensing settings: refresh and expiry intervals, a per-account active-device cap,
 * binding scope and activation mode.
 */
namespace Dallario.Models;

public sealed record DeviceLicensingPolicy(
    TimeSpan RefreshAfter,
    TimeSpan ExpiresAfter,
    int MaxActiveDevicesPerAccount,
    DeviceLicenseBindingScope BindingScope,
    DeviceLicenseActivationMode ActivationMode)
{
    /// <summary>
    /// Shared default instance with a 7-day refresh, a 30-day expiry, at most 3 active devices per
    /// account, per-user binding and explicit activation.
    /// </summary>
    public static DeviceLicensingPolicy Default { get; } = new(
        RefreshAfter: TimeSpan.FromDays(7),
        ExpiresAfter: TimeSpan.FromDays(30),
        MaxActiveDevicesPerAccount: 3,
        BindingScope: DeviceLicenseBindingScope.PerUser,
        ActivationMode: DeviceLicenseActivationMode.ExplicitDeviceActivation);
}
