using System.IO;

namespace PixelVolume;

internal static class LoginStartup
{
    internal static void RemoveOwnedShortcuts()
    {
        // The uninstaller runs this, so only the login shortcuts that launch this executable go;
        // shortcuts to other programs in the Startup folder stay.
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        if (!Directory.Exists(folder))
        {
            return;
        }
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
        foreach (var path in Directory.EnumerateFiles(folder, "*.lnk"))
        {
            string target = shell.CreateShortcut(path).TargetPath;
            if (string.Equals(target, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
            }
        }
    }
}
