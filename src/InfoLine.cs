namespace PhoneProgrammer.Adb;

/// <summary>Cihaz özet bilgisi için bir satır.</summary>
public sealed record InfoLine(string Label, string Value, bool Section = false);
