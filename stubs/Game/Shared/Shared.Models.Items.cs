// Stand-in for the game, not its code: items, item flags and inventories.
namespace Shared.Models.Items;

public sealed class ItemData
{
    public string Id { get; set; } = "";
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public int MaxStackSize { get; set; }
}

[Flags]
public enum ItemFlag
{
    None = 0,
    Food = 1
}

public enum InventoryType
{
    Storage,
    Resource
}

public sealed class InventorySlot
{
    public string ItemId { get; set; } = "";
    public string? AuraId { get; set; }
    public int Amount { get; set; }
}

public sealed class SharedInventoryModel
{
    public string? NameId { get; set; }
    public InventoryType InventoryType { get; set; }
    public ItemFlag FilteredItemFlags { get; set; }
    public InventorySlot?[] Slots { get; set; } = Array.Empty<InventorySlot?>();
}
