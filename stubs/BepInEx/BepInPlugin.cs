// Stand-in for the mod loader, not its code: the attribute by which the loader finds a plug-in class.
namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}
