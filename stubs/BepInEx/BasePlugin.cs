// Stand-in for the mod loader, not its code: the base class of a plug-in that the loader creates and loads.
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.NET.Common;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }

    public ManualLogSource Log { get; }

    public abstract void Load();
}
