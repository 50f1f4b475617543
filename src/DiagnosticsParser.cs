/*
 * Turns raw text from Android battery and sensor dumps into typed values for display. ParseBattery
 * reads each field from a "key: value" line through two local regex helpers, converts units and
 * maps numeric health and status codes to Turkish labels. The cycle count comes from a separate
 * raw string. SummarizeSensors only checks whether fixed keywords occur anywhere in the sensor
 * dump.
 */
using System.Text.RegularExpressions;

namespace PhoneProgrammer.Adb;

/// <summary>Şarj istatistikleri — `dumpsys battery` / `cat cycle_count` üzerinden.</summary>
public sealed record BatteryInfo
{
    public int? Level { get; init; }            // %
    public double? TemperatureC { get; init; }  // °C
    public int? VoltageMv { get; init; }        // mV
    public int? CurrentMa { get; init; }        // mA (negatif = deşarj)
    public string? Health { get; init; }        // iyi/ısındı/…
    public string? Status { get; init; }        // şarj/deşarj/dolu
    public string? Technology { get; init; }    // Li-ion
    public int? CycleCount { get; init; }       // şarj döngüsü
}

public static class DiagnosticsParser
{
    // Android BatteryManager.BATTERY_HEALTH_* / BATTERY_STATUS_* eşlemeleri.
    private static readonly Dictionary<int, string> Health = new()
    {
        [1] = "Bilinmiyor", [2] = "İyi", [3] = "Aşırı ısınma",
        [4] = "Arızalı/Ölü", [5] = "Aşırı voltaj", [6] = "Belirtilmemiş arıza",
        [7] = "Soğuk"
    };
    private static readonly Dictionary<int, string> Status = new()
    {
        [1] = "Bilinmiyor", [2] = "Şarj oluyor", [3] = "Şarj olmuyor",
        [4] = "Deşarj", [5] = "Dolu"
    };

    /// <summary>Android `dumpsys battery` çıktısından pil bilgisi üretir.</summary>
    public static BatteryInfo ParseBattery(string dumpsys, string? cycleRaw = null)
    {
        // Takes the first line starting with the key, case-insensitively, and reads an optional
        // minus sign and digits. A missing key or a number beyond int range yields 0, so Level and
        // VoltageMv come out as 0 rather than null when absent.
        int Int(string key)
        {
            var m = Regex.Match(dumpsys, @"(?im)^\s*" + Regex.Escape(key) + @"\s*:\s*(-?\d+)");
            return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : 0;
        }
        // Returns the rest of the first matching line, trimmed, or null when the key is absent.
        string? Raw(string key)
        {
            var m = Regex.Match(dumpsys, @"(?im)^\s*" + Regex.Escape(key) + @"\s*:\s*(.+)$");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        // Zero doubles as "not found" here: a reading of 315 becomes 31.5 °C, while 0 leaves
        // TemperatureC null.
        var temp = Int("temperature");
        // Integer division truncates toward zero, so -452300 µA becomes -452 mA.
        var currentUa = Int("current now");
        var healthNo = Int("health");
        var statusNo = Int("status");
        int? cycles = null;
        // Anything that does not parse after trimming, including null or empty input, leaves
        // CycleCount null.
        if (int.TryParse((cycleRaw ?? "").Trim(), out var c)) cycles = c;

        return new BatteryInfo
        {
            Level = Int("level"),
            TemperatureC = temp != 0 ? temp / 10.0 : null,
            VoltageMv = Int("voltage"),
            // BatteryManager.EXTRA_CURRENT_NOW mikroamper
            CurrentMa = currentUa != 0 ? currentUa / 1000 : null,
            Health = Health.TryGetValue(healthNo, out var h) ? h : null,
            Status = Status.TryGetValue(statusNo, out var s) ? s : null,
            Technology = Raw("technology"),
            CycleCount = cycles
        };
    }

    /// <summary>Android `dumpsys sensorservice` çıktısından donanım sensörü olup olmadığını özetler.</summary>
    public static IReadOnlyList<(string name, bool present)> SummarizeSensors(string dumpsys) =>
        new[]
            {
                ("Yakınlık (Proximity)", "proximity"),
                ("İvmeölçer (Accelerometer)", "accelerometer"),
                ("Jiroskop (Gyroscope)", "gyroscope"),
                ("Pusula (Magnetometer)", "magnetometer"),
                ("Işık (Light)", "light")
            }
            .Select(p => (p.Item1, dumpsys.Contains(p.Item2, StringComparison.OrdinalIgnoreCase))).ToList();
}
