// Stand-in for the game, not its code: making a building's inventories.
using CandideServer.Models.Buildings;
using Shared.Messages;
using Shared.Models.Buildings;
using Shared.Models.Items;

namespace CandideServer.ServerControllers;

public static class BuildingsSController
{
    public static void CreateBuildingInventory(BuildingInstanceModel instance, CreateNewInventoryMessage message, IOInventoryCreationType creationType)
    {
        ServerGameState.Inventories.Add(message.NewId, new SharedInventoryModel
        {
            NameId = message.NameId,
            InventoryType = message.InventoryType,
            FilteredItemFlags = message.FilteredItemFlags,
            Slots = new InventorySlot?[message.InventorySize]
        });
        if (creationType == IOInventoryCreationType.Storage)
            instance.StorageInventoryId = message.NewId;
        else
            instance.OutputInventoryId = message.NewId;
    }
}
