// Stand-in for the game, not its code: what a finished work order gives.
using Shared.Models.Conversions;

namespace CandideServer.Data.DataObjects.Crafting.Recipes;

public sealed class WorkOrderOutput
{
    public WorkOrderType Type { get; set; }
    public string? ItemId { get; set; }
    public int Amount { get; set; }
}
