// Stand-in for the game, not its code: the citizen controller for jobs without one of their own.
using System.Runtime.CompilerServices;
using CandideServer.Citizens.Base;
using CandideServer.Models.Citizen;

namespace CandideServer.Citizens;

public sealed class GenericServerCitizenController : AbstractCitizenController
{
    /// <summary>
    /// How the game asks whether the citizen in the slot is busy.
    /// </summary>
    public bool IsWorking(CitizenSlotModel slot) => HasActiveWorkOrder(slot);

    /// <summary>
    /// The game's own check: constructing and repairing orders are active work.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HasActiveWorkOrder(CitizenSlotModel slot)
    {
        var recipeId = slot.AssociatedJobId.HasValue && ServerGameState.Jobs.TryGetValue(slot.AssociatedJobId.Value, out var job)
            ? job.CurrentWorkOrder?.RecipeId
            : null;
        return recipeId is "recipe:constructing" or "recipe:repairing";
    }
}
