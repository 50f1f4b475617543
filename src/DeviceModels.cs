namespace PhoneProgrammer.Adb;

/// <summary>
/// Саммари одного пункта чек-листа.
/// </summary>
public sealed record HealthItem(HealthCategory Category, string Title, string Value, HealthStatus Status, string? Note = null);

/// <summary>
/// Лёгкая проекция устройства. <see cref="Id"/> — serial для ADB.
/// </summary>
public sealed record DeviceRef(string Id, string Platform, string Label)
{
    /// <summary>
    /// Replaces the record's generated member listing, so formatting and display show only the
    /// label.
    /// </summary>
    public override string ToString() => Label;
}
