// Stand-in for the game, not its code: the server's doodad databases and entity systems.
using CandideCreator.Shared.Models;
using Shared.Entity;

namespace CandideServer.Entities;

public static class ServerEntityDataManager
{
    public static readonly Dictionary<string, DoodadDatabase> Databases = new();
    public static readonly Dictionary<Guid, EntitySystem> EntitySystems = new();
}
