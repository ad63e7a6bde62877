// Stand-in for the game, not its code: the server's spell casting context and spell type base class.
using Shared.Combat.Projectiles;
using Shared.Combat.Spells;
using Shared.Combat.Spells.Casting;
using Shared.Helpers;

namespace CandideServer.Models.Spells;

public sealed class ServerSpellCastingContext
{
    public SpellCastingContext Context { get; set; } = new();
}

public abstract class AbstractServerSpell
{
    public abstract CanCastSpellResult CanCast(ServerSpellCastingContext context);

    protected abstract void DoCast(ProjectileSystem projectileSystem, ServerSpellCastingContext context, CastSpellArgs castSpellArgs);

    /// <summary>
    /// How the game casts: the spell is cast only when CanCast answers Success.
    /// </summary>
    public CanCastSpellResult TryCast(ProjectileSystem projectileSystem, ServerSpellCastingContext context, CastSpellArgs castSpellArgs)
    {
        var result = CanCast(context);
        if (result == CanCastSpellResult.Success)
            DoCast(projectileSystem, context, castSpellArgs);
        return result;
    }
}
