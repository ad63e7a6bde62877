// Stand-in for the game, not its code: the server data system's reflection, set by the host.
using CandideCreator.Shared.Serialization;

namespace CandideServer.DataSystem;

public static class ServerDataSystem
{
    public static CandideReflection? Reflection { get; set; }
}
