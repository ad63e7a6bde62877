// Stand-in for the game, not its code: a shop and the items it sells.
namespace Shared.Models.Shops;

public sealed class Shop
{
    public string Id { get; set; } = "";
    public string[]? ItemIds { get; set; }
}
