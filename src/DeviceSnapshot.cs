namespace PhoneProgrammer.Adb;

/// <summary>
/// The unified device read-back: everything Android + iOS devices expose,
/// in one bag, plus the device-health items.
/// </summary>
public sealed record DeviceSnapshot(
    string Platform,              // "Android" | "iOS" | ""
    string? Model,
    string? Serial,
    string? Imei,
    string? Psn,
    List<HealthItem> Items);
