// Stand-in for Xamarin.Essentials' DeviceInfo, whose package NuGet does not serve here.
// Only the members that MainPage calls, from this machine's real values.
using System;
using System.Runtime.InteropServices;
using Windows.Security.ExchangeActiveSyncProvisioning;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Model =>
            OperatingSystem.IsWindows() ? new EasClientDeviceInformation().SystemProductName
                                        : RuntimeInformation.OSDescription;

        public static string Name => Environment.MachineName;

        public static string Platform => OperatingSystem.IsWindows() ? "UWP" : Environment.OSVersion.Platform.ToString();
    }
}
