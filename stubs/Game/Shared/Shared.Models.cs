// Stand-in for the game, not its code: one tile of a world's tile grid.
namespace Shared.Models;

public struct WorldTile
{
}
