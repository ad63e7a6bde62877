// Stand-in for the game, not its code: the server's inventory, recipe unlock and job managers.
using CandideServer.Data.DataObjects.Jobs;
using CandideServer.Models.WorkOrders;
using Shared.Data;
using Shared.Models.Items;

namespace CandideServer.ServerManagers;

public static class SimpleInventoryServerManager
{
    /// <summary>
    /// Adds all of the amount or nothing: existing stacks of the item are topped up to its stack
    /// size first, then free slots are used. False for a missing inventory or item, or when it does
    /// not fit. The trailing arguments concern partial adds and network updates, which the stand-in
    /// does not have.
    /// </summary>
    public static bool TryAddItemAmounts(Guid inventoryId, string itemId, int amount, string? auraId, bool allowPartial, object? source, bool notifyClients)
    {
        if (!ServerGameState.TryGetInventory(inventoryId, out var inventory) || ItemDataBase.GetItemDataOrNull(itemId) is not { } item)
            return false;

        var stackSize = Math.Max(1, item.MaxStackSize);
        bool Fits(InventorySlot? slot) => slot == null || (slot.ItemId == itemId && slot.AuraId == auraId);
        if (inventory.Slots.Where(Fits).Sum(slot => stackSize - (slot?.Amount ?? 0)) < amount)
            return false;

        for (var i = 0; i < inventory.Slots.Length && amount > 0; i++)
        {
            if (!Fits(inventory.Slots[i]))
                continue;

            var slot = inventory.Slots[i] ??= new InventorySlot { ItemId = itemId, AuraId = auraId };
            var added = Math.Min(amount, stackSize - slot.Amount);
            slot.Amount += added;
            amount -= added;
        }

        return true;
    }
}

public static class ConstructionRecipesServerManager
{
    public static void AddRecipe(string constructionId, bool notifyClients)
    {
        ServerRunState.UnlockedConstructionRecipes.Add(constructionId);
    }
}

public static class WorkRecipesServerManager
{
    /// <summary>
    /// Gives the job the recipe; a job the game does not know throws.
    /// </summary>
    public static void AddRecipe(string recipeId, string jobId, bool notifyClients)
    {
        if (!JobDataBase.DataMap.ContainsKey(jobId))
            throw new KeyNotFoundException($"Unknown job '{jobId}'.");

        ServerRunState.UnlockedWorkRecipes.Add((jobId, recipeId));
    }
}

public static class JobServerManager
{
    public static WorkOrderModel ApplyCurrentOrderProgress(JobModel job, float progress, float quality)
    {
        var workOrder = job.CurrentWorkOrder!;
        workOrder.CurrentProgress += progress;
        workOrder.Quality += quality;
        return workOrder;
    }
}
