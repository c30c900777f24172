/*
 * Identifies this installation to the server: a random id made once and kept in the user's
 * app-data folder (CyteVel/device.id), and a model text built from the OS and machine name.
 */
using System.IO;

namespace CyteVel.Services;

public static class DeviceIdentityService
{
    private static readonly Lazy<string> DeviceId = new(LoadOrCreateDeviceId);

    public static string GetDeviceId() => DeviceId.Value;

    public static string GetModel() => $"{Environment.OSVersion.Platform} {Environment.MachineName}";

    private static string LoadOrCreateDeviceId()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyteVel", "device.id");
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } saved)
        {
            return saved;
        }

        var created = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, created);
        return created;
    }
}
