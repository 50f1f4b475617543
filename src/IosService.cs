using System.Diagnostics;
using PhoneProgrammer.Core.Tracing;
using System.Text;
using System.Text.RegularExpressions;

namespace PhoneProgrammer.Adb;

/// <summary>
/// Thin managed wrapper over the libimobiledevice CLIs (idevice_id /
/// ideviceinfo / idevicediagnostics / irecovery). Binaries are discovered
/// the same way as the Android side (ToolScan) and simply resolve to null
/// when the tool pack isn't installed.
/// </summary>
public sealed class IosService
{

    private readonly ITraceSink _trace;
    public string? IdeviceIdPath { get; }
    public string? IdeviceInfoPath { get; }
    public string? IdeviceDiagnosticsPath { get; }

    /// <summary>
    /// Diagnostics and irecovery are not required here; their methods check their own paths.
    /// </summary>
    public bool IsReady => IdeviceInfoPath != null && IdeviceIdPath != null;

    public IosService(ITraceSink trace)
    {
        _trace = trace;
        IdeviceIdPath = Find("idevice_id.exe");
        IdeviceInfoPath = Find("ideviceinfo.exe");
        IdeviceDiagnosticsPath = Find("idevicediagnostics.exe");
        IrecoveryPath = Find("irecovery.exe");
    }

    public string? IrecoveryPath { get; }

    /// <summary>
    /// irecovery -q dump - works on a device in DFU / Recovery where
    /// lockdown (idevice_id/ideviceinfo) is gone. Each "key: value" line of
    /// the dump becomes one entry. Empty dict if irecovery isn't found or
    /// the query times out.
    /// </summary>
    public async Task<Dictionary<string, string>> RecoveryQueryAsync(CancellationToken ct = default)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (IrecoveryPath == null) return dict;
        var psi = new ProcessStartInfo(IrecoveryPath)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        psi.ArgumentList.Add("-q");
        using var p = new Process { StartInfo = psi };
        try
        {
            p.Start();
            // Start draining both streams before waiting, so a full pipe buffer cannot stall irecovery
            // and turn every query into a timeout.
            var reading = p.StandardOutput.ReadToEndAsync(ct);
            _ = p.StandardError.ReadToEndAsync(ct);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Six-second cap on the whole query; on timeout the process tree is killed and an
            // empty dict is returned.
            cts.CancelAfter(TimeSpan.FromSeconds(6));
            try { await p.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { try { p.Kill(true); } catch { } return dict; }
            // After exit the reader gets two more seconds; a TimeoutException lands in the catch
            // below and still yields the empty dict.
            var all = await reading.WaitAsync(TimeSpan.FromSeconds(2), ct);
            foreach (var l in all.Split('\n'))
            {
                var i = l.IndexOf(':');
                // Split at the first colon only, so "Key: a:b" gives key "Key" and value "a:b".
                // Lines without a colon, or starting with one, are skipped; a repeated key keeps
                // its last value; Trim also strips a trailing '\r'.
                if (i > 0) dict[l[..i].Trim()] = l[(i + 1)..].Trim();
            }
        }
        catch (Exception e) { _trace.Write(new TraceEvent { Category = TraceCategory.Core, Operation = "irecovery", Message = e.Message }); }
        return dict;
    }

    private static string? Find(string exe) => ToolScan.Find(exe);

    private static async Task<string> RunAsync(string exe, IEnumerable<string> args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = new Process { StartInfo = psi };
        p.Start();
        var outTask = p.StandardOutput.ReadToEndAsync(ct);
        _ = p.StandardError.ReadToEndAsync(ct);
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw; }
        return await outTask;
    }

    /// <summary>UDIDs of every attached iDevice (USB and/or Wi-Fi-paired).</summary>
    public async Task<IReadOnlyList<string>> ListUdidsAsync(CancellationToken ct = default)
    {
        if (!IsReady) return Array.Empty<string>();
        var output = await RunAsync(IdeviceIdPath!, new[] { "-l" }, ct);
        // The extra length check drops lines that were only whitespace, such as a lone '\r'.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Lockdown dump. Pass a domain (e.g. "com.apple.mobile.battery") to
    /// restrict — battery-health keys only exist in those sub-domains.
    /// </summary>
    public async Task<Dictionary<string, string>> InfoAsync(string udid, string? domain = null, CancellationToken ct = default)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!IsReady) return dict;
        var args = new List<string> { "-u", udid };
        // Without a domain the full default dump is read.
        if (domain != null) { args.Add("-q"); args.Add(domain); }
        var output = await RunAsync(IdeviceInfoPath!, args, ct);
        foreach (var l in output.Split('\n'))
        {
            var i = l.IndexOf(':');
            if (i > 0) dict[l[..i].Trim()] = l[(i + 1)..].Trim();
        }
        return dict;
    }

    /// <summary>Battery figures from IORegistry's AppleSmartBattery (XML plist) — max/design/cycles/voltage.</summary>
    public async Task<(int? max, int? design, int? cycles, int? voltageMv)> BatteryDiagAsync(string udid, CancellationToken ct = default)
    {
        if (IdeviceDiagnosticsPath == null) return (null, null, null, null);
        string xml;
        try
        {
            xml = await RunAsync(IdeviceDiagnosticsPath, new[] { "-u", udid, "ioregentry", "AppleSmartBattery" }, ct);
        }
        catch { return (null, null, null, null); }
        int? Key(string key)
        {
            // Takes the first match and only the leading integer digits, so <real>3.7</real> reads
            // as 3; a value outside the int range gives null.
            var m = Regex.Match(xml, "<key>" + key + "</key>\\s*<(?:integer|real)>(-?\\d+)");
            return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : null;
        }
        return (Key("AppleRawMaxCapacity"), Key("DesignCapacity"), Key("CycleCount"), Key("AppleRawBatteryVoltage"));
    }
}
