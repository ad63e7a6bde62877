// Stand-in for the game, not its code: drop table models and the built drop table.
namespace Shared.Models.DropTables;

public sealed class DropTableItemSpawnModel
{
    public string? ItemId { get; set; }
    public string? DropTableId { get; set; }
    public string? AuraId { get; set; }
    public string[]? PossibleItemAuras { get; set; }
    public float SpawnChance { get; set; }
    public int MinAmount { get; set; }
    public int MaxAmount { get; set; }
    public bool IsSlotted { get; set; }
    public int SlotIndex { get; set; }
}

public sealed class DropTableModel
{
    public List<DropTableItemSpawnModel> DropTableItemSpawns { get; set; } = new();
}

public sealed class ItemDrop
{
    public string? ItemId { get; set; }
    public string? DropTableId { get; set; }
    public string? ItemAuraId { get; set; }
    public string[]? PossibleItemAuras { get; set; }
    public float Chance { get; set; }
    public int MinAmount { get; set; }
    public int MaxAmount { get; set; }
}

public sealed class DropTableSlot
{
    public List<ItemDrop> ItemDrops { get; } = new();
}

/// <summary>
/// A drop table as the game rolls it: unslotted drops each roll on their own, and each slot rolls
/// one of its drops.
/// </summary>
public sealed class DropTableSystem
{
    public readonly List<ItemDrop> _itemDrops = new();
    public readonly Dictionary<int, DropTableSlot> _dropTableSlots = new();

    public static DropTableSystem FromDropTableModel(DropTableModel model)
    {
        var system = new DropTableSystem();
        foreach (var spawn in model.DropTableItemSpawns)
        {
            var drop = new ItemDrop
            {
                ItemId = spawn.ItemId,
                DropTableId = spawn.DropTableId,
                ItemAuraId = spawn.AuraId,
                PossibleItemAuras = spawn.PossibleItemAuras,
                Chance = spawn.SpawnChance,
                MinAmount = spawn.MinAmount,
                MaxAmount = spawn.MaxAmount
            };
            if (!spawn.IsSlotted)
            {
                system._itemDrops.Add(drop);
                continue;
            }

            if (!system._dropTableSlots.TryGetValue(spawn.SlotIndex, out var slot))
                system._dropTableSlots[spawn.SlotIndex] = slot = new DropTableSlot();
            slot.ItemDrops.Add(drop);
        }

        return system;
    }
}
