// Stand-in for the game, not its code: collision and height look-up that record what they are given.
using Microsoft.Xna.Framework;
using Shared.Models.MapCreator;

namespace Shared.Collision;

public readonly record struct CollisionEntry(Rectangle Shape, Vector2 Position, float Z, int CollisionGroupMask);

public sealed class CollisionTerrainGroup
{
    public CollisionTerrainGroup(int capacity)
    {
        Capacity = capacity;
    }

    public static CollisionTerrainGroup Empty { get; } = new(0);

    public int Capacity { get; }
    public List<CollisionEntry> Entries { get; } = new();

    public void Add(Rectangle shape, Vector2 position, float z, int collisionGroupMask)
    {
        Entries.Add(new CollisionEntry(shape, position, z, collisionGroupMask));
    }
}

public sealed class HeightAtPointLookUp
{
    private HeightAtPointLookUp(List<Terrain> terrains, Vector2 offset)
    {
        Terrains = terrains;
        Offset = offset;
    }

    public List<Terrain> Terrains { get; }
    public Vector2 Offset { get; }

    public static HeightAtPointLookUp CreateHeightAtPointLookup(List<Terrain> terrains, Vector2 offset) => new(terrains, offset);
}

public static class TerrainToCollisionHelper
{
    public static void AddCollisionFromTerrain(Terrain terrain, CollisionTerrainGroup group, Vector2 offset)
    {
        group.Add(terrain.Bounds, offset, 0, 0);
    }
}
