/*
 * Wraps the adb executable so callers can list devices and packages, move files, install apps and
 * run device shell commands. The constructor resolves the adb path once via Locate, and IsReady
 * gates every command. Each public operation builds an argument list and goes through RunAsync.
 * RunAsync first makes sure the local adb server is listening, then runs the process under a
 * deadline and traces both the command and its result. Device-path arguments are wrapped by
 * ShellQuote, because the device shell re-joins them into one command line.
 */
using System.Diagnostics;
using PhoneProgrammer.Core.Tracing;

namespace PhoneProgrammer.Adb;

/// <summary>adb.exe yorumlayıcısı: çalıştırma, cihaz listesi, paket/dosya işlemleri.</summary>
public sealed class AdbService
{
    public string? AdbPath { get; set; }
    /// <summary>
    /// Checked on each access, so a path that later disappears makes IsReady false and RunAsync
    /// refuses to run.
    /// </summary>
    public bool IsReady => AdbPath is not null && File.Exists(AdbPath);
    /// <summary>
    /// Default deadline for RunAsync when no per-call timeout is given; transfers and installs
    /// override it with an infinite timeout.
    /// </summary>
    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(15);

    private readonly ITraceSink _trace;

    public AdbService(ITraceSink trace, string? adbPath = null)
    {
        _trace = trace;
        // An explicit path wins; otherwise the first adb found by Locate is used, or null if none
        // is found.
        AdbPath = adbPath ?? Locate();
    }

    /// <summary>adb.exe konumu: önce yaygın kurulumlar/PATH, sonra derin tarama.</summary>
    public static string? Locate()
    {
        // Candidates are probed in insertion order, so the folders beside the application binary
        // take priority over SDK and environment-based locations.
        var candidates = new List<string>();
        void Add(string? p)
        {
            if (!string.IsNullOrWhiteSpace(p)) candidates.Add(p);
        }
        Add(Path.Combine(AppContext.BaseDirectory, "platform-tools", "adb.exe"));
        Add(Path.Combine(AppContext.BaseDirectory, "adb.exe"));            // aracın kendi çıktısı (self-contained)
        Add(Path.Combine(ToolScan.OwnToolsDir, "platform-tools", "adb.exe"));
        Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop", "adb", "adb.exe"));
        Add(Path.Combine(Environment.GetEnvironmentVariable("ANDROID_HOME") ?? "", "platform-tools", "adb.exe"));
        Add(Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "", "Android", "Sdk", "platform-tools", "adb.exe"));
        Add(@"C:\platform-tools\adb.exe");   // bilinen kurulum yolu

        foreach (var c in candidates)
            if (File.Exists(c)) return c;

