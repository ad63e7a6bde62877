// Stand-in for the game, not its code: the message that asks for a new inventory.
using Shared.Models.Items;

namespace Shared.Messages;

public sealed class CreateNewInventoryMessage
{
    public Guid NewId { get; set; }
    public int InventorySize { get; set; }
    public InventoryType InventoryType { get; set; }
    public string? NameId { get; set; }
    public ItemFlag FilteredItemFlags { get; set; }
}
