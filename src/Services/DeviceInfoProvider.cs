/*
 * Reads the device model, the platform with its OS version, and the app version from MAUI's
 * current device and app info, returning null instead of throwing when a lookup fails.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace ELRANO.Client.Services;

/// <summary>
/// Thin helper over MAUI DeviceInfo / AppInfo.
/// </summary>
public static class DeviceInfoProvider
{
    public static string? Model
    {
        get
        {
            try { return DeviceInfo.Current.Model; }
            catch { return null; }
        }
    }

    public static string? OperatingSystem
    {
        get
        {
            // Both parts sit in one try, so if either lookup fails the whole value is null.
            try { return $"{DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}"; }
            catch { return null; }
        }
    }

    public static string? ClientVersion
    {
        get
        {
            try { return AppInfo.Current.VersionString; }
            catch { return null; }
        }
    }
}
