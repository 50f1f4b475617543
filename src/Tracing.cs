namespace PhoneProgrammer.Core.Tracing;

/// <summary>Trace olaylarının alıcısı; kütüphaneyi kullanan program kendi alıcısını verir.</summary>
public interface ITraceSink
{
    void Write(TraceEvent e);
}

/// <summary>Trace olayının türü.</summary>
public enum TraceCategory { Host, HostResult, HostError, Output, OperationEnd, Error, Core }

/// <summary>Tek bir trace olayı: hangi işlem, ne mesajı, hangi sonuç kodu ve ne kadar sürdü.</summary>
public sealed record TraceEvent
{
    public TraceCategory Category { get; init; }
    public string? Operation { get; init; }
    public string? Message { get; init; }
    public int? ResultCode { get; init; }
    public string? DecodedResult { get; init; }
    public double? DurationMs { get; init; }
}
