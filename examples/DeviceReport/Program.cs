/*
 * Prints a console report of every attached phone, with trace events going to stderr through
 * StderrTrace so that stdout carries only the report. For each Android device it prints brand and
 * model, installed apps, battery and sensor summaries parsed from dumpsys, and the result of a
 * contacts backup into the output folder. Fastboot variables follow. For each iOS UDID it then
 * prints the product type and battery diagnostics, and finally any recovery-mode keys. A single
 * trace sink is shared by the adb, fastboot and iOS services, and ContactsService issues its
 * commands through the same AdbService.
 */
using PhoneProgrammer.Adb;
using PhoneProgrammer.Core.Tracing;

// Device report: the attached phones, their battery and sensors, an address-book backup of each Android phone
// into the folder given as the first argument, then the fastboot and iOS devices.
var outDir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
// Creates the folder before any backup is written into it; nothing happens if the folder already
// exists.
Directory.CreateDirectory(outDir);
var trace = new StderrTrace();
var adb = new AdbService(trace);
// ContactsService has no tool of its own and works only through this AdbService.
var contacts = new ContactsService(adb);

Console.WriteLine("== Android devices ==");
foreach (var device in await adb.GetDevicesAsync())
{
    // Devices in any other state, such as "unauthorized", are listed with their state and skipped,
    // so no shell command is sent to them.
    if (device.State != "device") { Console.WriteLine($"{device.Serial}: {device.State}"); continue; }
    var serial = device.Serial;
    Console.WriteLine($"{serial}: {await adb.GetPropAsync(serial, "ro.product.brand")} {await adb.GetPropAsync(serial, "ro.product.model")}");
    Console.WriteLine("  apps: " + string.Join(", ", (await adb.ListPackagesAsync(serial)).Select(p => p.PackageName)));

    // Passing "-s" with the serial aims the command at this phone. Only stdout is parsed; keys
    // missing from it come back as 0 or null rather than as an error.
    var b = DiagnosticsParser.ParseBattery((await adb.RunAsync(["-s", serial, "shell", "dumpsys", "battery"])).StdOut);
    Console.WriteLine($"  battery: {b.Level}%, {b.TemperatureC} °C, {b.VoltageMv} mV, {b.Health}, {b.Status}, {b.Technology}");
    var sensors = DiagnosticsParser.SummarizeSensors((await adb.RunAsync(["-s", serial, "shell", "dumpsys", "sensorservice"])).StdOut);
    // Each known sensor is printed with "+" when the dump lists it and "-" when it does not.
    Console.WriteLine("  sensors: " + string.Join(", ", sensors.Select(s => $"{s.name} {(s.present ? "+" : "-")}")));

    var vcf = Path.Combine(outDir, serial + ".vcf");
    // The helper APK is looked for in the program's own tools folder. Progress lines from the
    // backup are printed indented under the device.
    var backup = await contacts.PullAsync(serial, Path.Combine(ToolScan.OwnToolsDir, "contactshelper.apk"), vcf, null,
        line => Console.WriteLine("  " + line));
    Console.WriteLine($"  contacts: {backup.Outcome}: {backup.Message}{(backup.Detail is null ? "" : " " + backup.Detail)}");
    // The path is reported only for the Ok and Empty outcomes; HelperMissing and PermissionDenied
    // print only their message and detail.
    if (backup.Outcome is ContactsOutcome.Ok or ContactsOutcome.Empty) Console.WriteLine("  written: " + vcf);
}

Console.WriteLine("== Fastboot ==");
// With no phone in fastboot mode, this section stays empty and can take as long as the command
// timeout.
foreach (var (key, value) in await new FastbootService(trace, adb.AdbPath).GetVarAllAsync())
    Console.WriteLine($"  {key}: {value}");

Console.WriteLine("== iOS devices ==");
var ios = new IosService(trace);
foreach (var udid in await ios.ListUdidsAsync())
{
    var info = await ios.InfoAsync(udid);
    // All four values are null when the device gives no battery registry, and they then print as
    // blanks.
    var (max, design, cycles, voltage) = await ios.BatteryDiagAsync(udid);
    // GetValueOrDefault yields null when the lockdown info lacks the key, for example when
    // InfoAsync returned an empty dictionary.
    Console.WriteLine($"{udid}: {info.GetValueOrDefault("ProductType")}, battery {max}/{design} mAh, {cycles} cycles, {voltage} mV");
}
var recovery = await ios.RecoveryQueryAsync();
// An empty dictionary means no device answered in recovery mode.
Console.WriteLine("recovery: " + (recovery.Count == 0 ? "none" : string.Join(", ", recovery.Select(kv => $"{kv.Key}={kv.Value}"))));

/// <summary>Writes each trace event to stderr.</summary>
sealed class StderrTrace : ITraceSink
{
    /// <summary>
    /// Falls back to DecodedResult when an event has no Message. The code and duration are appended
    /// only when ResultCode is set, so a finished command prints like "(0, 12 ms)", with the
    /// duration rounded to whole milliseconds.
    /// </summary>
    public void Write(TraceEvent e)
        => Console.Error.WriteLine($"[{e.Category}] {e.Operation} {e.Message ?? e.DecodedResult}" +
                                   (e.ResultCode is { } code ? $" ({code}, {e.DurationMs:0} ms)" : ""));
}
