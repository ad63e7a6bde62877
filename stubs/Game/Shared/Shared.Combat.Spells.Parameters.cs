// Stand-in for the game, not its code: the arguments of a scripted spell type.
namespace Shared.Combat.Spells.Parameters;

public sealed class ScriptedSpellArgs
{
    public string? Script { get; set; }
}
