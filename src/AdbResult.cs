namespace PhoneProgrammer.Adb;

/// <summary>Bir araç komutunun sonucu: çıkış kodu ve iki akış.</summary>
public sealed record AdbResult(int ExitCode, string StdOut, string StdErr)
{
    public bool Ok => ExitCode == 0;
    /// <summary>Önce stdout, sonra stderr.</summary>
    public string Text => StdOut + StdErr;
}

/// <summary>`adb devices -l` satırı; Model yetkisiz cihazda yoktur.</summary>
public sealed record AdbDevice(string Serial, string State, string? Model);

/// <summary>`pm list packages` satırı.</summary>
public sealed record PackageInfo(string PackageName);

/// <summary>Rehber yedeğinin sonucu.</summary>
public enum ContactsOutcome { Ok, Empty, HelperMissing, PermissionDenied }

public enum HealthCategory { }

public enum HealthStatus { }
