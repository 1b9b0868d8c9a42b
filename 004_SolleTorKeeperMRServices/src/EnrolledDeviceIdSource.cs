using SolleTor.Keeper.DeviceIdentity;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// The device id this machine was enrolled under, read from the protected device credential on
/// every call so a later enrollment or removal is seen at once.
/// </summary>
public sealed class EnrolledDeviceIdSource
{
    private readonly DeviceCredentialStore _credentialStore;

    public EnrolledDeviceIdSource(DeviceCredentialStore credentialStore)
    {
        _credentialStore = credentialStore;
    }

    /// <summary>
    /// Null when the device is not enrolled; the credential lives in the Windows registry, so
    /// elsewhere there is none.
    /// </summary>
    public string? Current()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var deviceId = _credentialStore.Load()?.DeviceId;
        return string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim();
    }
}
