// Stand-in for the game, not its code: a job's work order and its progress.
using CandideServer.Data.DataObjects.Crafting.Recipes;

namespace CandideServer.Models.WorkOrders;

public sealed class WorkOrderModel
{
    public string? RecipeId { get; set; }
    public float CurrentProgress { get; set; }
    public float RequiredProgress { get; set; }
    public float Quality { get; set; }
    public WorkOrderOutput Output { get; set; } = new();
}
