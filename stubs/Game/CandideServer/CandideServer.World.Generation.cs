// Stand-in for the game, not its code: tile collision, which records the tile area it is given.
using Microsoft.Xna.Framework;
using Shared.Collision;
using Shared.Models;

namespace CandideServer.World.Generation;

public static class TileCollisionGenerator
{
    public static void BuildCollision(WorldTile[,] tiles, sbyte[,] tileHeights, CollisionTerrainGroup group, int x, int y, int width, int height)
    {
        group.Add(new Rectangle(x, y, width, height), Vector2.Zero, 0, 0);
    }
}
