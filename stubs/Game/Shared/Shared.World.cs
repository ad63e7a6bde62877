// Stand-in for the game, not its code: the tile grid of a tiled map.
using CandideCreator.Shared.Tiled;
using Shared.Models;

namespace Shared.World;

public static class SharedWorldHandler
{
    /// <summary>
    /// Returns empty tiles and heights sized from the map.
    /// </summary>
    public static (WorldTile[,] Tiles, sbyte[,] TileHeights)? LoadWorldTilesFromTiledMap(TiledMap tiledMap, string mapName)
        => (new WorldTile[tiledMap.HorizontalTiles, tiledMap.VerticalTiles], new sbyte[tiledMap.HorizontalTiles, tiledMap.VerticalTiles]);
}
