namespace PhoneProgrammer.Adb;

/// <summary>Araç dosyalarını (adb.exe, fastboot.exe, iOS araçları) programın kendi klasöründe ve kurulum klasörlerinde arar.</summary>
public static class ToolScan
{
    /// <summary>Programın yanındaki `tools` klasörü.</summary>
    public static string OwnToolsDir => Path.Combine(AppContext.BaseDirectory, "tools");

    /// <summary>Bu addaki ilk dosya: önce OwnToolsDir, sonra Program Files (ikisi de) ve LocalApplicationData; yoksa null.</summary>
    public static string? Find(string exe)
    {
        var roots = new[]
        {
            OwnToolsDir,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        };
        // Okunamayan klasörler atlanır; boş ya da olmayan kökler taranmaz.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var root in roots)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
            var hit = Directory.EnumerateFiles(root, exe, options).FirstOrDefault();
            if (hit != null) return hit;
        }
        return null;
    }
}
