// Stand-in for the mod loader, not its code: a log source that writes one console line per message.
namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);

    public void LogWarning(object data) => Write("Warning", data);

    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data)
    {
        Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
