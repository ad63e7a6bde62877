// Stand-in for the game, not its code: a citizen at work in a building.
namespace CandideServer.Data.DataObjects.Buildings;

public sealed class CitizenModel
{
}
