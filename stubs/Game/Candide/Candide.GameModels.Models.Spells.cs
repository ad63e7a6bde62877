// Stand-in for the game, not its code: the base class of a client spell type.
using Candide.Combat;
using Shared.Combat.Spells;
using Shared.Combat.Spells.Casting;
using Shared.Helpers;

namespace Candide.GameModels.Models.Spells;

public abstract class AbstractSpell
{
    public abstract CanCastSpellResult CanCast(SpellCastingContext context);

    protected abstract void Cast(ClientProjectileSystem projectileSystem, SpellCastingContext context, CastSpellArgs castSpellArgs);

    /// <summary>
    /// How the game casts: the spell is cast only when CanCast answers Success.
    /// </summary>
    public CanCastSpellResult TryCast(ClientProjectileSystem projectileSystem, SpellCastingContext context, CastSpellArgs castSpellArgs)
    {
        var result = CanCast(context);
        if (result == CanCastSpellResult.Success)
            Cast(projectileSystem, context, castSpellArgs);
        return result;
    }
}
