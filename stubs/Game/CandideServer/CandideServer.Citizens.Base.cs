// Stand-in for the game, not its code: the base class of a citizen controller.
namespace CandideServer.Citizens.Base;

public abstract class AbstractCitizenController
{
}
