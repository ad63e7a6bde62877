// Stand-in for the game, not its code: an icon with its variations.
using CandideCreator.Shared.Graphics;

namespace CandideCreator.Shared.Helpers;

public sealed class IconData
{
    public string Id { get; set; } = "";
    public Dictionary<IconFlag, Icon> Variations { get; set; } = new();
}
