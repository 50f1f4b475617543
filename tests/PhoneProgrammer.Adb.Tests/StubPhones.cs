using PhoneProgrammer.Core.Tracing;

namespace PhoneProgrammer.Adb.Tests;

/// <summary>A test's own attached phones: a temporary STUB_DEVICES folder that the stand-in tools inherit.</summary>
public sealed class StubPhones : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("stub-devices-").FullName;

    public StubPhones() => Environment.SetEnvironmentVariable("STUB_DEVICES", Root);

    /// <summary>Writes one phone's files (name, text) and returns its folder.</summary>
    public string Add(string serial, params (string file, string text)[] files)
    {
        var dir = Path.Combine(Root, serial);
        foreach (var (file, text) in files)
        {
            var path = Path.Combine(dir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        return dir;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("STUB_DEVICES", null);
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>The caller's trace sink: keeps every event.</summary>
public sealed class RecordingTrace : ITraceSink
{
    public List<TraceEvent> Events { get; } = new();
    public void Write(TraceEvent e) => Events.Add(e);
}
