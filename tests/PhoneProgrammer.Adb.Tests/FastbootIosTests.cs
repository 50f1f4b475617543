/*
 * Tests FastbootService and IosService against the tools under the program's tools folder, with
 * phones written per test. "getvar" holds a phone's fastboot variables, "lockdown" and
 * "lockdown.<domain>" hold key: value info, an ioreg plist holds battery data, and "recovery"
 * marks a device in recovery mode. The tests check the located tool paths, trace categories,
 * timeouts, and how output is parsed into dictionaries.
 */
using System.Diagnostics;
using PhoneProgrammer.Core.Tracing;

namespace PhoneProgrammer.Adb.Tests;

/// <summary>FastbootService and IosService jobs through the fastboot and iOS stand-ins in tools/.</summary>
public sealed class FastbootIosTests : IDisposable
{
    private const string IPhone = "00008110-001A2C3E0E83801E";
    private readonly StubPhones _phones = new();
    /// <summary>
    /// No service is shared between tests; each test builds its own service on this trace.
    /// </summary>
    private readonly RecordingTrace _trace = new();

    public void Dispose() => _phones.Dispose();

    [Fact]
    public void Locate_FindsToolsInOwnToolsFolder()
    {
        var ios = new IosService(_trace);

        // fastboot is found under platform-tools, and the four iOS tools under libimobiledevice,
        // all inside OwnToolsDir.
        Assert.Equal(Path.Combine(ToolScan.OwnToolsDir, "platform-tools", "fastboot.exe"), new FastbootService(_trace).FastbootPath);
        Assert.Equal(new[] { "idevice_id.exe", "ideviceinfo.exe", "idevicediagnostics.exe", "irecovery.exe" }
                .Select(exe => Path.Combine(ToolScan.OwnToolsDir, "libimobiledevice", exe)),
            new[] { ios.IdeviceIdPath, ios.IdeviceInfoPath, ios.IdeviceDiagnosticsPath, ios.IrecoveryPath });
    }

    [Fact]
    public async Task DevicesAsync_ListsFastbootPhones()
    {
        _phones.Add("1A281FDF6003B7", ("getvar", "product: oriole\n"));
        _phones.Add("ZY22H7KQPL", ("getvar", "product: rhode\n"));

        var r = await new FastbootService(_trace).DevicesAsync();

        // Each fastboot phone is printed as its serial, a tab and "fastboot".
        Assert.Equal("1A281FDF6003B7\tfastboot\nZY22H7KQPL\tfastboot\n", r.StdOut);
        // Unlike AdbService's Host and HostResult pair, FastbootService traces an Output event
        // followed by OperationEnd.
        Assert.Equal(new[] { TraceCategory.Output, TraceCategory.OperationEnd }, _trace.Events.Select(e => e.Category));
    }

