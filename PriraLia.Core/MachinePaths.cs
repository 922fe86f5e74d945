using System;
using System.IO;

namespace PriraLia.Core;

/// Known locations for the app's files: the shared application-data folder
/// on Windows, the user's local application data on macOS and Linux.
public static class MachinePaths
{
    public static string Dir
    {
        get
        {
            string root = OperatingSystem.IsMacOS() || OperatingSystem.IsLinux() ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var d = System.IO.Path.Combine(root, "PriraLia");
            Directory.CreateDirectory(d);
            return d;
        }
    }
    public static string Config => System.IO.Path.Combine(Dir, "config.txt");
    public static string Identity => System.IO.Path.Combine(Dir, "identity.key");
    public static string DeviceId => System.IO.Path.Combine(Dir, "device-id.txt");
}
