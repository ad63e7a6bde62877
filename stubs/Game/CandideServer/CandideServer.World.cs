// Stand-in for the game, not its code: the server's worlds and their loading stage.
using System.Runtime.CompilerServices;
using CandideCreator.Shared.Tiled;
using Microsoft.Xna.Framework;
using Shared.Collision;
using Shared.Models;

namespace CandideServer.World;

public sealed class ServerEntitySpawnData
{
    public enum EntitySpawnType
    {
        Decoration,
        TerrainSegment,
        Interactable
    }

    public Guid BaseId { get; set; }
    public Guid UniqueId { get; set; }
    public Vector3 Position { get; set; }
    public int Direction { get; set; }
    public Dictionary<string, string>? Parameters { get; set; }
    public EntitySpawnType SpawnType { get; set; }
    public string? Script { get; set; }
    public int? FrameOverride { get; set; }
}

public sealed class ServerWorldData
{
    public string Name { get; set; } = "";
    public CandideCreator.Shared.Models.World? Data { get; set; }
    public TiledMap? TiledMap { get; set; }
    public CollisionTerrainGroup CollisionTerrainGroup { get; set; } = CollisionTerrainGroup.Empty;
    public CollisionTerrainGroup EntityTerrainGroup { get; set; } = CollisionTerrainGroup.Empty;
    public HeightAtPointLookUp? HeightAtPointLookup { get; set; }
    public Vector2 MinimumPosition { get; set; }
    public Vector2 MaximumPosition { get; set; }
    public WorldTile[,]? Tiles { get; set; }
    public sbyte[,]? TileHeights { get; set; }
    public List<ServerEntitySpawnData> EntitySpawnData { get; } = new();
    public int ComplexEntitiesCount { get; set; }
}

public static class ServerWorldDataManager
{
    public static readonly Dictionary<string, ServerWorldData> WorldData = new();

    /// <summary>
    /// Load stage 4. The stand-in has no map files of its own; stock worlds are put into WorldData
    /// by the host.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadMapFiles()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ServerWorldData? GetWorldDataOrNull(string mapName) => WorldData.GetValueOrDefault(mapName);
}