    [Fact]
    public async Task RunAsync_KillsCommandAfterTimeout()
    {
        var fastboot = new FastbootService(_trace) { CommandTimeout = TimeSpan.FromSeconds(1) };
        var sw = Stopwatch.StartNew();

        // No phone is written, so the command waits until the 1-second timeout kills it.
        var r = await fastboot.RunAsync(["getvar", "product"]);

        Assert.Equal(-1, r.ExitCode);
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(10), sw.Elapsed.ToString());
        // A timeout ends with an Error event carrying code -1.
        Assert.Equal(new[] { (TraceCategory.Output, (int?)null), (TraceCategory.Error, -1) },
            _trace.Events.Select(e => (e.Category, e.ResultCode)));
    }

    [Fact]
    public async Task GetVarAllAsync_ReadsBootloaderVariables()
    {
        _phones.Add("1A281FDF6003B7", ("getvar",
            "product: oriole\nversion-bootloader: slider-1.2-9465321\nunlocked: no\npartition-size:boot: 0x4000000\nversion-baseband:\n"));

        var vars = await new FastbootService(_trace).GetVarAllAsync();

        // A key keeps its inner colon, as in "partition-size:boot", and the "version-baseband:"
        // line with no value is dropped.
        Assert.Equal(new Dictionary<string, string>
        {
            ["product"] = "oriole", ["version-bootloader"] = "slider-1.2-9465321",
            ["unlocked"] = "no", ["partition-size:boot"] = "0x4000000",
        }, vars);
        // Key lookup ignores case.
        Assert.Equal("oriole", vars["PRODUCT"]);
    }

    [Fact]
    public async Task GetVarAllAsync_NoPhoneGivesEmptyAfterTimeout()
    {
        var fastboot = new FastbootService(_trace) { CommandTimeout = TimeSpan.FromSeconds(1) };

        // With no phone, the timed-out command yields an empty dictionary rather than an
        // exception.
        Assert.Empty(await fastboot.GetVarAllAsync());
    }

    [Fact]
    public async Task ListUdidsAsync_ListsIPhones()
    {
        _phones.Add(IPhone, ("lockdown", "ProductType: iPhone14,5\n"));
        _phones.Add("00008030-000E5D1A3C02802E", ("lockdown", "ProductType: iPhone12,1\n"));

        // UDIDs come back sorted, so "00008030…" comes before the IPhone constant.
        Assert.Equal(new[] { "00008030-000E5D1A3C02802E", IPhone }, await new IosService(_trace).ListUdidsAsync());
    }

    [Fact]
    public async Task InfoAsync_ReadsLockdownWholeOrOneDomain()
    {
        _phones.Add(IPhone, ("lockdown", "DeviceName: Elif's iPhone\nProductType: iPhone14,5\nProductVersion: 17.5.1\n"),
            ("lockdown.com.apple.mobile.battery", "BatteryCurrentCapacity: 84\nBatteryIsCharging: false\n"));
        var ios = new IosService(_trace);

        var info = await ios.InfoAsync(IPhone);
        var battery = await ios.InfoAsync(IPhone, "com.apple.mobile.battery");

        // The whole lockdown info has three keys, and lookup ignores case ("producttype").
        Assert.Equal(("Elif's iPhone", "iPhone14,5", 3), (info["DeviceName"], info["producttype"], info.Count));
        // Naming a domain reads only that domain's keys.
        Assert.Equal(new Dictionary<string, string> { ["BatteryCurrentCapacity"] = "84", ["BatteryIsCharging"] = "false" }, battery);
        // An unknown UDID gives an empty dictionary.
        Assert.Empty(await ios.InfoAsync("00000000-0000000000000000"));
    }

    [Fact]
    public async Task BatteryDiagAsync_ReadsIoRegistry()
    {
        _phones.Add(IPhone, ("lockdown", "ProductType: iPhone14,5\n"), ("ioreg-AppleSmartBattery.plist", """
            <plist version="1.0"><dict><key>IORegistry</key><dict>
              <key>AppleRawBatteryVoltage</key>
              <real>3947.6</real>
              <key>AppleRawMaxCapacity</key>
              <integer>2891</integer>
              <key>CycleCount</key>
              <integer>412</integer>
              <key>DesignCapacity</key>
              <integer>3227</integer>
            </dict></dict></plist>
            """));
        _phones.Add("00008030-000E5D1A3C02802E", ("lockdown", "ProductType: iPhone12,1\n"));
        var ios = new IosService(_trace);

        // The real voltage 3947.6 comes back as 3947, so the fraction is dropped rather than
        // rounded.
        Assert.Equal((2891, 3227, 412, 3947), await ios.BatteryDiagAsync(IPhone));
        // A device with no battery plist gives null for all four values.
        Assert.Equal((null, null, null, null), await ios.BatteryDiagAsync("00008030-000E5D1A3C02802E"));
    }

    [Fact]
    public async Task RecoveryQueryAsync_ReadsRecoveryKeys()
    {
        var ios = new IosService(_trace);
        // With no device in recovery, the result is empty.
        Assert.Empty(await ios.RecoveryQueryAsync());

        _phones.Add("00008101-000A4D2E3C10801E", ("recovery", "CPID: 0x8101\nMODE: Recovery\nSRTG: iBoot:10151.122.1\n"));

        // The same service, asked again after the device appears, returns its keys, so no earlier
        // result is kept between calls.
        Assert.Equal(new Dictionary<string, string> { ["CPID"] = "0x8101", ["MODE"] = "Recovery", ["SRTG"] = "iBoot:10151.122.1" },
            await ios.RecoveryQueryAsync());
    }
}