        // PATH'teki her dizini dene
        var pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Entries are split on semicolons in the Windows PATH style. An entry that makes
        // Path.Combine throw is skipped by the empty catch instead of aborting the search.
        foreach (var p in pathEnv.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var f = Path.Combine(p.Trim(), "adb.exe");
                if (File.Exists(f)) return f;
            }
            catch { }
        }
        // Reached only when no fixed candidate and no PATH directory contains adb.exe.
        return ToolScan.Find("adb.exe");     // derin tarama (yavaş olabilir)
    }

    /// <summary>adb sunucusu çalışıyor mu? (127.0.0.1:5037, 250 ms'lik hızlı TCP kontrolü)</summary>
    private static bool IsServerUp()
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            var ar = client.BeginConnect("127.0.0.1", 5037, null, null);
            // A connect that completes within 250 ms counts as a running server. EndConnect throws
            // if the connection was refused, and the outer catch turns that into false.
            if (ar.AsyncWaitHandle.WaitOne(250)) { client.EndConnect(ar); return true; }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs a single server command such as start-server or kill-server without capturing output.
    /// Every failure is swallowed, so a server that fails to start shows up later as an ordinary
    /// failed command.
    /// </summary>
    private async Task RunServerCmdAsync(string arg, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo(AdbPath!) { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi);
            if (p is null) return;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 20-second cap combines with the caller's token, so whichever fires first stops
            // the wait.
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            try { await p.WaitForExitAsync(cts.Token); }
            catch
            {
                try { if (!p.HasExited) p.Kill(true); } catch { }  // asılı start-server kalmasın
            }
        }
        catch { }
    }

    private async Task EnsureServerAsync(CancellationToken ct)
    {
        // Nothing is started when adb is missing or port 5037 already answers, which keeps the
        // common path to one short TCP probe.
        if (!IsReady || IsServerUp()) return;
        await RunServerCmdAsync("start-server", ct);
    }

    /// <summary>ADB sunucusunu yeniden başlat (kill + start). Off DEVICE takılı kalırsa gerekli.</summary>
    public async Task RestartServerAsync(CancellationToken ct = default)
    {
        if (!IsReady) return;
        // The kill-server and start-server steps are awaited in order, so the new server starts
        // only after the old one has exited or the 20-second cap has passed.
        await RunServerCmdAsync("kill-server", ct);
        await RunServerCmdAsync("start-server", ct);
    }

    public async Task<AdbResult> RunAsync(IEnumerable<string> args, CancellationToken ct = default, TimeSpan? timeout = null)
    {
        if (!IsReady) throw new InvalidOperationException("adb.exe bulunamadı. Ayarlardan konumunu seçin veya platform-tools kurun.");
        await EnsureServerAsync(ct);
        // The arguments are materialised once, because they are enumerated both to build
        // ArgumentList and to format the trace message.
        var argList = args.ToList();
        var psi = new ProcessStartInfo(AdbPath!) { RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8 };
        foreach (var a in argList) psi.ArgumentList.Add(a);

        _trace.Write(new TraceEvent { Category = TraceCategory.Host, Operation = "adb",
            Message = string.Join(' ', argList) });

        var sw = Stopwatch.StartNew();
        using var p = new Process { StartInfo = psi };
        p.Start();
        // Çıktı akışları EOF vermezse çağıran kilitlenmesin diye ayrı, deadline-korumalı toplama.
        var outTask = p.StandardOutput.ReadToEndAsync();
        var errTask = p.StandardError.ReadToEndAsync();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var timeoutVal = timeout ?? CommandTimeout;
        // InfiniteTimeSpan skips CancelAfter, so only the caller's token can end the wait.
        if (timeoutVal != Timeout.InfiniteTimeSpan) cts.CancelAfter(timeoutVal);

        bool timedOut = false;
        try
        {
            await p.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation and the deadline both land here. Either way the process tree is
            // killed and the result is reported with code -1.
            timedOut = true;
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
        }

        // Kill sonrası akış kapanışını 3 sn sınırlı bekle; oyalanmaz, çağıranı kilitlemez
        string outStr = "", errStr = "";
        try { outStr = await outTask.WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        try { errStr = await errTask.WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        sw.Stop();

        // A process that has not exited, for example when a kill failed, is also reported as -1
        // rather than reading ExitCode.
        var code = timedOut || !p.HasExited ? -1 : p.ExitCode;
        var res = new AdbResult(code, outStr, errStr);
        _trace.Write(new TraceEvent { Category = res.Ok ? TraceCategory.HostResult : TraceCategory.HostError,
            Operation = "adb", ResultCode = code,
            DecodedResult = timedOut ? "timeout: " + string.Join(' ', argList) : (res.Ok ? "ok" : res.StdErr.Trim()),
            DurationMs = sw.Elapsed.TotalMilliseconds });
        return res;
    }

    public async Task<IReadOnlyList<AdbDevice>> GetDevicesAsync(CancellationToken ct = default)
    {
        var r = await RunAsync(new[] { "devices", "-l" }, ct);
        var list = new List<AdbDevice>();
        // Skip(1) drops the header line of the devices output. Trim also removes a trailing
        // carriage return left by splitting on newline.
        foreach (var line in r.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            var t = line.Trim();
            // Lines starting with an asterisk are daemon status messages, not device rows.
            if (t.Length == 0 || t.StartsWith('*')) continue;
            var parts = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            // For example, the row "emulator-5554 device product:sdk model:Pixel_4" yields serial
            // emulator-5554, state device and model Pixel_4. The model is null when no model:
            // token is present.
            var model = parts.FirstOrDefault(x => x.StartsWith("model:", StringComparison.OrdinalIgnoreCase))?.Substring("model:".Length);
            list.Add(new AdbDevice(parts[0], parts[1], model));
        }
        return list;
    }

    public async Task<IReadOnlyList<PackageInfo>> ListPackagesAsync(string serial, bool thirdPartyOnly = true, CancellationToken ct = default)
    {
        var args = new List<string> { "-s", serial, "shell", "pm", "list", "packages" };
        if (thirdPartyOnly) args.Add("-3");   // only 3rd-party (system apps hidden)
        var r = await RunAsync(args, ct);
        // Only lines with the package: prefix are kept, so "package:com.example.app" becomes
        // com.example.app. The result is sorted by package name.
        return r.StdOut
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).Where(l => l.StartsWith("package:"))
            .Select(l => new PackageInfo(l.Substring("package:".Length).Trim()))
            .OrderBy(p => p.PackageName).ToList();
    }

    public Task<AdbResult> UninstallAsync(string serial, string package, CancellationToken ct = default)
        => RunAsync(new[] { "-s", serial, "uninstall", package }, ct);

    public Task<AdbResult> PullAsync(string serial, string remotePath, string localDir, CancellationToken ct = default)
        => RunAsync(new[] { "-s", serial, "pull", remotePath, localDir }, ct, Timeout.InfiniteTimeSpan);

    public Task<AdbResult> PushAsync(string serial, string localPath, string remotePath, CancellationToken ct = default)
        => RunAsync(new[] { "-s", serial, "push", localPath, remotePath }, ct, Timeout.InfiniteTimeSpan);

    /// <summary>content query — yaygın media/contact URI'lerine erişim.</summary>
    public Task<AdbResult> ContentQueryAsync(string serial, string uri, string? projection = null, CancellationToken ct = default)
    {
        var args = new List<string> { "-s", serial, "shell", "content", "query", "--uri", uri };
        // The projection is added only when it is non-blank; otherwise the device's default
        // columns are returned.
        if (!string.IsNullOrWhiteSpace(projection)) { args.Add("--projection"); args.Add(projection); }
        return RunAsync(args, ct);
    }

    public async Task<string> GetPropAsync(string serial, string key, CancellationToken ct = default)
    {
        var r = await RunAsync(new[] { "-s", serial, "shell", "getprop", key }, ct);
        // Output is trimmed, so an unset property comes back as an empty string rather than a
        // blank line.
        return r.StdOut.Trim();
    }

    // ---- sahip süreç işlemleri (adb sarmalayıcı) ----
    public Task<AdbResult> InstallApkAsync(string serial, string apkPath, CancellationToken ct = default)
        => RunAsync(new[] { "-s", serial, "install", "-r", "-g", apkPath }, ct, Timeout.InfiniteTimeSpan);

    public Task<AdbResult> GrantPermissionAsync(string serial, string package, string permission, CancellationToken ct = default)
        => RunAsync(new[] { "-s", serial, "shell", "pm", "grant", package, permission }, ct);

    public Task<AdbResult> StartComponentAsync(string serial, string component, CancellationToken ct = default)
        => RunAsync(new[] { "-s", serial, "shell", "am", "start", "-n", component }, ct);

    /// <summary>Cihazdaki dosyanın bayt boyutu; -1 = yok/ulaşılamadı.</summary>
    public async Task<long> RemoteFileSizeAsync(string serial, string devicePath, CancellationToken ct = default)
    {
        var r = await RunAsync(new[] { "-s", serial, "shell", "stat", "-c", "%s", ShellQuote(devicePath) }, ct);
        // Any output that is not a plain integer, such as an error message for a missing file,
        // maps to -1.
        return long.TryParse(r.StdOut.Trim(), out var n) ? n : -1;
    }

    public Task<AdbResult> RemoveRemoteAsync(string serial, string devicePath, CancellationToken ct = default)
        => RunAsync(new[] { "-s", serial, "shell", "rm", "-rf", ShellQuote(devicePath) }, ct);

    /// <summary>Cihaz dosyasının md5'i; alınamazsa null (toolbox md5sum eksik cihazlar olabilir).</summary>
    public async Task<string?> Md5Async(string serial, string devicePath, CancellationToken ct = default)
    {
        var r = await RunAsync(new[] { "-s", serial, "shell", "md5sum", ShellQuote(devicePath) }, ct);
        var first = r.StdOut.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        // The first whitespace-separated token is accepted only if it has 32 characters, the
        // length of a hex MD5 digest; anything else, including error text, yields null. The digest
        // is returned lowercased.
        return first is { Length: 32 } ? first.ToLowerInvariant() : null;
    }

    /// <summary>adb shell argümanları cihaz kabuğunda birleştirilir; yolu tek tırnakla koru.</summary>
    internal static string ShellQuote(string value)
        => value is null ? value! : "'" + value.Replace("'", "'\\''") + "'";
}
