// Stand-in for the game, not its code: what a spell is cast with.
namespace Shared.Combat.Spells.Casting;

public sealed class SpellCastingContext
{
    public object? SpellTypeArgs { get; set; }
}
