// Stand-in for the game, not its code: the answer of a spell's cast check.
namespace Shared.Combat.Spells;

public enum CanCastSpellResult
{
    Success = 0,
    Cannot = 1,
    Failure = 2
}
