/*
 * Tests AdbService against the adb found under the program's tools folder. Each test gets a fresh
 * StubPhones folder holding one phone, with properties, third-party and system packages, and
 * contact rows. Tests then check exit codes, output and the trace events kept by RecordingTrace.
 * xUnit builds a new instance for every test, so the constructor and Dispose bracket each test.
 * Tests run one at a time because STUB_DEVICES is a process-wide variable.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using PhoneProgrammer.Core.Tracing;

namespace PhoneProgrammer.Adb.Tests;

/// <summary>AdbService jobs, run against the adb stand-in found in tools/ and the phones each test writes.</summary>
public sealed class AdbServiceTests : IDisposable
{
    private const string Pixel = "31071FDH2008FK";
    /// <summary>
    /// Field initializers run before the constructor body, so STUB_DEVICES already points at the
    /// new folder when the phone is written and AdbService is created.
    /// </summary>
    private readonly StubPhones _phones = new();
    private readonly RecordingTrace _trace = new();
    private readonly AdbService _adb;
    /// <summary>
    /// A local scratch folder for files that are pushed and pulled; Dispose deletes it.
    /// </summary>
    private readonly string _local = Directory.CreateTempSubdirectory("adb-local-").FullName;

    public AdbServiceTests()
    {
        // Each tuple is a file in the phone's folder: "props" holds key=value lines, "packages"
        // and "system-packages" hold one name per line, and "contacts" holds name|number lines.
        _phones.Add(Pixel,
            ("props", "ro.product.model=Pixel 7\nro.product.brand=google\nro.product.name=panther\nro.product.device=panther\n"),
            ("packages", "org.telegram.messenger\ncom.whatsapp\n"),
            ("system-packages", "com.android.settings\n"),
            ("contacts", "Ayşe Yılmaz|+90 532 418 27 65\nMehmet Demir|+90 505 713 90 12\n"));
        _adb = new AdbService(_trace);
    }

    public void Dispose()
    {
        // Clears STUB_DEVICES and deletes the phone folder before removing the local scratch
        // folder.
        _phones.Dispose();
        Directory.Delete(_local, recursive: true);
    }

    /// <summary>
    /// ToolScan searches OwnToolsDir first, so adb is found there under platform-tools.
    /// </summary>
    [Fact]
    public void Locate_FindsAdbInOwnToolsFolder()
        => Assert.Equal(Path.Combine(ToolScan.OwnToolsDir, "platform-tools", "adb.exe"), _adb.AdbPath);

    /// <summary>
    /// Every RunAsync call traces a Host event whose message is the arguments joined by spaces. A
    /// success then traces HostResult with code 0 and "ok"; a failure traces HostError with the
    /// exit code and the trimmed stderr.
    /// </summary>
    [Fact]
    public async Task RunAsync_TracesCommandAndResult()
    {
        var ok = await _adb.RunAsync(["-s", Pixel, "shell", "getprop", "ro.product.brand"]);
        var failed = await _adb.RunAsync(["-s", Pixel, "shell", "ls", "/sdcard/missing"]);

        Assert.Equal((0, "google\n"), (ok.ExitCode, ok.StdOut));
        Assert.False(failed.Ok);
        Assert.Contains("/sdcard/missing", failed.StdErr);
        var events = _trace.Events.Select(e => (e.Category, e.Message, e.ResultCode, e.DecodedResult)).ToList();
        Assert.Equal(new[]
        {
            (TraceCategory.Host, $"-s {Pixel} shell getprop ro.product.brand", (int?)null, (string?)null),
            (TraceCategory.HostResult, null, 0, "ok"),
            (TraceCategory.Host, $"-s {Pixel} shell ls /sdcard/missing", null, null),
            (TraceCategory.HostError, null, failed.ExitCode, failed.StdErr.Trim()),
        }, events);
    }

    [Fact]
    public async Task RunAsync_KillsCommandAfterTimeout()
    {
        // With a 1-second limit, the 30-second sleep has to be killed. The 10-second bound in the
        // assertion leaves slack for process start-up.
        _adb.CommandTimeout = TimeSpan.FromSeconds(1);
        var sw = Stopwatch.StartNew();

        var r = await _adb.RunAsync(["-s", Pixel, "shell", "sleep", "30"]);

        Assert.Equal(-1, r.ExitCode);
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(10), sw.Elapsed.ToString());
        // A timed-out command reports exit code -1, and its last trace event carries "timeout: "
        // followed by the joined arguments.
        Assert.Equal($"timeout: -s {Pixel} shell sleep 30", _trace.Events.Last().DecodedResult);
    }

    [Fact]
    public async Task RestartServerAsync_LeavesAdbAnswering()
    {
        await _adb.RestartServerAsync();

        // After the restart, the single phone written in the constructor is still listed.
        Assert.Single(await _adb.GetDevicesAsync());
    }

    [Fact]
    public async Task GetDevicesAsync_ListsSerialStateAndModel()
    {
        // A "state" file sets the state the device reports. An unauthorized device gets no model,
        // even though its props contain one.
        _phones.Add("emulator-5554", ("props", "ro.product.model=sdk_gphone64\n"), ("state", "unauthorized\n"));

        var devices = await _adb.GetDevicesAsync();

        // The listed model is "Pixel_7", with an underscore, while the property value is "Pixel
        // 7".
        Assert.Equal(new[] { new AdbDevice(Pixel, "device", "Pixel_7"), new AdbDevice("emulator-5554", "unauthorized", null) }, devices);
    }

    [Fact]
    public async Task GetPropAsync_ReadsProperty()
        => Assert.Equal("Pixel 7", await _adb.GetPropAsync(Pixel, "ro.product.model"));

    [Fact]
    public async Task ListPackagesAsync_ThirdPartyOrAllSorted()
    {
        var thirdParty = await _adb.ListPackagesAsync(Pixel);
        var all = await _adb.ListPackagesAsync(Pixel, thirdPartyOnly: false);

        // The default lists only the "packages" file; thirdPartyOnly: false adds the system
        // packages. Both lists come back sorted, not in file order.
        Assert.Equal(new[] { "com.whatsapp", "org.telegram.messenger" }, thirdParty.Select(p => p.PackageName));
        Assert.Equal(new[] { "com.android.settings", "com.whatsapp", "org.telegram.messenger" }, all.Select(p => p.PackageName));
    }

    [Fact]
    public async Task InstallGrantStartUninstall()
    {
        var apk = Path.Combine(_local, "notes.apk");
        // The APK is a two-line text file: the package name, then the component that
        // StartComponentAsync can launch.
        File.WriteAllText(apk, "com.example.notes\ncom.example.notes/.MainActivity\n");

        Assert.True((await _adb.InstallApkAsync(Pixel, apk)).Ok);
        Assert.Contains("com.example.notes", (await _adb.ListPackagesAsync(Pixel)).Select(p => p.PackageName));
        Assert.True((await _adb.GrantPermissionAsync(Pixel, "com.example.notes", "android.permission.CAMERA")).Ok);
        var start = await _adb.StartComponentAsync(Pixel, "com.example.notes/.MainActivity");
        Assert.True(start.Ok, start.Text);
        Assert.True((await _adb.UninstallAsync(Pixel, "com.example.notes")).Ok);

        Assert.DoesNotContain("com.example.notes", (await _adb.ListPackagesAsync(Pixel)).Select(p => p.PackageName));
        // Once the package is gone, a second uninstall and a start of its component both fail.
        Assert.False((await _adb.UninstallAsync(Pixel, "com.example.notes")).Ok);
        Assert.False((await _adb.StartComponentAsync(Pixel, "com.example.notes/.MainActivity")).Ok);
    }

    [Fact]
    public async Task PushThenPull_CopiesFile()
    {
        // File names with spaces check that local and remote paths reach adb as single arguments.
        // The pull goes into a folder and keeps the remote file name.
        var file = Path.Combine(_local, "my notes.txt");
        File.WriteAllText(file, "notlar\n");
        var back = Directory.CreateDirectory(Path.Combine(_local, "back")).FullName;

        Assert.True((await _adb.PushAsync(Pixel, file, "/sdcard/Download/my notes.txt")).Ok);
        Assert.True((await _adb.PullAsync(Pixel, "/sdcard/Download/my notes.txt", back)).Ok);

        Assert.Equal("notlar\n", File.ReadAllText(Path.Combine(back, "my notes.txt")));
        Assert.False((await _adb.PullAsync(Pixel, "/sdcard/Download/none.txt", back)).Ok);
    }

    [Fact]
    public async Task RemoteFile_SizeMd5AndRemove()
    {
        var file = Path.Combine(_local, "photo 1.jpg");
        // 3000 random bytes, so the size and MD5 are checked on content the test does not know in
        // advance.
        File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(3000));
        await _adb.PushAsync(Pixel, file, "/sdcard/DCIM/photo 1.jpg");

        Assert.Equal(3000, await _adb.RemoteFileSizeAsync(Pixel, "/sdcard/DCIM/photo 1.jpg"));
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(file))), await _adb.Md5Async(Pixel, "/sdcard/DCIM/photo 1.jpg"));
        Assert.True((await _adb.RemoveRemoteAsync(Pixel, "/sdcard/DCIM/photo 1.jpg")).Ok);

        // A missing remote file gives a size of -1 and a null MD5, not an exception.
        Assert.Equal(-1, await _adb.RemoteFileSizeAsync(Pixel, "/sdcard/DCIM/photo 1.jpg"));
        Assert.Null(await _adb.Md5Async(Pixel, "/sdcard/DCIM/photo 1.jpg"));
    }

    [Fact]
    public async Task ContentQueryAsync_ReturnsRows()
    {
        // The projection lists the columns separated by ":". Each output row is "Row: n" followed
        // by comma-separated column=value pairs, as asserted below.
        var r = await _adb.ContentQueryAsync(Pixel, "content://com.android.contacts/data/phones", "display_name:data1");

        Assert.Equal("Row: 0 display_name=Ayşe Yılmaz, data1=+90 532 418 27 65\n" +
                     "Row: 1 display_name=Mehmet Demir, data1=+90 505 713 90 12\n", r.StdOut);
    }

    [Fact]
    public async Task UnknownSerial_IsNotOk()
        => Assert.False((await _adb.RunAsync(["-s", "NOSUCHPHONE", "shell", "getprop", "ro.product.model"])).Ok);
}
