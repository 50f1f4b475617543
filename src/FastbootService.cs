/*
 * Runs the fastboot tool as a child process and turns its output into results and a variable
 * dictionary. The constructor locates the executable once. RunAsync then drains stdout and stderr
 * concurrently, enforces CommandTimeout together with the caller's token, and writes a trace event
 * before and after the run. GetVarAllAsync builds on RunAsync, parses both streams into key/value
 * pairs and swallows failures.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using PhoneProgrammer.Core.Tracing;

namespace PhoneProgrammer.Adb;

/// <summary>
/// fastboot.exe çalıştırıcı — adb bulunursa aynı dizininden, yoksa PATH/programlardan.
/// </summary>
public sealed class FastbootService
{
    private readonly ITraceSink _trace;
    public string? FastbootPath { get; set; }
    public bool IsReady => FastbootPath is not null && File.Exists(FastbootPath);

    /// <summary>Tek komut zaman aşımı — donma riski için önlem altına alın.</summary>
    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(8);

    public FastbootService(ITraceSink trace, string? adbPath = null)
    {
        _trace = trace;
        FastbootPath = Locate(adbPath);
    }

    /// <summary>
    /// Search order is fastboot.exe beside the given adb path, then beside the adb that
    /// AdbService.Locate finds, then ToolScan. The first existing file wins; otherwise the result
    /// is null.
    /// </summary>
    public static string? Locate(string? adbPath)
    {
        // Yanındaki araçlar dizininde fastboot varsa kullan.
        if (!string.IsNullOrWhiteSpace(adbPath))
        {
            var dir = Path.GetDirectoryName(adbPath);
            if (dir != null)
            {
                var candidate = Path.Combine(dir, "fastboot.exe");
                if (File.Exists(candidate)) return candidate;
            }
        }
        var adb = AdbService.Locate();
        if (adb != null)
        {
            var dir = Path.GetDirectoryName(adb);
            var candidate = Path.Combine(dir!, "fastboot.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return ToolScan.Find("fastboot.exe");
    }

    public Task<AdbResult> DevicesAsync(CancellationToken ct = default)
        => RunAsync(["devices"], ct);

    public async Task<AdbResult> RunAsync(
        IEnumerable<string> args,
        CancellationToken ct = default)
    {
        // Callers get an exception here, whereas GetVarAllAsync checks IsReady first and returns
        // an empty dictionary.
        if (!IsReady)
            throw new InvalidOperationException("fastboot.exe bulunamadı.");

        var psi = new ProcessStartInfo(FastbootPath!)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        _trace.Write(new TraceEvent
        {
            Category = TraceCategory.Output,
            Operation = "fastboot",
            Message = string.Join(' ', args)
        });

        using var p = new Process { StartInfo = psi };
        p.Start();
        // Both reads start before waiting so the child cannot stall on a full pipe buffer while
        // nothing consumes it.
        var stdoutTask = p.StandardOutput.ReadToEndAsync();
        var stderrTask = p.StandardError.ReadToEndAsync();

        // The linked source fires on the caller's cancellation or after CommandTimeout. Both land
        // in the same catch, so caller cancellation also returns exit code -1 rather than
        // throwing.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(CommandTimeout);

        var timedOut = false;
        try
        {
            await p.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            timedOut = true;
            try
            {
                if (!p.HasExited) p.Kill(entireProcessTree: true);
            }
            catch
            {
                // best-effort
            }
        }

        // Hang önleme: çıkmış veya öldürülmüş her iki durumda da çıktı okumasını
        // sınırlı dene — grandchild handle hiç kapanmıyorsa sonsuz beklemeyiz.
        var stdout = "";
        var stderr = "";
        try
        {
            // If a read has not finished within two seconds, WaitAsync throws and that stream is
            // reported as an empty string.
            stdout = await stdoutTask.WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch { }
        try
        {
            stderr = await stderrTask.WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch { }

        // -1 marks a timeout, a cancellation or a process still running, so ExitCode is read only
        // after the process has exited.
        var exitCode = timedOut || !p.HasExited ? -1 : p.ExitCode;
        _trace.Write(new TraceEvent
        {
            Category = exitCode == 0 ? TraceCategory.OperationEnd : TraceCategory.Error,
            Operation = "fastboot",
            ResultCode = exitCode
        });
        return new AdbResult(exitCode, stdout, stderr);
    }

    /// <summary>
    /// `fastboot getvar all` çıktısını "(bootloader) anahtar: değer" sözlüğüne çevirir.
    /// fastboot çıktıyı stderr'e yazar; her iki akış da taranır. Hata olursa boş döner.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetVarAllAsync(
        CancellationToken ct = default)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!IsReady) return dict;

        AdbResult r;
        try
        {
            r = await RunAsync(["getvar", "all"], ct);
        }
        catch
        {
            return dict;
        }

        // Stdout is placed first, so when a key appears in both streams the stderr value
        // overwrites it.
        var combined = r.StdOut + "\n" + r.StdErr;
        // The key pattern allows colons and is greedy, so "(bootloader) partition-size:boot:
        // 0x4000000" backtracks to key "partition-size:boot" and value "0x4000000".
        var rx = new Regex(
            @"(?im)^[ \t]*(?:\(bootloader\)[ \t]*)?([a-z0-9][a-z0-9\-\._:]*)[ \t]*:[ \t]*([^\r\n]*?)[ \t]*\r?$");
        foreach (Match m in rx.Matches(combined))
        {
            var key = m.Groups[1].Value.Trim();
            var val = m.Groups[2].Value.Trim();
            // Skips a key named "all" and lines with no value. Duplicate keys, compared
            // case-insensitively, keep the last value.
            if (key.Equals("all", StringComparison.OrdinalIgnoreCase)) continue;
            if (val.Length == 0) continue;
            dict[key] = val;
        }
        return dict;
    }
}
