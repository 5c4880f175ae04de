/*
 * Wraps a single LocalLicenseDocument as the device license activation response.
 */
namespace Dallario.Models;

public sealed record DeviceLicenseActivationResponse(LocalLicenseDocument License);
