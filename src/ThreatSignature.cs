namespace PhoneProgrammer.Adb;

/// <summary>Kötü niyetli yazılım imzası varlık/bildirim listesindeki tek kayıt.</summary>
public sealed record ThreatSignature(
    string Package,
    string Name,
    string Risk,
    string Reason);

/// <summary>Dağıtılan imza listesinin tamamı (JSON'dan veya yerleşik varsayılan).</summary>
public sealed record ThreatList(
    string Version,
    string Updated,
    List<ThreatSignature> Signatures,
    Dictionary<string, string>? Services = null)
{
    /// <summary>
    /// A new instance on each access with version "0" and no signatures, for use when no list could
    /// be loaded.
    /// </summary>
    public static ThreatList Empty => new("0", "-", [], null);
}
