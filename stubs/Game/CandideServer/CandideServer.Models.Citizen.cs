// Stand-in for the game, not its code: a citizen's slot and the job it is tied to.
namespace CandideServer.Models.Citizen;

public sealed class CitizenSlotModel
{
    public Guid? AssociatedJobId { get; set; }
}
