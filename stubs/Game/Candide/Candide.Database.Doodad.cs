// Stand-in for the game, not its code: the client's doodad databases and doodad bases.
using CandideCreator.Shared.Models;
using Shared.Entity;

namespace Candide.Database.Doodad;

public static class DoodadDatabaseManager
{
    public static readonly Dictionary<string, DoodadDatabase> Databases = new();
    public static readonly Dictionary<Guid, EntitySystem> EntitySystems = new();
    public static readonly Dictionary<Guid, EntitySystem> BaseDoodads = new();
    public static readonly Dictionary<string, Guid> Names = new();
}
