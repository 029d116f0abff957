namespace BrireTo.UploadUtility.Services;

/// <summary>
/// This installation and the device and organisation it is bound to; the last four are null until
/// the PC is activated.
/// </summary>
public sealed record AppBinding(
    string InstallationId,
    string? DeviceId,
    string? OrganisationId,
    string? OrganisationName,
    string? DeviceName);
