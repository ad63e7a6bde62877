// Stand-in for the game, not its code: a map's world, its doodads and a doodad database.
using System.Text.Json;
using CandideCreator.Shared.Tiled;
using Microsoft.Xna.Framework;
using Shared.Entity;
using Shared.Models.MapCreator;

namespace CandideCreator.Shared.Models;

public sealed class World
{
    public List<Terrain> Terrains { get; set; } = new();
    public List<TransportNode> TransportNodes { get; set; } = new();
    public List<WorldDoodad> Doodads { get; set; } = new();
    public TiledMap? Map { get; set; }
    /// <summary>
    /// Read back by CandideDeserializer.GetExtraData as the type that reflection configured.
    /// </summary>
    public JsonElement? ExtraData { get; set; }
}

public sealed class WorldDoodad
{
    public Guid UniqueId { get; set; }
    public Vector3 Position { get; set; }
    public int Direction { get; set; }
    public ControllerParameters? ServerControllerParameters { get; set; }
    public string? OnLoadScript { get; set; }
    public int? FrameOverride { get; set; }
    public JsonElement? ExtraData { get; set; }
}

public sealed class DoodadDatabase
{
    public string? Path { get; set; }
    public string? DatabaseName { get; set; }
    public Dictionary<Guid, EntitySystem> GuidMap { get; set; } = new();
}
